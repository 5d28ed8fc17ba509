using System;
using System.IO;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.PhalangerLanguageService;

static class Program
{
    static int Main(string[] args)
    {
        string path = args[0];
        MiniShell.Init();
        Ide.LoadPackage(new PhalangerPackage());
        var language = (PhpLanguage)Ide.GetService(typeof(PhpLanguage));
        using (var window = Ide.OpenDocument(typeof(PhpLanguage), path))
        {
            Console.WriteLine("parsed");
        }
        return 0;
    }
}
