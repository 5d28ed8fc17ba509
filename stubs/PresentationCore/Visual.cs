// Stands in for WPF's Visual and DpiScale, which the Shell's DPI handling names (DpiAwareness, entered by IVsPackage.GetPropertyPage).
namespace System.Windows.Media
{
    public abstract class Visual { }
}
namespace System.Windows
{
    public struct DpiScale { }
}
