using System.Runtime.InteropServices;

namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {
    /// <summary>
    /// A marker for PhpLibraryService service (/the default library of PHP functions/)
    /// </summary>
    [Guid(Constants.PhpLibraryServiceGuidString)]
    public class SLibraryService {
    }
}
