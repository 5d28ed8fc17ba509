/*
 * Error sink that discards every reported error and reports each addition as accepted by returning
 * true.
 */
using PHP.Core;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// ErrorSink which drops errors.
    /// </summary>
    public class EmptyErrorSink : ErrorSink
    {
        public EmptyErrorSink()
            : base()
        {
        }

        protected override bool Add(int id, string/*!*/ message, ErrorSeverity severity, int group,
          string fullPath, ErrorPosition pos)
        {
            return true;
        }
    }
}
