namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {
    using System;

    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// Interface for acquiring documentation data that IntelliSense uses.
    /// </summary>
    [
    Guid("8617E178-8368-47E0-9001-20CA3D5B8BF3")
    ]
    public interface IDocDataProvider {
        /// <summary>
        /// Handlers map a string to a string, and subscribers can replace or extend how
        /// documentation files are resolved.
        /// </summary>
        event Func<string, string> DocDataResolver;
        /// <summary>
        /// Returns the documentation file name for the given library name.
        /// </summary>
        string GetDocDataFileName(string libraryName);
    }
}
