// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): error severities and the error sink.
namespace PHP.Core
{
    public struct ErrorSeverity
    {
        public enum Values { Information, Warning, Error, FatalError }

        public static readonly ErrorSeverity Information = new ErrorSeverity(Values.Information);
        public static readonly ErrorSeverity Warning = new ErrorSeverity(Values.Warning);
        public static readonly ErrorSeverity Error = new ErrorSeverity(Values.Error);
        public static readonly ErrorSeverity FatalError = new ErrorSeverity(Values.FatalError);

        public readonly Values Value;

        public ErrorSeverity(Values value)
        {
            Value = value;
        }

        public override string ToString() { return Value.ToString(); }
    }

    /// <summary>Receives the errors found while scanning and parsing a source file.</summary>
    public abstract class ErrorSink
    {
        /// <summary>Reports an error at a position of the file; <paramref name="id"/> identifies the kind of error.</summary>
        public bool Add(int id, string message, ErrorSeverity severity, string fullPath, ErrorPosition pos)
        {
            return Add(id, message, severity, 0, fullPath, pos);
        }

        /// <summary>Takes the error; returns whether it was accepted.</summary>
        protected abstract bool Add(int id, string message, ErrorSeverity severity, int group, string fullPath, ErrorPosition pos);
    }
}
