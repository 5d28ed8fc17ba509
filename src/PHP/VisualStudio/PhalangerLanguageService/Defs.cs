namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// Names of the per-user settings the package keeps under the IDE's registry root.
    /// </summary>
    internal static class Defs
    {
        /// <summary>Key under the IDE's registry root (HKCU) that holds the settings.</summary>
        public const string SETTINGS_BASE = @"PHP Language Service\Settings";

        /// <summary>Value that records which one-time settings fix has already run.</summary>
        public const string SETTINGS_VERSION = "SettingsVersion";
    }
}
