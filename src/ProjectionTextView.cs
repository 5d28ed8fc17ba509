using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Microsoft.VisualStudio;
using HtmlAgilityPack;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Diagnostics;
using System.Reflection;

using VSConstants = Microsoft.VisualStudio.VSConstants;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Classification;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using EnvDTE;

using Process = System.Diagnostics.Process;
using System.ComponentModel.Composition;

/// <summary>
/// View filter for a projected buffer. Callers pass positions in primary buffer coordinates. These
/// are mapped into the secondary buffer before the base call, and resulting spans are mapped back.
/// </summary>
internal sealed class ProjectionTextView : PhpViewFilter
{
    /// <summary>
    /// Result of GetDataTipValue when there is no data tip marker.
    /// </summary>
    private const int DebuggerDataTipNoMarker = 0x45001;

    /// <summary>
    /// The IVsTextBufferCoordinator over the PHP buffer.
    /// </summary>
    private readonly IVsTextBufferCoordinator bufferCoordinator;

    public ProjectionTextView(Microsoft.VisualStudio.Package.CodeWindowManager service, IVsTextView view)
        : base(service, view)
    {
        bufferCoordinator = GetSourceBuffer().GetBufferCoordinator();
    }

    public override void OnSetFocus(IVsTextView pView)
    {
        IVsTextView correctView = TextViewWrapper.ResolveTextView(pView);
        base.OnSetFocus(correctView);
    }

    public override Microsoft.VisualStudio.Package.ExpansionProvider GetExpansionProvider()
    {
        if (Source == null)
        {
            return null;
        }

        return base.GetExpansionProvider();
    }

    /// <summary>Dispose the view filter resources</summary>
    public override void Dispose()
    {
        // Every exception during disposal is swallowed, so Dispose never throws.
        try
        {
            GetLanguageService().RemoveColorizer(this.Source.GetTextLines());

            // Reads the base type's private "viewWrapper" field by reflection. If the field is
            // absent, this step is skipped. The view is closed only when it is a TextViewFilter,
            // and the field is cleared before base.Dispose runs.
            var baseType = this.GetType().BaseType;
            var viewWrapperField = baseType.GetField("viewWrapper", BindingFlags.NonPublic | BindingFlags.Instance);
            if (viewWrapperField != null)
            {
                var viewWrapper = (IVsTextView)viewWrapperField.GetValue(this);
                if (viewWrapper is TextViewFilter)
                {
                    viewWrapper.CloseView();
                    viewWrapperField.SetValue(this, null);
                }
            }

            base.Dispose();
        }
        catch (Exception)
        {
            // something wrong - will leak potentionally
        }
    }

    /// <summary>
    /// Gets the data tip text, mapping the span into the secondary buffer and back.
    /// </summary>
    public override int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
    {
        // Kept so that on failure the caller's span is restored as it was passed in.
        TextSpan savedSpan = pSpan[0];
        try
        {
            // convert coordinates to top buffer
            pSpan[0] = TextBufferCoordinatorExtensions.MapPrimaryToSecondarySpan(bufferCoordinator, pSpan[0]);

            // call base
            int result = base.GetDataTipText(pSpan, out pbstrText);

            // convert coordinates back to primary buffer
            pSpan[0] = TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpan(bufferCoordinator, pSpan[0]);

            return result;
        }
        catch
        {
            // something wrong, restore and return 
            pSpan[0] = savedSpan;
            // On failure this returns S_OK with null text instead of letting the exception escape.
            pbstrText = null;
            return VSConstants.S_OK;
        }
    }

    public override int GetFullDataTipText(string name, TextSpan tokenSpan, out string info)
    {
        info = name;

        try
        {
            var dbg = GetLanguageService().GetIVsDebugger();
            if (dbg != null && GetLanguageService().IsDebugging)
            {
                // prepare coordinates in the value tip buffer
                TextSpan[] allCoords = new TextSpan[] { new TextSpan() };
                // A failed or empty word extent returns S_FALSE, with info still equal to name.
                if (base.GetWordExtent(tokenSpan.iStartLine, tokenSpan.iStartIndex, 8u, allCoords) != VSConstants.S_OK
                    || TextSpanHelper.IsEmpty(allCoords[0]))
                {
                    return VSConstants.S_FALSE;
                }
                string result = null;
                IVsTextLines tb = GetSourceBuffer().GetTextLinesOrNull();
                // base.GetWordExtent leaves the span in secondary coordinates. It is mapped to
                // primary here because the debugger is queried against the source text lines.
                TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpanInPlace(bufferCoordinator, allCoords, true);

                // ask the debugger for the value text
                int getValueTextResult = dbg.GetDataTipValue(tb, allCoords, null, out result);
                info = result;

                // This code is returned as is, and info keeps the raw result, which may be null.
                if (getValueTextResult == DebuggerDataTipNoMarker)
                    return getValueTextResult;

                // Example: name "$x" and result "$a = 5". The '=' is at index 3 and a space
                // follows it, so info becomes "$x" + " " + "= 5", which is "$x = 5".
                if (!string.IsNullOrEmpty(result) && result != name)
                {
                    // format the value tip text with the variable name
                    int assignmentOperatorIndex = result.IndexOf('=');
                    if (assignmentOperatorIndex >= 0)
                    {
                        var middle = assignmentOperatorIndex < result.Length - 1 && result[assignmentOperatorIndex + 1] == ' ' ? " " : string.Empty;
                        info = name + middle + result.Substring(assignmentOperatorIndex);
                    }
                }
            }
        }
        catch (COMException)
        {
        }

        // If a COMException occurred or no value was obtained, name is used. The method still
        // returns S_OK.
        if (string.IsNullOrEmpty(info))
        {
            info = name;
        }

        return VSConstants.S_OK;
    }

    #region ISynchronousMethods

    /// <summary>
    /// Computes cooresponding start/end pair of the pair, provided that the position
    /// is at the start or end of the pair.
    /// </summary>
    public override int GetPairExtents(int iLine, int iCol, TextSpan[] pSpan)
    {
        int hr;

        // The position is mapped in, the span is mapped back out, and the first failing HRESULT is
        // returned. After a failure, the later steps are skipped.
        if (ErrorHandler.Succeeded(hr = TextBufferCoordinatorExtensions.MapPrimaryToSecondaryPosition(bufferCoordinator, ref iLine, ref iCol, false)))
        {
            if (ErrorHandler.Succeeded(hr = base.GetPairExtents(iLine, iCol, pSpan)))
            {
                hr = TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpanInPlace(bufferCoordinator, pSpan, false);
            }
        }

        return hr;
    }

    /// <summary>
    /// Retrieve information about the current word.
    /// </summary>
    public override int GetWordExtent(int iLine, int iCol, uint flags, TextSpan[] pSpan)
    {
        int hr;

        // Same steps as GetPairExtents, but the span is mapped back with the flag set to true.
        if (ErrorHandler.Succeeded(hr = TextBufferCoordinatorExtensions.MapPrimaryToSecondaryPosition(bufferCoordinator, ref iLine, ref iCol, false)))
        {
            if (ErrorHandler.Succeeded(hr = base.GetWordExtent(iLine, iCol, flags, pSpan)))
            {
                hr = TextBufferCoordinatorExtensions.MapSecondaryToPrimarySpanInPlace(bufferCoordinator, pSpan, true);
            }
        }

        return hr;
    }

    #endregion
}
