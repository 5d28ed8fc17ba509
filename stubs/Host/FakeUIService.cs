/*
 * Fills only Styles, with the default control font as DialogFont; every other member throws
 * NotImplementedException.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Windows.Forms.Design;

/// IUIService, which an option page asks for the dialog font when Tools > Options shows it.
public class FakeUIService : IUIService
{
    public IDictionary Styles { get; } = new Hashtable { ["DialogFont"] = Control.DefaultFont };
    public bool CanShowComponentEditor(object component) => throw new NotImplementedException();
    public IWin32Window GetDialogOwnerWindow() => throw new NotImplementedException();
    public void SetUIDirty() => throw new NotImplementedException();
    public bool ShowComponentEditor(object component, IWin32Window parent) => throw new NotImplementedException();
    public DialogResult ShowDialog(Form form) => throw new NotImplementedException();
    public void ShowError(string message) => throw new NotImplementedException();
    public void ShowError(Exception ex) => throw new NotImplementedException();
    public void ShowError(Exception ex, string message) => throw new NotImplementedException();
    public void ShowMessage(string message) => throw new NotImplementedException();
    public void ShowMessage(string message, string caption) => throw new NotImplementedException();
    public DialogResult ShowMessage(string message, string caption, MessageBoxButtons buttons) => throw new NotImplementedException();
    public bool ShowToolWindow(Guid toolWindow) => throw new NotImplementedException();
}
