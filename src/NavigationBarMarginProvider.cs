using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Controls;

/// <summary>
/// Dropdown bars text view margin provider. Creates the DropdownBar Margin for text views.
/// </summary>
[Export(typeof(IWpfTextViewMarginProvider))]
[MarginContainer(PredefinedMarginNames.Top)] // Set the container to the top of the text area
[Name("PhpNavigationBarMargin")]
[Order(Before = "HorizontalScrollBar")] // Ensure the margin will be to the left of the horizontal scroll bar
[TextViewRole(PredefinedTextViewRoles.Interactive)]
[ContentType("html")]
internal sealed class NavigationBarMarginProvider : IWpfTextViewMarginProvider
{
    public NavigationBarMarginProvider()
    {
    }

    /// <summary>
    /// On every margin creation, the HTML option is turned off first, and then the view is wrapped.
    /// </summary>
    public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin containerMargin)
    {
        DetachCSharpToolbar();
        return new NavigationBarMargin(wpfTextViewHost.TextView);
    }

    /// <summary>
    /// Turns off the "DetachCSharpToolbar" HTML editor option. Any failure is traced and ignored,
    /// so margin creation still proceeds.
    /// </summary>
    private static void DetachCSharpToolbar()
    {
        var dte2 = DocumentNavigator.GetDte();

        try
        {
            // this prevents opening C# files without properties: "Properties could not be opened because they are not available in the current context."
            var textEditorProperties = dte2.get_Properties(@"TextEditor", @"HTML/XHTML/ASPX/Development Server");
            if (textEditorProperties != null)
            {
                var navigationBar = textEditorProperties.Item("DetachCSharpToolbar");
                // Only a boolean true is changed. A missing value or a non-boolean value is left
                // untouched.
                if (navigationBar != null && navigationBar.Value is bool && (bool)navigationBar.Value == true)
                {
                    navigationBar.Value = false;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to get NavigationBar: " + ex);
        }
    }
}
