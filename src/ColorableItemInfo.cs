/*
 * Describes one colorable item to the Visual Studio text editor: a name plus default foreground,
 * background and font flags fixed at construction. Both display-name methods and the canonical
 * name return that same name.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

sealed class ColorableItemInfo : IVsColorableItem, IVsMergeableUIItem
{
	readonly string name;
	readonly COLORINDEX foreground, background;
	readonly FONTFLAGS fontflags;

	internal ColorableItemInfo(string name, COLORINDEX foreground, COLORINDEX background, FONTFLAGS fontflags)
	{
		this.name = name;
		this.foreground = foreground;
		this.background = background;
		this.fontflags = fontflags;
	}
	#region IVsColorableItem Members

	/// <summary>
	/// Writes only element 0 of each array and skips an array passed as null, so a caller can ask
	/// for just one of the two colors.
	/// </summary>
	int IVsColorableItem.GetDefaultColors(COLORINDEX[] pForeground, COLORINDEX[] pBackground)
	{
		if (pForeground != null) pForeground[0] = foreground;
		if (pBackground != null) pBackground[0] = background;
		return VSConstants.S_OK;
	}

	int IVsColorableItem.GetDefaultFontFlags(out UInt32 pdwFontFlags)
	{
		pdwFontFlags = (UInt32)fontflags;
		return VSConstants.S_OK;
	}

	int IVsColorableItem.GetDisplayName(out string pbstrName)
	{
		pbstrName = name;
		return VSConstants.S_OK;
	}

	#endregion
	#region IVsMergeableUIItem Members

	int IVsMergeableUIItem.GetCanonicalName(out string pbstrName)
	{
		pbstrName = name;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// No description or merging priority is supplied; both methods return E_NOTIMPL, with null and
	/// -1 placed in the out values.
	/// </summary>
	int IVsMergeableUIItem.GetDescription(out string pbstrDescription)
	{
		pbstrDescription = null;
		return VSConstants.E_NOTIMPL;
	}

	int IVsMergeableUIItem.GetDisplayName(out string pbstrName)
	{
		pbstrName = name;
		return VSConstants.S_OK;
	}

	int IVsMergeableUIItem.GetMergingPriority(out int piPriority)
	{
		piPriority = -1;
		return VSConstants.E_NOTIMPL;
	}

	#endregion
}
