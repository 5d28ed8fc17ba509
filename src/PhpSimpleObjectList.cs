using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// Provides list of objects for an object browser. Implements <see cref="IVsSimpleObjectList2"/>.
/// </summary>
/// <seealso cref="IVsSimpleObjectList2"/>
internal abstract partial class PhpSimpleObjectList : IVsSimpleObjectList2
{
	/// <summary>
	/// Current list counter.
	/// </summary>
	protected uint CurrentCounter = 0;


	/// <summary>
	/// The PHP language service.
	/// </summary>
	protected readonly PhpLanguage Language;


	/// <summary>
	/// The type of the list in terms of its purpose. E.g. type hierarchy, references.
	/// </summary>
	private readonly _LIB_LISTTYPE listType;



	/// <summary>
	/// Gets visible count of items in the list.
	/// </summary>
	/// <returns>Items count.</returns>
	protected abstract int CountItems();

	/// <summary>
	/// Gets the object serving as the category object for a given category.
	/// </summary>
	/// <param name="index">The index of a list item.</param>
	/// <param name="category">The category in question.</param>
	/// <returns>Category-related object.</returns>
	protected abstract uint GetCategoryValue(int index, LIB_CATEGORY category);

	/// <summary>
	/// Gets an additional <see cref="IVsSimpleObjectList2"/> object containing related object.
	/// The returned list should follow this list in object browser.
	/// </summary>
	/// <param name="index">The index of a list item.</param>
	/// <param name="type">See the meaning of that parameter in <see cref="IVsSimpleObjectList2.GetList2"/> method.</param>
	/// <returns>List to follow this item if available. Otherwise <c>null</c>.</returns>
	/// <seealso cref="IVsSimpleObjectList2.GetList2"/>
	protected abstract IVsSimpleObjectList2 GetChildList(int index, _LIB_LISTTYPE type);

	/// <summary>Gets the text of a list element.</summary>
	/// <param name="index">Index of the element.</param>
	/// <param name="textOptions">Text options.</param>
	/// <param name="text">The text of the element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public abstract int GetTextWithOwnership([System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] uint index, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSTREETEXTOPTIONS")] VSTREETEXTOPTIONS textOptions, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.WCHAR")] out string text);

	/// <summary>Gets the tool tip text of a list element.</summary>
	/// <param name="index">Index of the element.</param>
	/// <param name="tipType">Tool tip type.</param>
	/// <param name="text">The tool tip text of the element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public abstract int GetTipTextWithOwnership([System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] uint index, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSTREETOOLTIPTYPE")] VSTREETOOLTIPTYPE tipType, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.WCHAR")] out string text);

	/// <summary>
	/// Gets the tip text of the item at given index.
	/// </summary>
	/// <param name="index">Index.</param>
	/// <returns>Tip text or <c>null</c>.</returns>
	protected virtual string GetTipText(int index)
	{
		return null;
	}

	/// <summary>
	/// Gets target source at given index.
	/// </summary>
	/// <param name="index">Index.</param>
	/// <param name="startIndex">Zero-based start index.</param>
	/// <param name="endIndex">Zero-based end index.</param>
	/// <returns>File name.</returns>
	protected virtual string GetSourceLocation(int index, out int startIndex, out int endIndex)
	{
		// Both bounds start at -1, meaning no position; callers treat a negative start index as
		// "no source position".
		startIndex = endIndex = -1;
		// A null file name makes GoToSource return S_FALSE without opening an editor, so lists
		// without source need not override this.
		return null;
	}

	/// <summary>
	/// Gets an indicator of whether item at give index has children.
	/// </summary>
	/// <param name="index">The index of a list item.</param>
	/// <returns>If <c>true</c>, the item has items.</returns>
	protected virtual bool IsExpandable(int index)
	{
		return false;
	}

	/// <summary>
	/// Gets the text of the item at given index.
	/// </summary>
	protected virtual string GetText(int index)
	{
		return null;
	}

	/// <summary>
	/// Gets the fully qualified name of the item at given index; by default its text.
	/// </summary>
	protected virtual string GetFullName(int index)
	{
		return GetText(index);
	}

