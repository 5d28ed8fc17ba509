// Stands in for WPF's brush type, which the editor's WPF view interface names (IWpfTextView.Background).
namespace System.Windows.Media
{
    public abstract class Brush { }
}
