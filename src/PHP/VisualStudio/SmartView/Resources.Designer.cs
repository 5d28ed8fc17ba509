namespace PHP.VisualStudio.SmartView
{
    /// <summary>
    /// Texts of the IntelliSense options page, from Resources.resx beside this file.
    /// </summary>
    internal static class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get { return resourceMan ?? (resourceMan = new System.Resources.ResourceManager("PHP.VisualStudio.SmartView.Resources", typeof(Resources).Assembly)); }
        }

        internal static string AutocompleteCaption { get { return ResourceManager.GetString("AutocompleteCaption"); } }
        internal static string IntelliSenseCaption { get { return ResourceManager.GetString("IntelliSenseCaption"); } }
        internal static string Page_Options_CommitCharactersLabel_Text { get { return ResourceManager.GetString("Page_Options_CommitCharactersLabel_Text"); } }
        internal static string Page_Options_CommitCharactersTextBox_Tooltip { get { return ResourceManager.GetString("Page_Options_CommitCharactersTextBox_Tooltip"); } }
        internal static string Page_Options_PreselectVariablesCheckBox_Text { get { return ResourceManager.GetString("Page_Options_PreselectVariablesCheckBox_Text"); } }
        internal static string Page_Options_PreselectVariablesCheckBox_Tooltip { get { return ResourceManager.GetString("Page_Options_PreselectVariablesCheckBox_Tooltip"); } }
        internal static string Page_Options_SpacebarCommitsCheckBox_Text { get { return ResourceManager.GetString("Page_Options_SpacebarCommitsCheckBox_Text"); } }
        internal static string Page_Options_SpacebarCommitsCheckBox_Tooltip { get { return ResourceManager.GetString("Page_Options_SpacebarCommitsCheckBox_Tooltip"); } }
    }
}
