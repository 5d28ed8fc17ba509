using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Both strings are compile-time constants, so other assemblies embed their text. Changing a
    /// value takes effect there only after those assemblies are rebuilt.
    /// </summary>
    public static class LanguagePriority
    {
        /// <summary>
        /// Language priority string, that determines highest priority service for this language
        /// Languages with this priority info expected to be not human language-related (e.g. PHP or other code), 
        /// Languages with this priority should have proper language item objects
        /// </summary>
        public const string FormalLanguage = "Formal Language Priority";

        /// <summary>
        /// Language priority string, that determines highest priority service for this language
        /// Languages with this priority info expected to be human language-related, 
        /// that are expected to have huge set of words in language are should not define language item objects
        /// </summary>
        public const string NaturalLanguage = "Natural Language Priority";
    }
}
