/*
 * Tree view that paints double-buffered and swallows left-button double-click messages, so the
 * base tree view never sees them.
 */
using System;
using System.Windows.Forms;

namespace PHP.VisualStudio.PhalangerLanguageService.OptionPages
{
    public class TreeViewNoDblClick : TreeView
    {
        public TreeViewNoDblClick()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0203 /*WM_LBUTTONDBLCLK*/) m.Result = IntPtr.Zero;
            else base.WndProc(ref m);
        }
    }
}
