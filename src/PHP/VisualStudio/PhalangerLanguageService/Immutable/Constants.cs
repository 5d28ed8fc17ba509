/*
 * Holds GUID strings as `const` values, because attribute arguments such as `[Guid]` must be
 * compile-time constants.
 */
namespace PHP.VisualStudio.PhalangerLanguageService.Immutable {
    public static class Constants {
        public const string PhpLanguageServiceGuidString = "16b0638d-251a-4705-98d2-5251112c4139";
        public const string EditorFactoryGuidString = "3D2461EC-8045-4AA9-ABFB-812292AE795D";
        public const string LicensingServiceGuidString = "50857D32-3CB2-47F9-B205-7BDCFFE46692";
        public const string PhpProjectFactoryGuidString = "A0786B88-2ADB-4C21-ABE8-AA2D79766269";
        public const string PhalangerProjectFactoryGuidString = "7FB7D0AD-ABC6-4BF8-BB4D-B2C68B00F984";
        public const string PhpStartPageWindowGuid = "C8DBE841-5B03-4081-A2C2-8D23CD0AB50F";
        public const string PhpProjectPkgGuidString = "9DD0D70B-6760-4C96-B1DC-03AAF937D95A";

        /// <summary>
        /// The marker classes `SDocDataProvider`, `SLibraryService` and `SLicensingService` take
        /// their `[Guid]` values from these two strings and `LicensingServiceGuidString`, so
        /// editing a value changes that class's identity.
        /// </summary>
        public const string DocDataProviderServiceGuidString = "16692279-B695-45CA-B488-BB4AF6773BB1";
        public const string PhpLibraryServiceGuidString = "8925166e-a743-a9e2-9224-dde206545104";
    }
}