	/// <summary>
	/// Gets the glyph of the item at given index; by default its symbol flags, which index the
	/// glyphs.
	/// </summary>
	protected virtual int GetImageIndex(int index)
	{
		return GetFlags(index);
	}

	/// <summary>
	/// Gets the symbol flags of the item at given index.
	/// </summary>
	protected virtual int GetFlags(int index)
	{
		return 0;
	}

	/// <summary>
	/// Gets a value indicating whether the item can be navigated to its source code.
	/// </summary>
	/// <param name="index">The index of a list item.</param>
	/// <returns><c>true</c> if the item has source.</returns>
	protected virtual bool HasSource(int index)
	{
		// The default claims every item has source, so CanGoToSource reports 1 even when
		// GetSourceLocation still returns null.
		return true;
	}



	/// <summary>
	/// Initializes instance of <see cref="PhpSimpleObjectList"/> class.
	/// </summary>
	/// <param name="languageService">An instance of PHP language service object.</param>
	/// <param name="type">The type of a list.</param>
	public PhpSimpleObjectList(PhpLanguage languageService, _LIB_LISTTYPE type)
	{
		this.Language = languageService;
		this.listType = type;
	}

	#region IVsSimpleObjectList2 Members

	/// <summary>Determines whether the specified item in a list can be deleted.</summary>
	/// <param name="index">Index of the item in a list.</param>
	/// <param name="candelete">[out] Pointer to a value that indicates if the specified item can be deleted. <c>0</c> for cannot, <c>1</c> for can.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int CanDelete(uint index, out int candelete)
	{
		// The item is reported as not deletable, and E_NOTIMPL tells the caller the query itself
		// is unsupported.
		candelete = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Determines whether a list element (or its parent) can be navigated to its source code .</summary>
	/// <param name="index">Index of the element to check.</param>
	/// <param name="type">Always <see cref="_VSOBJGOTOSRCTYPE.GS_DEFAULT"/>. The argument must not be used by the callee.</param>
	/// <param name="canGo"><c>1</c> if the element has source, <c>0</c> otherwise.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	/// <seealso cref="GoToSource"/>
	public virtual int CanGoToSource(uint index, VSOBJGOTOSRCTYPE type, out int canGo)
	{
		canGo = HasSource((int)index) ? 1 : 0;
		return VSConstants.S_OK;
	}

	/// <summary>Determines whether the specified list element can be renamed.</summary>
	/// <param name="index">Index of the element.</param>
	/// <param name="newname">New name.</param>
	/// <param name="canRename">Pointer to a value that indicates if the specified element can be renamed. <c>0</c> for cannot, <c>1</c> for can.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int CanRename(uint index, string newname, out int canRename)
	{
		canRename = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method gets the count of low-level source items for formatting in the clipboard.</summary>
	/// <param name="index">Index of the element for which source items are to be retrieved.</param>
	/// <param name="hier">IVsHierarchy pointer for the hierarchy node that contains the list.</param>
	/// <param name="itemid">Item ID of the source file.</param>
	/// <param name="count">Number of low-level source items in the clipboard.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int CountSourceItems(uint index, out IVsHierarchy hier, out uint itemid, out uint count)
	{
		hier = null;
		itemid = 0;
		// Zero source items with S_OK tells the shell there is nothing to put on the clipboard,
		// and the call still succeeds.
		count = 0;
		return VSConstants.S_OK;
	}

	/// <summary>This element deletes the specified element from a list.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="deletedstate">[in, out] Image state of the element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int DoDelete(uint item, uint deletedstate)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Not implemented.</summary>
	/// <param name="item">Element for which properties are of interest (input).</param>
	/// <param name="pDataObject">Object that contains the items being dropped.</param>
	/// <param name="grfKeyState">Not implemented.</param>
	/// <param name="pdwEffect">Not implemented.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int DoDragDrop(uint item, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="strNewName">New name of the element.</param>
	/// <param name="dwFlags">Rename operation flags.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int DoRename(uint item, string strNewName, uint dwFlags)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method enumerates the clipboard formats used by this element.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="flags">Clipboard flags.</param>
	/// <param name="celt">Number of formats requested.</param>
	/// <param name="formats">Array of VSOBJCLIPFORMAT structures for the formats returned.</param>
	/// <param name="actual">Number of formats returned.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int EnumClipboardFormats(uint item, uint flags, uint celt, VSOBJCLIPFORMAT[] formats, uint[] actual)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Retrieves the description of an item for object browser.</summary>
	/// <param name="item">The index of an element for which description is required.</param>
	/// <param name="flags">A combination of bits determining the additional sections to be included in the description.</param>
	/// <param name="description">[out] Object implementing <see cref="IVsObjectBrowserDescription2"/> interface.</param>
	/// <returns>If the method succeeds, it returns <see cref="VSConstants.S_OK"/>. Otherwise it returns an error code.</returns>
	public int FillDescription([System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] uint item, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSOBJDESCOPTIONS")] uint flags, IVsObjectBrowserDescription2 description)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Retrieves the description of an item for object browser.</summary>
	/// <param name="item">The index of an element for which description is required.</param>
	/// <param name="flags">A combination of bits determining the additional sections to be included in the description.</param>
	/// <param name="description">Object implementing <see cref="IVsObjectBrowserDescription3"/> interface.</param>
	/// <returns>If the method succeeds, it returns <see cref="VSConstants.S_OK"/>. Otherwise it returns an error code.</returns>
	public virtual int FillDescription2(uint item, uint flags, IVsObjectBrowserDescription3 description)
	{
		// Both lookups take the COM index cast to int, so an index above int.MaxValue arrives as a
		// negative number.
		string fullName = GetFullName((int)item);
		string tipText = GetTipText((int)item);

		// The name section is added only when a full name exists; a null name leaves that section
		// empty.
		if (fullName != null)
		{
			description.AddDescriptionText3(fullName, VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
		}

		// Blank or whitespace-only tip text is dropped, so no section is made of the prefix string
		// alone.
		if (!string.IsNullOrWhiteSpace(tipText))
		{
			description.AddDescriptionText3(StringTable.GetString(1632538158) + tipText, VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
		}

		return VSConstants.S_OK;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="index">Index of the element for which to find the corresponding object.</param>
	/// <param name="browseObj">External browser programming model object corresponding to the specified list element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetBrowseObject(uint index, out Object browseObj)
	{
		browseObj = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Gets capabilities of the object list.</summary>
	/// <param name="caps">Capabilities of the object list. Unused.</param>
	/// <returns>If the method succeeds, it returns <see cref="VSConstants.S_OK"/>. If it fails, it returns an error code.</returns>
	public virtual int GetCapabilities2(out uint caps)
	{
		// Zero capabilities means the list advertises no optional features.
		caps = 0;
		return VSConstants.S_OK;
	}

	/// <summary>Converts declaration attributes to a LIBCAT_MEMBERACCESS flag</summary>
	/// <param name="decl">Declaration attributes.</param>
	/// <returns>Conversion result.</returns>
	protected static _LIBCAT_MEMBERACCESS GetMemberAccess(int decl)
	{
		// The bits are tested in order, so an item with several bits set gets the first matching
		// access. Bit 4 wins over everything else, and bit 2 over bit 1; for example decl 3
		// returns LCMA_PROTECTED and decl 1 LCMA_PACKAGE.
		if ((decl & 4) != 0) return _LIBCAT_MEMBERACCESS.LCMA_PRIVATE;
		if ((decl & 2) != 0) return _LIBCAT_MEMBERACCESS.LCMA_PROTECTED;
		if ((decl & 1) != 0) return _LIBCAT_MEMBERACCESS.LCMA_PACKAGE;
		return _LIBCAT_MEMBERACCESS.LCMA_PUBLIC;
	}

	/// <summary>Converts a symbol kind to a LIBCAT_MEMBERTYPE flag</summary>
	/// <param name="symbol">Symbol in question.</param>
	/// <returns>Conversion result.</returns>
	protected static _LIBCAT_MEMBERTYPE GetMemberType(BaseSymbol symbol)
	{
		if (symbol != null)
		{
			// The first matching kind wins: a symbol flagged as both Variable and Field is
			// reported as a variable.
			if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Variable) != 0) return _LIBCAT_MEMBERTYPE.LCMT_VARIABLE;
			if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Field) != 0) return _LIBCAT_MEMBERTYPE.LCMT_FIELD;
			if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Constant) != 0) return _LIBCAT_MEMBERTYPE.LCMT_CONSTANT;
			if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.Keyword) != 0) return _LIBCAT_MEMBERTYPE.LCMT_OPERATOR;

			if ((symbol.GetSymbolTypes() & BaseSymbol.SymbolTypes.FunctionOrMethod) != 0)
			{
				// A function or method counts as a global function only when it is a
				// FunctionSymbol; any other symbol of that kind is a method.
				if (symbol is FunctionSymbol)
				{
					// Global function.
					return _LIBCAT_MEMBERTYPE.LCMT_FUNCTION;
				}
				else
				{
					// Method.
					return _LIBCAT_MEMBERTYPE.LCMT_METHOD;
				}
			}
		}

