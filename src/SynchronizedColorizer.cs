/*
 * A colorizer that lets only one thread at a time use the scanner, by locking on the Scanner
 * object around line tokenizing and colorizing.
 */
using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

sealed class SynchronizedColorizer : Colorizer
{
    public SynchronizedColorizer(LanguageService service, IVsTextLines buffer, IScanner scanner)
        : base(service, buffer, scanner)
    {
        // This check runs only after the base constructor has already received the scanner.
        if (scanner == null) throw new ArgumentNullException("scanner");
    }

    /// <summary>
    /// Overridden to be single threaded.
    /// </summary>
    public override TokenInfo[] GetLineInfo(IVsTextLines buffer, int line, IVsTextColorState colorState)
    {
        // A line outside 0 to line count minus one gets an empty token array without taking the
        // lock.
        if (line < 0 || line >= EditorHelpers.GetLineCount(buffer))
            return new TokenInfo[0];

        lock (Scanner)
            return base.GetLineInfo(buffer, line, colorState);
    }

    public override int ColorizeLine(int line, int length, IntPtr ptr, int state, uint[] attrs)
    {
        lock (Scanner)
            return base.ColorizeLine(line, length, ptr, state, attrs);
    }
}
