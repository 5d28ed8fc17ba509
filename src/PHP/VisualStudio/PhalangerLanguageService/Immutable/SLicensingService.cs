using System.Runtime.InteropServices;

namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {
    /// <summary>
    /// A marker for LicensingService service (/Phalanger licensing/)
    /// </summary>
    [Guid(Constants.LicensingServiceGuidString)]
    public class SLicensingService {
    }
}
