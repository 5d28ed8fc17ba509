using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Package;
using Microsoft.Win32;
using PHP.VisualStudio.PhalangerLanguageService;

// The IDE with the package loaded (once, as the IDE loads a package); test bodies run on its UI thread.
static class TestIde
{
    static PhalangerPackage package;

    public static void Run(Action<PhalangerPackage> body) =>
        UiThread.Instance.Invoke(() => body(package ?? (package = Ide.LoadPackage(Install()))));

    /// The package as its installer leaves it: its folder recorded in the machine registry (where it finds its
    /// HTML schema). Mono keeps that registry in the folder MONO_REGISTRY_PATH names: here, the package's own.
    static PhalangerPackage Install()
    {
        string folder = Path.GetDirectoryName(typeof(PhalangerPackage).Assembly.Location);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
        using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node\Devsense\Phalanger"))
            key.SetValue("InstallDir", folder);
        return new PhalangerPackage();
    }

    /// Opens the text as a PHP file and returns the errors its first parse reported (the document's error tasks).
    public static List<DocumentTask> ParseErrors(string name, string text)
    {
        using (var window = EditorTests.Open(name, text))
            return window.Source.GetTaskProvider().Tasks.Cast<DocumentTask>().ToList();
    }
}
