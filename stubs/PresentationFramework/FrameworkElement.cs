// Stands in for WPF's element types, which the editor's WPF view interfaces name (IWpfTextViewHost.HostControl, IWpfTextView.VisualElement).
namespace System.Windows
{
    public class FrameworkElement { }
}
namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }
}
