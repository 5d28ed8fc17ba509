/*
 * Listens through MEF for new HTML document views and, when a view is judged to be PHP, attaches
 * PHP contained-language support to the source buffer beneath its projection. IsPhpView decides by
 * a feature flag first, then by the project that opened the document, then by the file path's
 * association. AttachToProjection locates the source buffer and hands it to ViewAttachment.
 */
using System;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using System.ComponentModel.Composition;
using PHP.VisualStudio.PhalangerLanguageService;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;

#region IVsTextViewCreationListener

[Export(typeof(IVsTextViewCreationListener))]
[ContentType("html")]
[TextViewRole(PredefinedTextViewRoles.Document)]
internal sealed class PhpViewCreationListener : IVsTextViewCreationListener
{
    #region Methods

    /// <summary>
    /// Determines whether PHP support applies to the <see cref="IVsTextView"/>.
    /// </summary>
    /// <param name="pView">The view.</param>
    /// <returns>True if PHP support applies to the view; otherwise false.</returns>
    private static bool IsPhpView(IVsTextView pView)
    {
        // Any exception thrown during these checks makes the view count as not PHP.
        try
        {
            // With HTML support turned off, no view qualifies.
            if (!PhpLanguage.CheckFeature(Features.HtmlSupport, true)) return false;

            PhpLanguage phpLanguage = PhpLanguage.GetInstance();

            IVsHierarchy hierarchy;
            UInt32 itemId;

            //Check by project
            if (DocumentNavigator.TryGetFrameInfo(pView, out hierarchy, out itemId) && phpLanguage.OpenedByPhpEditor(itemId, hierarchy, true)) return true;

            //Check by document
            if (phpLanguage.IsAssociatedToPhpLanguage(EditorHelpers.GetTextViewFilePath(pView))) return true;
        }
        catch
        {
        }

        return false;
    }

    #endregion

    #region IVsTextViewCreationListener Members

    /// <summary>
    /// Views that fail the check are left untouched. Attach errors are logged with their message
    /// and are not passed on to the editor.
    /// </summary>
    public void VsTextViewCreated(IVsTextView textView)
    {
        if (IsPhpView(textView))
        {
            try
            {
                this.AttachToProjection(textView);
            }
            catch (Exception ex)
            {
                ActivityLog.WriteActivityLog(true, StringTable.GetString(1632545866) + ex.Message);
            }
        }
    }

    private void AttachToProjection(IVsTextView textView)
    {
        var wpfView = EditorHelpers.GetWpfTextView(textView);
        // only projection buffers (mixed content) are attached
        var projection = wpfView.TextBuffer as IProjectionBuffer;
        // Views whose buffer is not a projection are ignored.
        if (projection == null) return;
        var buffer = PrimaryBufferLocator.FindSourceBuffer(projection);
        // No source buffer was found, for example when every branch ends in the excluded content
        // type, so nothing is attached.
        if (buffer == null) return;
        ViewAttachment.Attach(textView, buffer);
    }

    #endregion
}

#endregion