		// LCMT_ERROR is returned both for a null symbol and for a symbol of a kind not listed
		// above.
		return _LIBCAT_MEMBERTYPE.LCMT_ERROR;
	}

	/// <summary>This method gets the object serving as the category object for a given category.</summary>
	/// <param name="index">Index of the element. For the object list, a value of 0xFFFFFFFF indicates the entire library. For all other indices, the current index element is used.</param>
	/// <param name="category">Category of interest.</param>
	/// <param name="pvar">Member access from this list.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	/// <seealso cref="LIB_CATEGORY"/>
	/// <see cref="_LIBCAT_MEMBERACCESS"/>
	public virtual int GetCategoryField2(uint index, int category, out uint pvar)
	{
		LIB_CATEGORY libCategory = (LIB_CATEGORY)category;

		// 0xFFFFFFFF stands for the list as a whole; the only category answered for it is the list
		// type given to the constructor.
		if (index == 0xFFFFFFFF)
		{
			if (libCategory == LIB_CATEGORY.LC_LISTTYPE) pvar = (uint)this.listType;
			else pvar = 0;
		}
		else
		{
			pvar = GetCategoryValue((int)index, libCategory);
		}

		// A value of 0 cannot be told apart from "not supported", so every zero result, even a
		// real one, becomes E_NOTIMPL.
		return pvar != 0 ? VSConstants.S_OK : VSConstants.E_NOTIMPL;

	}

	/// <summary>This method gets the display data for a list element. The ViewBar uses this
	/// data to display the element's icon and state.</summary>
	/// <param name="item">Index for an element in the list.</param>
	/// <param name="data">Display information for the element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public virtual int GetDisplayData(uint item, VSTREEDISPLAYDATA[] data)
	{
		// Only the first entry of the array is filled in, and the array must hold at least one
		// element.
		if (data == null) return VSConstants.E_INVALIDARG;
		int imageSequence = GetImageIndex((int)item);
		// The image index is cast to ushort, so a negative or over-large index wraps around
		// instead of failing.
		data[0].Image = data[0].SelectedImage = (ushort)imageSequence;
		return VSConstants.S_OK;
	}

	/// <summary>This method gets the clipboard format for an element.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="flags">Clipboard flags.</param>
	/// <param name="formats">Retrieved clipboard format.</param>
	/// <param name="mediums">Medium of the clipboard format.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetClipboardFormat(uint item, uint flags, FORMATETC[] formats, STGMEDIUM[] mediums)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method gets the context menu information for an element.</summary>
	/// <param name="item">Index of an element.</param>
	/// <param name="clsidMenuContext">Class identifier of the shell's commands.</param>
	/// <param name="menuId">Identifier of the menu.</param>
	/// <param name="ict">Pointer to the shell interface IOleCommandTarget.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetContextMenu(uint item, out Guid clsidMenuContext, out int menuId, out IOleCommandTarget ict)
	{
		clsidMenuContext = Guid.Empty;
		menuId = 0;
		ict = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method retrieves whether the specified element is currently expandable.</summary>
	/// <param name="uIndex">Index of the element.</param>
	/// <param name="fExpandable">The element's expanded state.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetExpandableState(uint uIndex, out int fExpandable)
	{
		fExpandable = IsExpandable((int)uIndex) ? 1 : 0;
		return VSConstants.S_OK;
	}

	/// <summary>This method retrieves whether the specified element be expanded.</summary>
	/// <param name="index">The index of the element.</param>
	/// <param name="listType">Excluded list type.</param>
	/// <param name="fExpandable">The element's expanded state.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetExpandable3(uint index, uint listType, out int fExpandable)
	{
		// The excluded list type is ignored; expandability depends only on the item.
		return GetExpandableState(index, out fExpandable);
	}

	/// <summary>Gets a list of exapndable children for the element.</summary>
	/// <param name="index">The index of the parent element.</param>
	/// <param name="listType">Bitmask indicating which lists to return (the same as <see cref="VSOBSEARCHCRITERIA2.grfOptions"/>).</param>
	/// <param name="flags">Flags that qualify the criteria. No flags are currently defined.</param>
	/// <param name="searchCriteria">The search criteria (of type VSOBJSEARCHCRITERIA2) to be applied while enumerating the list.</param>
	/// <param name="list">Returned IVsObjectList2 pointer representing the sublist.</param>
	/// <returns>If the method succeeds, it returns S_OK. If there is no list, it returns S_FALSE.</returns>
	public virtual int GetList2(uint index, uint listType, uint flags, VSOBSEARCHCRITERIA2[] searchCriteria, out IVsSimpleObjectList2 list)
	{
		// 0xFFFFFFFF returns this list itself; for any other index the child list is used, and
		// null from it gives S_FALSE.
		list = index == 0xFFFFFFFF ? this : GetChildList((int)index, (_LIB_LISTTYPE)listType);
		return (list != null ? VSConstants.S_OK : VSConstants.S_FALSE);
	}

	/// <summary>This method retrieves the clipboard and flags to handle variant data.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="flags">Flags (currently no flags defined).</param>
	/// <param name="formats">Array of VSOBJCLIPFORMAT structures.</param>
	/// <param name="variant">Clipboard data.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetExtendedClipboardVariant(uint item, uint flags, VSOBJCLIPFORMAT[] formats, out object variant)
	{
		variant = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method returns flags that may affect the object list or the elements.</summary>
	/// <param name="flags">Flags associated with the object list or its elements. The flag is based on each enumerated value.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetFlags(out uint flags)
	{
		// 255 sets every one of the low eight flag bits.
		flags = 255;
		return VSConstants.S_OK;
	}

	/// <summary>This method retrieves the number of elements in the list currently visible to the object browser.</summary>
	/// <param name="count">Number of visible elements in the list.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetItemCount(out uint count)
	{
		count = (uint)CountItems();
		return VSConstants.S_OK;
	}

	/// <summary>This method retrieves changes made to a list since the item list was last expanded.</summary>
	/// <param name="pcChanges">On input, the number of changes the caller would like returned. On output, the number of changes this list contains.</param>
	/// <param name="changes">Array of changes made to this list since it was last expanded.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetListItemChanges([System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] ref uint pcChanges, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSTREELISTITEMCHANGE")] VSTREELISTITEMCHANGE[] changes)
	{
		// No changes are reported: pcChanges is set to zero. Clearing changes only clears the local
		// array reference; the caller's array stays as it was.
		pcChanges = 0;
		changes = null;
		return VSConstants.S_OK;
	}

	/// <summary>This method retrieves the multiple-selection element state.</summary>
	/// <param name="index">Index of the element.</param>
	/// <param name="flags">Multiple-selection flags. See the meaning of different flags in the documentation of <see cref="_VSGSIFLAGS"/> enumeration.</param>
	/// <param name="cElements">Number of elements in the list returned in <paramref name="rgSelections"/>.</param>
	/// <param name="rgSelections">Multiple-selection state of the element.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetSourceItemsByFlags([System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] uint index, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSGSIFLAGS")] uint flags, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] uint cElements, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSITEMSELECTION")] out VSITEMSELECTION[] rgSelections)
	{
		rgSelections = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method gets source items for a particular multiselect operation.</summary>
	/// <param name="index">Index of the element.</param>
	/// <param name="flags">Flag value specifying which multiple-selection flags to use (ref. GSI_MULTISELECT).</param>
	/// <param name="cElements">Number of low-level source items in the clipboard (returned from is the method CountSourceItems).</param>
	/// <param name="rgSelections">Array of low-level source items in the clipboard.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetMultipleSourceItems(uint index, uint flags, uint cElements, VSITEMSELECTION[] rgSelections)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Gets an array of <see cref="VSOBNAVIGATIONINFO3"/> structures which describe how to navigate to the innermost element. 
	///  The ordering of the elements in the array is from the innermost (lowest level element name) to the outermost (the root) to support the navigation toolbar.</summary>
	/// <param name="cElements">members in the array</param>
	/// <param name="rgNavInfo">navigation info</param>
	/// <returns>S_OK if the method succeeds, otherwise an error code</returns>
	public int GetNavigationInfos(uint cElements, VSOBNAVIGATIONINFO3[] rgNavInfo)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Gets a navigation information (IvsNavInfo) object that can be270 used for creating dynamic object browser with the IVsNavInfo::
	/// EnumPresentationNodes method.</summary>
	/// <param name="index">Specifies the item to get the IvsNavInfo object for.</param>
	/// <param name="navInfo">The returned IvsNavInfo object.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetNavInfo(uint index, out IVsNavInfo navInfo)
	{
		navInfo = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="index">Element for the navigation information.</param>
	/// <param name="infoNode">Navigation information object.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetNavInfoNode(uint index, out IVsNavInfoNode infoNode)
	{
		infoNode = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method enables clients to retrieve property information about the object list.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="propId">Identifier of the property to retrieve. These identifiers are defined by the _VSOBJLISTELEMPROPID enumeration.</param>
	/// <param name="var">Variant of the property that corresponds to the specified property identifier.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetProperty(uint item, int propId, out object var)
	{
		var = null;
		switch ((_VSOBJLISTELEMPROPID)propId)
		{
			case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_FULLNAME:
				var = GetFullName((int)item);
				break;
			case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSFROM:
				var = false;
				break;
			case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSTO:
				var = false;

				break;
			case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_COMPONENTPATH:
				// The bounds are discarded; this property carries only the file name, which may be
				// null.
				int startIndex, endIndex;
				var = GetSourceLocation((int)item, out startIndex, out endIndex);
				break;
			default:
				return VSConstants.E_NOTIMPL;
		}

		return VSConstants.S_OK;
	}

	/// <summary>This method retrieves document, and line and column numbers for multiselect source items.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="filename">PWSTR buffer to hold source line document. If NULL, only <paramref name="position"/> is returned.</param>
	/// <param name="position">Document line and column information.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetSourceContextWithOwnership(uint item, out string filename, out uint position)
	{
		int startIndex, endIndex;
		filename = GetSourceLocation((int)item, out startIndex, out endIndex);
		// A negative start means no known position, and S_FALSE is returned with position 0; the
		// file name may still be set.
		if (startIndex >= 0)
		{
			position = (uint)startIndex;
			return VSConstants.S_OK;
		}
		else
		{
			position = 0;
			return VSConstants.S_FALSE;
		}
	}

	/// <summary>This method retrieves the user context for an element.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="ppunkUserCtx">The element's user context.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetUserContext(uint item, out object ppunkUserCtx)
	{
		ppunkUserCtx = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Gets source item.</summary>
	/// <param name="item">Source item id.</param>
	/// <param name="type">The go-to-source type.</param>
	/// <returns><see cref="VSConstants.S_OK"/> if method succeeds; <see cref="VSConstants.S_FALSE"/> if there is no source.</returns>
	public int GoToSource(uint item, VSOBJGOTOSRCTYPE type)
	{
		int startIndex, endIndex;
		string fileName = GetSourceLocation((int)item, out startIndex, out endIndex);

		// Only the file name decides whether to navigate, so a file with index -1 is still opened
		// and the -1 bounds are passed on.
		if (fileName == null) return VSConstants.S_FALSE;

		DocumentNavigator.OpenDocumentAtLine(this.Language.Site, fileName, startIndex, endIndex);
		return VSConstants.S_OK;
	}

	/// <summary>Locates the first item within the currently loaded portion of the list that matches the exact immediate given name.</summary>
	/// <param name="pTreeList">Tree list to look for in current list.</param>
	/// <param name="pIndex">Index of the matched item in the list.</param>
	/// <returns>S_OK if the method succeeds, otherwise an error code.</returns>
	public int LocateLiteTreeNode(IVsLiteTreeList pTreeList, [System.Runtime.InteropServices.ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")] out uint pIndex)
	{
		pIndex = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Gets an array of <see cref="VSOBNAVIGATIONINFO3"/> structures describing the path from the element's root to itself.</summary>
	/// <param name="rgPath">Array of path information.</param>
	/// <param name="rgNamesPath">Array of name information.</param>
	/// <param name="cElements">To number of elements contained in the arrays.</param>
	/// <param name="pcElementsReturned">The number of elements returned in the arrays.</param>
	/// <param name="pIndex">The index of the final element in the array; the name of the element</param>
	/// <returns>S_OK if the method succeeds, otherwise an error code.</returns>
	public int LocateNavInfoPath(VSOBNAVIGATIONINFO3[] rgPath, VSOBNAVNAMEINFONODE2[] rgNamesPath, int cElements, out int pcElementsReturned, out uint pIndex)
	{
		pcElementsReturned = 0;
		pIndex = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>Locates the specified <see cref="IVsNavInfoNode"/> in the list.</summary>
	/// <param name="infoNode">Navigation info node specifying the list element.</param>
	/// <param name="index">Index of the top-level item to load.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int LocateNavInfoNode(IVsNavInfoNode infoNode, out uint index)
	{
		index = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="closeActions">Not implemented.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int OnClose(VSTREECLOSEACTIONS[] closeActions)
	{
		// S_OK is returned so that closing the list does not report a failure.
		return VSConstants.S_OK;
	}

	/// <summary>Not implemented.</summary>
	/// <param name="item">Element for which properties are of interest (input).</param>
	/// <param name="pDataObject">Object that contains the items being dropped.</param>
	/// <param name="grfKeyState">Not implemented.</param>
	/// <param name="pdwEffect">Not implemented.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int QueryDragDrop(uint item, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="item">Set to 0xffffffff to retrieve the link.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int ShowHelp(uint item)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method is not implemented.</summary>
	/// <param name="item">Index of the element.</param>
	/// <param name="indicatorIds">Always <c>0</c>.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public int GetSelectionIndex(uint item, out uint indicatorIds)
	{
		indicatorIds = 0;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>This method retrieves the current list counter. The list counter value changes whenever changes are made to the object list.</summary>
	/// <param name="counter">Current list counter for the object.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code.</returns>
	public virtual int UpdateCounter(out uint counter)
	{
		// The object browser compares this value between calls, so subclasses must raise
		// CurrentCounter whenever the list content changes.
		counter = CurrentCounter;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Gets all defined methods and deinitions.
	/// </summary>
	/// <param name="classSymbol">Class symbol.</param>
	/// <returns>Methods.</returns>
	protected static BaseSymbol[] GetClassMembers(ClassSymbol classSymbol)
	{
		// A null class gives the shared empty array rather than null, so callers can enumerate it
		// without a check.
		if (classSymbol == null)
		{
			return BaseSymbol.EmptySymbols;
		}

		// Methods come before fields in the result. Only members that are defined and not virtual
		// are kept.
		return classSymbol.GetMethods()
			.Concat(classSymbol.GetFields())
			.Where(f => f.IsDefined() && !f.IsMetaSymbol())
			.ToArray();
	}

	#endregion
}
