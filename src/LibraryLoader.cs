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
using System.Xml;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.Reflection;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;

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
            : base(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)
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

        /// <summary>
        /// The library data is stored encoded, and the encoding is not part of these sources: each
        /// byte passes as read, so encoded data does not load and its library counts as missing.
        /// </summary>
        static int Decode(int value)
        {
            return value;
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

    /// <summary>
    /// Documentation and library data files are installed in the package's folder.
    /// </summary>
    internal static string GetDocumentationPath(string fileName)
    {
        return Path.Combine(Path.GetDirectoryName(typeof(LibraryLoader).Assembly.Location), fileName);
    }

    /// <summary>
    /// Keeps a library per name, a missing one (null) too. A name that is an existing file is a
    /// class library assembly, read through reflection; any other name is a library data file of
    /// the package. The reading runs outside the lock; when two threads read one library, the
    /// first one kept wins.
    /// </summary>
    internal static LibraryDataRoot LoadLibrary(PhpLanguage language, PhpLanguage.ProjectWatcher watcher, string name)
    {
        LibraryDataRoot root;
        lock (roots)
        {
            if (roots.TryGetValue(name, out root))
                return root;
        }

        root = File.Exists(name) ? LoadAssembly(language, watcher, name) : LoadData(name, GetDocumentationPath(name));
        lock (roots)
        {
            LibraryDataRoot kept;
            if (roots.TryGetValue(name, out kept))
                return kept;
            return roots[name] = root;
        }
    }

    /// <summary>
    /// A library data file describes the library in XML: the "function", "class", "interface",
    /// "constant" and "keyword" elements under its root become the library's symbols.
    /// </summary>
    static LibraryDataRoot LoadData(string name, string fileName)
    {
        if (!File.Exists(fileName))
            return null;

        try
        {
            var document = new XmlDocument();
            using (var stream = new DecodingFileStream(fileName))
                document.Load(stream);

            var root = new LibraryDataRoot(name, fileName, File.GetLastWriteTime(fileName));
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "function": root.GetFunctions().Add(new FunctionSymbol(node, root)); break;
                    case "class":
                    case "interface": root.GetClasses().Add(new SplClassSymbol(node, root)); break;
                    case "constant": root.GetConstants().Add(new ConstantSymbol(node, root)); break;
                    case "keyword": root.GetKeywords().Add(new Keywords.KeywordSymbol(node.Attributes[XmlData.Name].Value)); break;
                }
            }
            return root;
        }
        catch (Exception ex)
        {
            ActivityLog.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// The assembly's exported types become the library's classes; their documentation comes from
    /// the XML file that the doc data provider names for the assembly, or else the one installed
    /// beside it.
    /// </summary>
    static LibraryDataRoot LoadAssembly(PhpLanguage language, PhpLanguage.ProjectWatcher watcher, string path)
    {
        try
        {
            Assembly assembly = Assembly.LoadFrom(path);
            var provider = (language != null ? language.GetService(typeof(SDocDataProvider)) : null) as IDocDataProvider;
            string xmlDocFileName = (provider != null ? provider.GetDocDataFileName(assembly.GetName().Name) : null) ?? assembly.FindXmlDocFile();

            var root = new LibraryDataRoot(assembly.GetName().Name, xmlDocFileName, xmlDocFileName != null ? File.GetLastWriteTime(xmlDocFileName) : DateTime.MinValue);
            var table = new Dictionary<string, ClassSymbol>();
            // Generic types of one name and different arities share one class symbol, listed once.
            foreach (Type type in assembly.GetExportedTypes())
            {
                ClassSymbol symbol = GetClassSymbol(type, root, table);
                if (symbol != null && !root.GetClasses().Contains(symbol))
                    root.GetClasses().Add(symbol);
            }

            if (xmlDocFileName != null)
                DocumentationLoader.ApplyXmlDocs(root, watcher);
            return root;
        }
        catch (Exception ex)
        {
            ActivityLog.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// The class symbol of a CLR type, made once per name in the table of the library being read.
    /// Types without a full name (generic parameters) have none.
    /// </summary>
    internal static ClassSymbol GetClassSymbol(Type type, LibraryDataRoot root, Dictionary<string, ClassSymbol> table)
    {
        if (type.FullName == null)
            return null;

        DTypeDesc desc = DTypeDesc.Create(type);
        string name = desc.MakeFullName();
        ClassSymbol symbol;
        return table.TryGetValue(name, out symbol) ? symbol : ClassSymbol.FromLibraryType(name, desc, root, table);
    }

    /// <summary>
    /// The default library, the first named one, is what projects that are not PHP projects get.
    /// </summary>
    internal static LibraryDataRoot GetDefaultLibrary()
    {
        return cachedRoot ?? (cachedRoot = LoadLibrary(null, null, LibraryNames[0]));
    }

    /// <summary>
    /// The extended library holds the classes of the .NET Framework's core assembly, which PHP
    /// code reaches with CLR semantics. It is read once, on first use.
    /// </summary>
    internal static LibraryDataRoot GetExtendedLibrary()
    {
        if (!loaded)
        {
            frameworkRoot = LoadLibrary(null, null, typeof(object).Assembly.Location);
            loaded = true;
        }
        return frameworkRoot;
    }

    internal static bool UseExtendedLibraries()
    {
        return GetExtendedLibrary() != null;
    }
}
