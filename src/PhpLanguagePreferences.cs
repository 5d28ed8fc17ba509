/*
 * Copies the PHP language service's tab size, indent size, insert-tabs flag and indent style into
 * a text-manager LANGPREFERENCES keyed by the PhpLanguage GUID.
 */
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// The editor settings of the PHP language in the text manager's form.
/// </summary>
internal static class PhpLanguagePreferences
{
    public static LANGPREFERENCES GetLanguagePreferences(PhpLanguage language)
    {
        LanguagePreferences preferences = language.Preferences;
        // The casts keep numeric values: IndentStyle maps to vsIndentStyle by number, not by name,
        // and true becomes 1.
        return new LANGPREFERENCES
        {
            guidLang = typeof(PhpLanguage).GUID,
            uTabSize = (uint)preferences.TabSize,
            uIndentSize = (uint)preferences.IndentSize,
            fInsertTabs = preferences.InsertTabs ? 1u : 0u,
            IndentStyle = (vsIndentStyle)preferences.IndentStyle
        };
    }
}
