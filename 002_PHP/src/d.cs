using System.Collections.Generic;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using System;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Keyword entry for completion lists; the span is empty because a keyword has no source location.
/// </summary>
internal sealed class KeywordSymbol2 : BaseSymbol
{
    public KeywordSymbol2(string name)
        : base(name, true, default(TextSpan), 6, SymbolTypes.Keyword, null)
    {
    }

    /// <summary>
    /// Always hidden from the visible symbol list.
    /// </summary>
    public override bool IsVisible()
    {
        return false;
    }
}

static partial class LibraryLoader
{
    /// <summary>
    /// Settings for one library load, grouped so they can be passed as one object.
    /// </summary>
    sealed class LoadState
    {
        public AssemblyName AssemblyId;
        public string FilePath;
        public string Culture;
        public PhpLanguage Language;
        public PhpLanguage.ProjectWatcher Dialect;
        public string Tag;

        /// <summary>
        /// Pairs a decoded library root with the load request that produced it.
        /// </summary>
        internal sealed class LoadResult
        {
            public LoadState Owner;
            public LibraryDataRoot Root;
        }
    }

    sealed class RemoteLoader : MarshalByRefObject
    {
    }

    sealed partial class DecodingFileStream : FileStream
    {
        internal DecodingFileStream(string fileName)
            : base(fileName, FileMode.Open)
        {
        }

        /// <summary>
        /// Decodes in place only the bytes actually read, from offset to offset plus read, so a
        /// short read leaves the rest of the buffer untouched.
        /// </summary>
        public override int Read(byte[] array, int offset, int count)
        {
            int read = base.Read(array, offset, count);

            for (int index = offset; index < read + offset; ++index)
            {
                array[index] = (byte)Decode((int)array[index]);
            }

            return read;
        }

        public override int ReadByte()
        {
            int value = base.ReadByte();
            // End of stream passes through as -1 and is not decoded, so callers still see it.
            if (-1 == value)
            {
                return value;
            }
            return Decode(value);
        }

        /// <summary>
        /// Asynchronous reads return bytes that have not been decoded, unlike Read and ReadByte.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            return base.EndRead(asyncResult);
        }
    }

    internal static string[] LibraryNames = { StringTable.Get(1632538653), StringTable.Get(1632538745), };
    static LibraryDataRoot cachedRoot = null;
    static volatile bool loaded = false;
    /// <summary>
    /// Library names compare case-insensitively, so names differing only in case share one root.
    /// </summary>
    static readonly Dictionary<string, LibraryDataRoot> roots = new Dictionary<string, LibraryDataRoot>(16,
        StringComparer.InvariantCultureIgnoreCase);
    static LibraryDataRoot frameworkRoot = null;
}
