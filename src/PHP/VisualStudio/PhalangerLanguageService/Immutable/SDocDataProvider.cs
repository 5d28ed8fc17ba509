using System.Runtime.InteropServices;
namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {
    /// <summary>
    /// A marker for DocDataProvider service (/reflection element documentation provider/)
    /// </summary>
    [Guid(Constants.DocDataProviderServiceGuidString)]
    public class SDocDataProvider {
    }
}
