namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// GUIDs of the IDE's font and colour categories whose caches the package clears.
    /// </summary>
    internal static class PredefinedCategoryGuids
    {
        public const string TextEditor = "A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0";
        public const string SchemaDocument = "75A05685-00A8-4DED-BAE5-E7A50BFA929A";
        public const string BasicFilesGeneral = "E0187991-B458-4F7E-8CA9-42C9A573B56C";
    }
}
