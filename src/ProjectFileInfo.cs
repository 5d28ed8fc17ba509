/*
 * Holds a file's path and hierarchy item id, and resolves the automation project item for it
 * through the IntelliSense project host. The host and CodeDom provider are set from outside, and
 * setting either to a different instance clears the cached file code model. A resolved project
 * item stays cached across host changes. Both getters throw InvalidOperationException when nothing
 * is cached and no host is set.
 */
using System;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.CodeDom.Compiler;
using EnvDConstants = EnvDTE.Constants;

/// <summary>
/// Encapsulates Visual Studio structures needed for project and child nodes access.
/// </summary>
internal sealed class ProjectFileInfo
{
    /// <summary>
    /// Host property identifier of the hierarchy object.
    /// </summary>
    private const uint HostPropertyHierarchy = 2;

	private string path;
    private uint itemID;
    private IVsIntellisenseProjectHost intellisenseHost;
    private EnvDTE.FileCodeModel codeModel;
    private CodeDomProvider codeDomProvider;
    private EnvDTE.ProjectItem activeItem;

	public ProjectFileInfo(string path, uint itemID)
	{
        this.path = path;
        this.itemID = itemID;
	}

    public uint GetItemId() { return itemID; }

    public string GetFilePath() { return path; }

    /// <summary>
    /// Underlying project host.
    /// </summary>
    public IVsIntellisenseProjectHost GetProjectHost()
    {
        return intellisenseHost;
    }

    public void SetProjectHost(IVsIntellisenseProjectHost value)
    {
        // invalidate the model
        if (intellisenseHost != value)
            codeModel = null;

        intellisenseHost = value;
    }

    public CodeDomProvider GetCodeDomProvider()
    {
        return codeDomProvider;
    }

    public void SetCodeDomProvider(CodeDomProvider value)
    {
        // invalidate code model
        if (value != codeDomProvider)
            codeModel = null;

        codeDomProvider = value;
    }

    public EnvDTE.FileCodeModel GetFileCodeModel()
    {
        if (codeModel != null)
            return codeModel;
        
        if (intellisenseHost == null)
            throw new InvalidOperationException();

        return codeModel;
    }

    public EnvDTE.ProjectItem GetProjectItem()
    {
        if (activeItem != null)
            return activeItem;
        
        if (intellisenseHost == null)
            throw new InvalidOperationException();

        object hostItem;
        // A failing HRESULT becomes an exception, and a host object that is not an IVsHierarchy
        // also throws.
        ErrorHandler.ThrowOnFailure(intellisenseHost.GetHostProperty(
            HostPropertyHierarchy, out hostItem));

        IVsHierarchy hierarchy = hostItem as IVsHierarchy;
        if (hierarchy == null)
            throw new InvalidOperationException();
        
        hostItem = null;
        // Asks the hierarchy for this item's extensibility object.
        ErrorHandler.ThrowOnFailure(hierarchy.GetProperty(itemID, (int)__VSHPROPID.VSHPROPID_ExtObject, out hostItem));

        // The object may be a VSLangProj item wrapping the EnvDTE item, or the EnvDTE item itself.
        // Any other type leaves activeItem null, so the next call resolves it again.
        VSLangProj.VSProjectItem vsItem = hostItem as VSLangProj.VSProjectItem;
        if (vsItem == null)
        
            activeItem = hostItem as EnvDTE.ProjectItem;
        else
            activeItem = vsItem.ProjectItem;

        return activeItem;
    }
}
