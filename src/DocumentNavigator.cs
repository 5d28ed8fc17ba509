/*
 * Static helpers that connect the extension to the Visual Studio shell. They convert between a
 * project hierarchy and its automation Project, open a file at a position, write to the Output
 * window, show message boxes, read registry values, find the hierarchy and item behind a text
 * view, and run delegates on the UI thread. Services are fetched from the global provider at each
 * call, and no state is kept between calls.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;

internal static class DocumentNavigator {
	public static Project GetProjectFromHierarchy(IVsHierarchy hierarchy) {
		object extObject;
		// The root item's ExtObject is the automation object. A failed HRESULT returns null, while
		// a successful fetch of a non-Project object makes the cast throw.
		if (ErrorHandler.Failed(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject))) {
			return null;
		}
		return (Project)extObject;
	}
	public static IVsHierarchy GetHierarchyForProject(IVsSolution solution, Project project) {
		IVsHierarchy hierarchy;
		// The HRESULT is not checked, so the caller receives whatever the out parameter holds.
		solution.GetProjectOfUniqueName(project.FullName, out hierarchy);
		return hierarchy;
	}
	internal static void OpenDocumentAtLine(IServiceProvider serviceProvider, string path, int line, int column) {
		Guid logicalView=Guid.Empty;
		IServiceProvider provider=serviceProvider;
		// A null provider falls back to the shell's global provider.
		if (serviceProvider==null) {
			provider=ServiceProvider.GlobalProvider;
		}
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame frame;
		IVsTextView view;
		VsShellUtilities.OpenDocument(provider, path, logicalView, out hierarchy, out itemId, out frame, out view);
		// Positioning happens only when a text view comes back from the open call.
		if (view!=null) {
			// Line and column pass straight to the view, which counts from zero.
			view.CenterLines(line, 1);
			view.SetCaretPos(line, column);
			// For temporary-file paths, the buffer is made read-only for both the file system and
			// the user, and the frame caption is replaced from the string table.
			if (EditorHelpers.IsTempFilePath(path)) {
				IVsTextLines lines;
				view.GetBuffer(out lines);
				if (lines!=null) {
					lines.SetStateFlags((uint)(BUFFERSTATEFLAGS.BSF_FILESYS_READONLY|BUFFERSTATEFLAGS.BSF_USER_READONLY));
				}
				frame.SetProperty((int)__VSFPROPID.VSFPROPID_EditorCaption, StringTable.GetString(1632545902));
			}
		}
	}
	public static void WriteToOutputWindow(string message) {
		// A null or empty message returns before any pane is created.
		if (string.IsNullOrEmpty(message)) {
			return;
		}
		Guid paneGuid=VSConstants.OutputWindowPaneGuid.GeneralPane_guid;
		IVsOutputWindowPane pane;
		IVsOutputWindow outputWindow=Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
		// CreatePane and GetPane take the GUID by ref, so each call gets its own copy and paneGuid
		// stays unchanged. The pane is created visible and is not cleared with the solution.
		Guid createGuid=paneGuid;
		outputWindow.CreatePane(ref createGuid, StringTable.GetString(1632545925), 1, 0);
		Guid getGuid=paneGuid;
		outputWindow.GetPane(ref getGuid, out pane);
		if (pane!=null) {
			pane.Activate();
			pane.OutputString(message+StringTable.GetString(1632539230));
			DTE dte=(DTE)Package.GetGlobalService(typeof(SDTE));
			// A window named by a string-table entry is looked up and made visible after writing.
			Window window=dte.Windows.Item(StringTable.GetString(1632545939));
			if (window!=null) {
				window.Visible=true;
			}
		}
	}
	public static DTE GetDte() {
		return (DTE)Package.GetGlobalService(typeof(DTE));
	}
	/// <summary>
	/// Falls back to the IDE's SDTE service when the DTE is not offered under its own type.
	/// </summary>
	public static DTE ForceGetDTE() {
		return GetDte()??Package.GetGlobalService(typeof(SDTE)) as DTE;
	}
	/// <summary>
	/// Shows an information box through the IDE's shell; without a shell nothing is shown.
	/// </summary>
	public static void ShowMessage(string message) {
		IVsUIShell shell=Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
		if (shell!=null) {
			Guid clsid=Guid.Empty;
			int result;
			shell.ShowMessageBox(0, ref clsid, null, message, null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 0, out result);
		}
	}
	/// <summary>
	/// Reads a machine-wide value (HKEY_LOCAL_MACHINE); a missing key or value, or any failure,
	/// gives null.
	/// </summary>
	public static object GetGlobalProperty(string subKey, string name) {
		try {
			using (RegistryKey key=Registry.LocalMachine.OpenSubKey(subKey)) {
				return key!=null ? key.GetValue(name) : null;
			}
		} catch {
			return null;
		}
	}
	public static object ReadRegistryValue(string subKey, string name) {
		try {
			// The path is the DTE RegistryRoot joined directly to subKey under HKEY_CURRENT_USER,
			// so subKey must begin with its own separator. Any exception, including a missing DTE,
			// yields null.
			RegistryKey key=Registry.CurrentUser.OpenSubKey(GetDte().RegistryRoot+subKey);
			if (key!=null) {
				using (key) {
					return key.GetValue(name);
				}
			}
		} catch {
		}
		return null;
	}
	public static bool TryGetFrameInfo(IVsTextView view, out IVsHierarchy hierarchy, out uint itemId) {
		hierarchy=null;
		// The defaults are null and uint.MaxValue, the shell's nil item id. These are what a
		// caller sees on failure, unless a step already assigned them.
		itemId=uint.MaxValue;
		try {
			if (view is TextViewFilter) return ((TextViewFilter)view).GetFrameInfo(out hierarchy, out itemId);
			IVsWindowFrame frame=EditorHelpers.GetWindowFrame(view);
			object value;
			frame.GetProperty((int)__VSFPROPID.VSFPROPID_Hierarchy, out value);
			hierarchy=(IVsHierarchy)value;
			frame.GetProperty((int)__VSFPROPID.VSFPROPID_ItemID, out value);
			// The property comes boxed as int, so it is unboxed to int first, because a direct
			// unbox to uint would throw.
			itemId=(uint)(int)value;
			return true;
		} catch {
			return false;
		}
	}
	internal static T InvokeOnUIThread<T>(Func<T> function) {
		// The delegate runs on the UI thread, and this call waits for its result.
		return ThreadHelper.Generic.Invoke<T>(function);
	}
	internal static void InvokeOnUIThread(Action action) {
		ThreadHelper.Generic.Invoke(action);
	}
}
