// The IDE's part for one PHP file, and no more: loads the package, opens the file, prints what the language service gives the editor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.PhalangerLanguageService;

static class Program
{
    // The package's worker threads never end (in the IDE the process exit ends them): so does this one.
    static void Main(string[] args) => Environment.Exit(Run(args));

    static int Run(string[] args)
    {
        int line = 0, column = 0;
        var at = args.Length == 2 ? args[1].Split(':') : new string[0];
        if (at.Length != 2 || !int.TryParse(at[0], out line) || !int.TryParse(at[1], out column) || line < 1 || column < 1)
            return Fail("usage: Example.exe file.php line:column (both from 1)");
        if (!File.Exists(args[0]))
            return Fail("no such file: " + args[0]);

        Ide.LoadPackage(new PhalangerPackage());
        using (var window = Ide.OpenDocument(typeof(PhpLanguage), args[0]))
        {
            var buffer = window.Buffer;
            if (line > buffer.LineCount || column > buffer.LineLength(line - 1) + 1)
                return Fail("no position " + args[1] + " in " + args[0]);

            // The editor paints each line with the colour items the colorizer gives its characters.
            Console.WriteLine("Coloured tokens (text[colour item]):");
            buffer.Colorizer.GetStartState(out int state);
            for (int i = 0; i < buffer.LineCount; i++)
            {
                string text = buffer.LineText(i);
                var colours = new uint[text.Length + 1];
                IntPtr p = Marshal.StringToHGlobalUni(text);
                try { state = buffer.Colorizer.ColorizeLine(i, text.Length, p, state, colours); } finally { Marshal.FreeHGlobal(p); }
                var tokens = new List<string>();
                for (int s = 0, e; s < text.Length; s = e)
                {
                    for (e = s + 1; e < text.Length && (colours[e] & 0xFF) == (colours[s] & 0xFF); e++) { }
                    string token = text.Substring(s, e - s).Trim();
                    if (token.Length > 0) tokens.Add(token + "[" + (colours[s] & 0xFF) + "]");
                }
                Console.WriteLine($"{i + 1,4}  {string.Join(" ", tokens)}");
            }

            // The error list shows the tasks of the task providers registered with it.
            Console.WriteLine("Parse errors:");
            foreach (var provider in MiniShell.TaskList.Providers.Values)
            {
                provider.EnumTaskItems(out IVsEnumTaskItems items);
                var item = new IVsTaskItem[1];
                while (items.Next(1, item, null) == 0)
                {
                    item[0].Line(out int l); item[0].Column(out int c); item[0].get_Text(out string message);
                    Console.WriteLine($"  line {l + 1}, column {c + 1}: {message}");
                }
            }

            // Outlining: the hidden regions the language service added to the buffer's session.
            Console.WriteLine("Outlining regions:");
            foreach (var region in window.Regions)
            {
                var span = region.tsHiddenText;
                Console.WriteLine($"  {span.iStartLine + 1}:{span.iStartIndex + 1} to {span.iEndLine + 1}:{span.iEndIndex + 1} {region.pszBanner}");
            }

            // The navigation bar follows the caret: its two combos list types and members, the current ones marked.
            Console.WriteLine($"Navigation bar at {line}:{column}:");
            window.MoveCaret(line - 1, column - 1, 1500);
            for (int combo = 0; window.CodeWindow.Bar != null && combo < 2; combo++)
                foreach (string entry in window.CodeWindow.Bar.Entries(combo))
                    Console.WriteLine($"  {(combo == 0 ? "type  " : "member")} {(entry.StartsWith("*") ? "* " + entry.Substring(1) : "  " + entry)}");
        }
        return 0;
    }

    static int Fail(string message) { Console.Error.WriteLine(message); return 1; }
}
