/*
 * Supplies a top editor margin that hosts the editor's own dropdown bar control, built by
 * reflection the first time its visual element is asked for. The constructor only stores the view.
 * VisualElement loads the editor implementation assembly matching the DTE version and fills the
 * first constructor's parameters by type. It then registers the control in the view's property bag
 * under IVsDropdownBar. The margin reports itself enabled, uses a fixed size and answers only to
 * "DropDownBarContainer".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Text.Editor;
 
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows;
using System.Reflection;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Differencing;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Dropdown bars text view margin. Wraps a native IVsDropdown bars window.
/// </summary>
internal sealed class NavigationBarMargin : ITextViewMargin, IWpfTextViewMargin, IDisposable
{
    /// <summary>
    /// The actual dropdown bar window
    /// </summary>
    private IWpfTextView _wpfTextView;
    /// <summary>
    /// Null until VisualElement first runs; after that the same control is returned on every call.
    /// </summary>
    private FrameworkElement _bar;
    /// <summary>
    /// Static, so once assigned every margin passes the same no-op delegate.
    /// </summary>
    private static Action _actionStub;

    public NavigationBarMargin(IWpfTextView wpfTextView)
    {
        _wpfTextView = wpfTextView;
    }

    FrameworkElement IWpfTextViewMargin.VisualElement
    {
        get
        {
            if (_bar == null)
            {
                // create navigation bar
                var dte = DocumentNavigator.GetDte();

                // use reflection to create the editor's dropdown bar margin
                var assembly = Assembly.Load(string.Format("Microsoft.VisualStudio.Editor.Implementation, Version={0}.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", dte.Version));
                var barType = assembly.GetType("Microsoft.VisualStudio.Editor.Implementation.DropdownBarMargin");
                // Only the first constructor returned is used.
                var ctor = barType.GetConstructors()[0];

                var shell = (IVsUIShell)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(IVsUIShell));
                var componentModel = (IComponentModel)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SComponentModel));
                var differenceService = componentModel.GetService<IDifferenceService>();

                var paramz = ctor.GetParameters();
                var args = new System.Collections.Generic.List<object>(paramz.Length);
                for (int i = 0; i < paramz.Length; i++)
                {
                    var p = paramz[i].ParameterType;
                    // Parameters of any type not matched below are passed as null.
                    object a = null;
                    if (p == typeof(IVsUIShell))
                    {
                        a = shell;
                    }
                    else if (p == typeof(Action))
                    {
                        // eating up request for update
                        if (_actionStub == null)
                        {
                            _actionStub = ActionStub;
                        }

                        a = _actionStub;
                    }
                    else if (p == typeof(IContentType))
                    {
                        // The bar receives the content type of this view's own text buffer.
                        a = _wpfTextView.TextBuffer.ContentType;
                    }
                    else if (p == typeof(IDifferenceService))
                    {
                        a = differenceService;
                    }

                    args.Add(a);
                }

                var bar = ctor.Invoke(args.ToArray());

                _bar = bar as FrameworkElement;
                _bar.Visibility = Visibility.Visible;

                // Other code can find the bar through the view's properties under this key.
                // AddProperty requires the key to be absent, and the null check above limits it to
                // one call per margin instance.
                _wpfTextView.Properties.AddProperty(typeof(IVsDropdownBar), _bar);
            }

            return _bar;
        }
    }

    bool ITextViewMargin.Enabled
    {
        get { return true; }
    }

    ITextViewMargin ITextViewMargin.GetTextViewMargin(string marginName)
    {
        // Any other name, including null, returns null, so this margin is found only by that exact
        // name.
        if (marginName != "DropDownBarContainer")
        {
            return null;
        }

        return this;
    }

    double ITextViewMargin.MarginSize
    {
        // Fixed value, independent of the bar control's measured height.
        get { return 22.0; }
    }

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// Passed as the constructor's Action argument so update requests from the bar do nothing.
    /// </summary>
    private static void ActionStub()
    {
    }
}
