/*
 * Turns a fixed list of PHP keywords and magic constants into keyword symbols. LocalizedSymbols
 * yields one KeywordSymbol per non-empty entry and then drops the array, so only its first
 * complete enumeration produces symbols. GetLocalizedKeywords runs that enumeration once through a
 * lazily built array and returns the stored result on every call.
 */
using System.Collections;
using System.Collections.Generic;
using PHP.Core;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// PHP keywords aggregation.
    /// </summary>
    internal sealed partial class Keywords
    {
        /// <summary>
        /// List of keywords.
        /// </summary>
        static string[] keywords = new string[]
		{
			"and", "array", "as", "break", "callable", "case", "catch", "class", "clone", "const", "continue", "declare", "default", "die", "do",
			"echo", "else", "elseif", "empty", "enddeclare", "endfor", "endforeach", "endif", "endswitch", "endwhile", "eval", "exit", "extends",
			"final", "finally", "for", "foreach", "function", "global", "goto", "if", "implements", "include", "include_once", "instanceof",
			"insteadof", "interface", "isset", "list", "namespace", "new", "or", "print", "private", "protected", "public", "require",
			"require_once", "return", "static", "switch", "throw", "trait", "try", "unset", "use", "var", "while", "xor",
			
            "__CLASS__", "__DIR__", "__FILE__", "__FUNCTION__", "__LINE__", "__METHOD__", "__NAMESPACE__", "__TRAIT__",
        };

        /// <summary>
        /// Gets a collection of keywords available in current (culture dependent) language.
        /// </summary>
        public static IEnumerable<BaseSymbol> LocalizedSymbols
        {
            get
            {
                if (keywords != null)
                {
                    foreach (var s in keywords)
                    {
                        // Null or empty entries are skipped, so they produce no symbol.
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return new KeywordSymbol(s);
                        }
                    }

                    // This runs only when the caller enumerates to the end, since an iterator
                    // stopped early never resumes. After it runs, later enumerations yield
                    // nothing.
                    keywords = null; // free
                }
            }
        }

        /// <summary>
        /// The factory runs on the first Value access and copies the whole sequence, which clears
        /// the keyword array. Lazy's default mode runs the factory only once, even when threads
        /// race.
        /// </summary>
        private static readonly System.Lazy<BaseSymbol[]> localizedKeywords = new System.Lazy<BaseSymbol[]>(() => System.Linq.Enumerable.ToArray(LocalizedSymbols));

        /// <summary>
        /// The keyword symbols of <see cref="LocalizedSymbols"/>, kept from its one pass.
        /// </summary>
        public static BaseSymbol[] GetLocalizedKeywords()
        {
            return localizedKeywords.Value;
        }
    }
}
