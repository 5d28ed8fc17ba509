// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): source positions.
namespace PHP.Core.Parsers
{
    /// <summary>
    /// A span of source text. Lines and columns count from 1, the last column is inclusive;
    /// offsets count characters from 0 and are -1 where unknown.
    /// </summary>
    public struct Position
    {
        public int FirstLine;
        public int FirstColumn;
        public int FirstOffset;
        public int LastLine;
        public int LastColumn;
        public int LastOffset;

        /// <summary>Where a source text starts: line 1, column 1, offset 0.</summary>
        public static readonly Position Initial = new Position(1, 1, 0, 1, 0, -1);

        /// <summary>No position; its text span is (-1, -1, -1, -1).</summary>
        public static readonly Position Invalid = new Position(0, 0, -1, 0, -1, -1);

        public Position(int firstLine, int firstColumn, int firstOffset, int lastLine, int lastColumn, int lastOffset)
        {
            FirstLine = firstLine;
            FirstColumn = firstColumn;
            FirstOffset = firstOffset;
            LastLine = lastLine;
            LastColumn = lastColumn;
            LastOffset = lastOffset;
        }

        public bool IsValid { get { return FirstLine > 0; } }

        /// <summary>The offset of the first character and the count of characters.</summary>
        public int Start { get { return FirstOffset; } }
        public int Length { get { return LastOffset - FirstOffset + 1; } }

        public static explicit operator ShortPosition(Position position)
        {
            return new ShortPosition(position.FirstLine, position.FirstColumn);
        }

        public override string ToString()
        {
            return string.Format("({0},{1})-({2},{3})", FirstLine, FirstColumn, LastLine, LastColumn);
        }
    }
}

namespace PHP.Core
{
    /// <summary>A single point in source text: line and column count from 1.</summary>
    public struct ShortPosition
    {
        public int Line;
        public int Column;

        public static readonly ShortPosition Invalid = new ShortPosition(-1, -1);

        public ShortPosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public bool IsValid { get { return Line > 0; } }
    }

    /// <summary>The span an error is reported at; lines and columns count from 1.</summary>
    public struct ErrorPosition
    {
        public readonly int FirstLine, FirstColumn, LastLine, LastColumn;

        public ErrorPosition(int firstLine, int firstColumn, int lastLine, int lastColumn)
        {
            FirstLine = firstLine;
            FirstColumn = firstColumn;
            LastLine = lastLine;
            LastColumn = lastColumn;
        }

        public bool IsValid { get { return FirstLine >= 0; } }
    }
}
