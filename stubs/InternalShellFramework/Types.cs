// Stands in for the unified-settings attributes of Microsoft.Internal.VisualStudio.Shell.Framework: an option property carrying one is kept in the IDE's unified settings instead of the settings store.
namespace Microsoft.Internal.VisualStudio.Services.UnifiedSettings
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public sealed class UnifiedSettingsMonikerAttribute : System.Attribute
    {
        public UnifiedSettingsMonikerAttribute(string moniker) { Moniker = moniker; }
        public string Moniker { get; }
        public bool IsLegacyValue { get; set; }
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public sealed class UnifiedSettingsAlternateAttribute : System.Attribute { }
}
