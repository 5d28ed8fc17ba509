// Stand-in for the PHP compiler library's source reader (see stubs/PHP.Core/PHP.Core.csproj).
using System.IO;

namespace PHP.Core.Parsers
{
    /// <summary>Reads a text from an offset on; GetReadBuffer gives the whole text.</summary>
    public sealed class SourceTextReader : TextReader
    {
        readonly char[] buffer;
        int position;

        public SourceTextReader(string source, int offset)
        {
            buffer = source.ToCharArray();
            position = offset;
        }

        public char[] GetReadBuffer() { return buffer; }
        public override int Peek() { return position < buffer.Length ? buffer[position] : -1; }
        public override int Read() { return position < buffer.Length ? buffer[position++] : -1; }
        public override string ReadToEnd()
        {
            string rest = new string(buffer, position, buffer.Length - position);
            position = buffer.Length;
            return rest;
        }
    }
}
