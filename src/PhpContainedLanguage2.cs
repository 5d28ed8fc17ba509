/*
 * Implements the editor's contained-language interface so that PHP inside a projected document is
 * served by the PHP language service. The constructor keeps a text view and a buffer coordinator,
 * and later calls take the secondary buffer from that coordinator. GetTextViewFilter does the main
 * wiring: it obtains the PHP source for the buffer, creates and registers a code window manager,
 * opens the source and wraps the view in a filter. It then attaches the dropdown bar and command
 * handlers, and unregisters the manager when the view closes.
 */
using System;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Projection;
using System.Runtime.InteropServices;
using PHP.VisualStudio.PhalangerLanguageService;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Controls;

internal sealed class PhpContainedLanguage2 : IVsContainedLanguage
{
    private readonly IVsTextView textView;
    private readonly IVsTextBufferCoordinator bufferCoordinator;
    private IVsContainedLanguageHost host;

    public PhpContainedLanguage2(IVsTextView textView, IVsTextBufferCoordinator bufferCoordinator)
    {
        // Both arguments are required; a null one throws ArgumentNullException before any field is
        // set.
        if (textView == null)
            throw new ArgumentNullException(StringTable.GetString(1632545633));
        if (bufferCoordinator == null)
            throw new ArgumentNullException(StringTable.GetString(1632548665));
        this.textView = textView;
        this.bufferCoordinator = bufferCoordinator;
    }

    #region IVsContainedLanguage Members

    int IVsContainedLanguage.GetColorizer(out Microsoft.VisualStudio.TextManager.Interop.IVsColorizer colorizer)
    {
        PhpLanguage language = PhpLanguage.GetInstance();
        // Colorizing works on the secondary buffer, which is the part the coordinator maps out of
        // the primary document.
        IVsTextLines textLines = bufferCoordinator.GetSecondaryTextLines();
        colorizer = language.GetColorizer(textLines);
        return VSConstants.S_OK;
    }

    int IVsContainedLanguage.GetLanguageServiceID(out Guid languageServiceId)
    {
        languageServiceId = new Guid(StringTable.GetString(1632545655));
        return VSConstants.S_OK;
    }

    int IVsContainedLanguage.GetTextViewFilter(IVsIntellisenseHost intellisenseHost, IOleCommandTarget nextCommandTarget, out IVsTextViewFilter textViewFilter)
    {
        PhpLanguage language = PhpLanguage.GetInstance();
        // If GetInstance returns null, this call throws instead of returning a failure code.
        if (language == null)
        {
            throw new Exception(StringTable.GetString(1632541488));
        }

        IVsTextLines secondaryLines = bufferCoordinator.GetSecondaryTextLines();
        // Stores the coordinator in the secondary buffer's property bag, keyed by the coordinator
        // interface type, so that code holding only that buffer can look it up.
        EditorHelpers.GetTextBuffer(secondaryLines).Properties[typeof(IVsTextBufferCoordinator)] = bufferCoordinator;

        var source = language.GetOrCreateSource(secondaryLines) as PhpSource;

        ITextView view = EditorHelpers.GetWpfTextView(textView);
        var manager = language.CreateCodeWindowManager(EditorHelpers.GetCodeWindow(textView), source);
        // The manager is added here and removed in the Closed handler below, so each view
        // registers one manager and later removes it.
        language.AddCodeWindowManager(manager);

        // The source is opened before the view filter is created and handed to the manager.
        source.Open();

        var filter = new TextViewWrapper(textView, nextCommandTarget, source);
        manager.OnNewView(filter);

        // The value returned to the caller is the wrapper's filter target, not the wrapper itself.
        textViewFilter = (IVsTextViewFilter)filter.filterTarget;

        view.Closed += (o, e) =>
        {
            language.RemoveCodeWindowManager(manager);
        };

        // The dropdown bar is attached only if the WPF view already holds one in its properties.
        this.AttachDropDownBar(textView, filter, source);

        // Runs the reflected refresh only when the primary buffer's version differs from the one
        // last recorded on the source.
        ViewAttachment.RefreshIfVersionChanged(textView, source);

        // These handler objects are created for their effect on the view; no reference to them is
        // kept here.
        new SourceSelectionHandler(textView);

        new OutliningCommandHandler(textView, EditorHelpers.GetWindowFrame(textView));

        new TextChangeCommandHandler(textView);

        return VSConstants.S_OK;
    }

    int IVsContainedLanguage.Refresh(uint dwReason)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The coordinator is fixed by the constructor, so replacing it is not supported and reports
    /// E_NOTIMPL.
    /// </summary>
    int IVsContainedLanguage.SetBufferCoordinator(IVsTextBufferCoordinator pBuffCoord)
    {
        return VSConstants.E_NOTIMPL;
    }

    int IVsContainedLanguage.SetHost(IVsContainedLanguageHost pClient)
    {
        host = pClient;
        return VSConstants.S_OK;
    }

    int IVsContainedLanguage.WaitForReadyState()
    {
        return VSConstants.S_OK;
    }

    #endregion

    /// <summary>
    /// Returns null when the view has no dropdown bar property, because TryGetProperty leaves the
    /// out value at its default.
    /// </summary>
    private static IVsDropdownBar GetDropdownBar(IVsTextView textView)
    {
        IVsDropdownBar value;
        EditorHelpers.GetWpfTextView(textView).Properties.TryGetProperty(typeof(IVsDropdownBar), out value);
        return value;
    }

    private void AttachDropDownBar(IVsTextView textView, IVsTextView filter, PhpSource source)
    {
        var bar = GetDropdownBar(textView);

        if (bar != null)
        {
            // The helper is kept only if it is a DropDownHelper. Otherwise languageOptions becomes
            // null and nothing is attached.
            source.languageOptions = source.LanguageService.CreateDropDownHelper(filter) as DropDownHelper;
            if (source.languageOptions != null)
            {
                bar.Attach(IntPtr.Zero, 2, source.languageOptions);
                source.languageOptions.UpdateCaretPosition(filter, 0, 0);
            }
        }
    }
}
