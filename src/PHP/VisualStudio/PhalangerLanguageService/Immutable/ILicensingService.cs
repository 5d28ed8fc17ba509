using System.Runtime.InteropServices;

namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {

    /// <summary>
    /// Interface for PHP product licensing service used in VSPackages.
    /// </summary>
    [
    Guid("8134BE8B-F39C-458A-A641-F99AABAF6E70")
    ]
    public interface ILicensingService {

        /// <summary>
        /// Makes a specified license window appear.
        /// </summary>
        /// <param name="productGuid">GUID of the product or feature.</param>
        /// <param name="featureTag">Custom string parameter for more precise licensing purposes.</param>
        /// <param name="startupMode">True if this licensing incovation comes from the extension initialization code.</param>
        void PopupProductWindow(string productGuid, string featureTag, bool startupMode);

        /// <summary>
        /// Checks the user's license for the specified GUID of a product/feature.
        /// </summary>
        /// <param name="productGuid">GUID of the product/feature.</param>
        /// <returns>True if the user has a valid license corresponding to the given product/feature.</returns>
        bool HasLicense(string productGuid);

        /// <summary>
        /// Adds license permission information to a VSPackage that provides licensed features.
        /// </summary>
        /// <param name="package">The package (normally the 'this' pointer on the calling package).</param>
        /// <param name="packageUrl">URL of a page that will be shown when a license window's 'More info' link is clicked.</param>
        /// <param name="packagesIncludedInLicense">Array of package GUIDs that will be included with this package.</param>
        void AddLicenseInformation(object package, string packageUrl, string[] packagesIncludedInLicense);
    }
}
