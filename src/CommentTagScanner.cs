using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using static PHP.VisualStudio.PhalangerLanguageService.PhpLanguage;

internal sealed partial class CommentTagScanner
{
    #region CodeError processing

    /// <summary>
    /// Holds the expiry time in UTC, the names and the levels. It stays null until the first
    /// successful read.
    /// </summary>
    private static Tuple<DateTime, string[], int[]> errorsPragmasSettings = null;
    
    /// <summary>
    /// Get the current settings for error pragmas.
    /// </summary>
    /// <returns>The settings retrieved (cached for period of 10s) in the form (names, levels)</returns>
    private static Tuple<String[], int[]> GetErrorsPragmasSettings()
    {
        // The IDE options are read again at most once every 10 seconds. A failed read returns null
        // and leaves the cache as it was, so the next call tries again.
        if (errorsPragmasSettings == null || errorsPragmasSettings.Item1 < DateTime.UtcNow)
        {
            DTE dte = DocumentNavigator.GetDte();
            EnvDTE.Properties properties = dte.get_Properties(@"PHP Designer", @"Environment");
            if (properties == null)
                return null;

            EnvDTE.Property property = properties.Item(@"PragmaCodeErrorSettings");
            if (property == null)
                return null;

            object[] array = property.Value as object[];
            if (array == null)
                return null;

            String[] names = new String[array.Length];
            Int32[] levels = new Int32[array.Length];
            for (int i = 0; i < array.Length; ++i)
            {
                // Each entry has the form name:level, with the level after the last colon, so a
                // name may contain colons. Example: "a:b:3" gives name "a:b" and level 3. A level
                // that does not parse stays 0.
                String value = array[i].ToString();
                int lastIdx = value.LastIndexOf(':');
                names[i] = value.Remove(lastIdx);
                Int32.TryParse(value.Substring(lastIdx + 1), out levels[i]);
            }

            errorsPragmasSettings = new Tuple<DateTime, string[], int[]>(DateTime.UtcNow.AddSeconds(10), names, levels);
        }

        return new Tuple<string[], int[]>(errorsPragmasSettings.Item2, errorsPragmasSettings.Item3);
    }

    #endregion

    #region Tokenizer pragma methods

    /// <summary>
    /// Parses pragma control's value to get the parameters into the specified enumeration.
    /// </summary>
    /// <param name="pragmaCtlVal">Control's value.</param>
    /// <param name="from">The source language.</param>
    /// <returns>Enumeration containing parsed pragma: Tuple(start location, end location, pragma name, pragma value).</returns>
    internal static IEnumerable<Tuple<int, int, string, int>> ParsePragmaControl(
        string pragmaCtlVal, string from, ICommentSource language)
    {
        // Each pass reads a name token, skips separators, then reads a value token. Example:
        // "x:5;y" yields (0, 1, "5", 5) and then (4, 5, "", -1). A value that is not a number
        // gives -1.
        for (int i = 0; i < pragmaCtlVal.Length; ++i)
        {
            int start = i;
            while (i < pragmaCtlVal.Length && !IsSeparator(pragmaCtlVal[i])) ++i;
            int end = i;

            while (i < pragmaCtlVal.Length && IsSeparator(pragmaCtlVal[i])) ++i;
            int valueStart = i;
            while (i < pragmaCtlVal.Length && !IsSeparator(pragmaCtlVal[i])) ++i;

            int value; // we do not consume errors.
            yield return new Tuple<int, int, string, int>
                (start, end, pragmaCtlVal.Substring(valueStart, i - valueStart),
                Int32.TryParse(pragmaCtlVal.Substring(valueStart, i - valueStart), out value) ? value : -1);
        }
    }

    /// <summary>
    /// Determines whether given char is a separator in the pragma control text.
    /// </summary>
    /// <param name="c">The character to test for being separator.</param>
    /// <returns>True. If the character is separator.</returns>
    private static bool IsSeparator(char c)
    {
        // Whitespace and the listed punctuation separate tokens equally, so "a:1", "a 1" and "a;1"
        // parse alike.
        return Char.IsWhiteSpace(c) || c == ':' || c == ';' || c == '?' || c == '!';
    }

    #endregion
}
