// Stands in for what the IDE does when the user starts it with a package, opens a folder's solution or opens a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

public static class Ide
{
    /// Sites the package with the IDE's services, as the IDE loads a package; its promoted services become global.
    public static T LoadPackage<T>(T package) where T : IVsPackage
    {
        MiniShell.Init();
        foreach (ProvideLanguageExtensionAttribute a in package.GetType().GetCustomAttributes(typeof(ProvideLanguageExtensionAttribute), true))
            Languages[a.Extension.ToLowerInvariant()] = a.LanguageService;
        ErrorHandler.ThrowOnFailure(package.SetSite(MiniShell.Services));
        return package;
    }

    /// The language service of each file extension, as the loaded packages registered them.
    public static readonly Dictionary<string, Guid> Languages = new Dictionary<string, Guid>();

    /// The open document windows, the last activated last.
    public static readonly List<DocumentWindow> Windows = new List<DocumentWindow>();

    /// A global service, as any package gets it.
    public static object GetService(Type serviceType) => MiniShell.Services.GetService(serviceType);

    /// Opens a solution with one project holding the files of the folder.
    public static FakeHierarchy OpenSolution(string folder) => MiniShell.Solution.Open(FakeHierarchy.FromFolder(folder));

    /// Opens the file (its text given, or read from disk) in a code window of the language service,
    /// and runs the message loop until the language service has parsed it once.
    public static DocumentWindow OpenDocument(Type languageService, string path, string text = null, int timeoutMs = 20000)
    {
        var window = new DocumentWindow(languageService.GUID, path, text);
        if (!window.WaitForParse(timeoutMs)) throw new TimeoutException("no parse of " + window.Path);
        return window;
    }

    public static bool RunUntil(Func<bool> done, int timeoutMs = 10000) => MiniShell.RunUntil(done, timeoutMs);
}

/// A document window as the IDE makes it for a file: buffer with its moniker, registered in the running
/// document table, a code window with its view in a window frame that knows the document's project item,
/// the language service's colorizer and code window manager, and the focus.
public class DocumentWindow : IDisposable
{
    public readonly string Path;
    public readonly StringTextLines Buffer;
    public readonly FakeTextView View;
    public readonly FakeCodeWindow CodeWindow;
    public readonly FakeWindowFrame Frame;
    public readonly IVsLanguageInfo Language;
    public readonly IVsCodeWindowManager Manager;
    readonly FakeHierarchy.Item item;

    public DocumentWindow(Guid languageService, string path, string text = null)
    {
        Path = System.IO.Path.GetFullPath(path);
        Language = MiniShell.Services.GetService(languageService) as IVsLanguageInfo ?? throw new InvalidOperationException("no language service " + languageService);
        Buffer = new StringTextLines(text ?? File.ReadAllText(Path)) { FilePath = Path };
        IVsHierarchy hierarchy = MiniShell.MiscFiles;
        foreach (var project in MiniShell.Solution.Projects)
            if ((item = project.Find(Path)) != null) { hierarchy = project; break; }
        item = item ?? MiniShell.MiscFiles.Find(Path) ?? MiniShell.MiscFiles.AddFile(Path);
        View = new FakeTextView(Buffer);
        CodeWindow = new FakeCodeWindow { Buffer = Buffer, Primary = View };
        Frame = View.Frame = new FakeWindowFrame { Hierarchy = hierarchy, ItemId = item.Id, Moniker = Path, DocData = Buffer, DocView = CodeWindow, Shown = Activate };
        MiniShell.RunningDocumentTable.Register(Path, Buffer, hierarchy, item.Id);
        ErrorHandler.ThrowOnFailure(Language.GetColorizer(Buffer, out Buffer.Colorizer));
        ErrorHandler.ThrowOnFailure(Language.GetCodeWindowManager(CodeWindow, out Manager));
        ErrorHandler.ThrowOnFailure(Manager.AddAdornments());
        Activate();
    }

    /// The language service's document (MPF's Source) behind the code window manager.
    public Source Source => ((CodeWindowManager)Manager).Source;

    /// Moves the caret as the user does and runs the message loop until the navigation bar has followed it.
    public bool MoveCaret(int line, int column, int timeoutMs = 10000)
    {
        var bar = CodeWindow.Bar;
        int refreshes = bar?.Refreshes ?? 0;
        View.SetCaretPos(line, column);
        return Ide.RunUntil(() => bar == null || bar.Refreshes > refreshes, timeoutMs);
    }

    /// The outlining regions the language service put in the buffer's hidden text session, in text order.
    public List<NewHiddenRegion> Regions => MiniShell.TextManager.Sessions.TryGetValue(Buffer, out var session)
        ? session.Regions.Select(r => r.Region).ToList() : new List<NewHiddenRegion>();

    /// Runs the message loop until a parse of the document has been asked for and its result has
    /// come back to the UI thread (the language service parses on its own thread, the result returns
    /// as a task of the IDE's task scheduler).
    public bool WaitForParse(int timeoutMs = 20000)
    {
        var scheduler = MiniShell.TaskScheduler;
        int before = scheduler.Completed;
        return Ide.RunUntil(() => !Source.IsDirty && scheduler.Completed > before && scheduler.Completed == scheduler.Created, timeoutMs);
    }

    /// The window gets the focus (it becomes the last activated of the open windows): its view tells the listeners that the code window manager advised.
    public void Activate()
    {
        Ide.Windows.Remove(this); Ide.Windows.Add(this);
        foreach (var sink in View.ViewEvents.Sinks) sink.OnSetFocus(View);
    }

    public void Dispose()
    {
        foreach (var sink in View.ViewEvents.Sinks) sink.OnKillFocus(View);
        Ide.Windows.Remove(this);
        Manager.RemoveAdornments();
        MiniShell.RunningDocumentTable.Docs.Remove(Path);
        if (Frame.Hierarchy == MiniShell.MiscFiles) MiniShell.MiscFiles.RemoveItem(item);
    }
}
