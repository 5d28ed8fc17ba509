/*
 * Tool-window form that shows language service debug text in a single read-only, multiline text
 * box that fills the window. The constructor builds the controls first and then fills the box with
 * GetLanguageInfo's result. If that call throws, the box shows the exception's message and stack
 * trace instead.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace PHP.VisualStudio.PhalangerLanguageService.Orcas_lists
{
    /// <summary>
    /// Summary description for DebugInfoDialog.
    /// </summary>
    public class DebugInfoDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created in InitializeComponent, so it can only be used after that call.
        /// </summary>
        private System.Windows.Forms.TextBox infoArea;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public DebugInfoDialog(PhpLanguage/*!*/language)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // A failure is shown in the dialog instead of escaping the constructor.
            try
            {
                infoArea.Text = GetLanguageInfo(language);
            }
            catch (Exception ex)
            {
                infoArea.Text = ex.Message + Environment.NewLine + ex.StackTrace;
            }
        }

        static string GetLanguageInfo(PhpLanguage language)
        {
            StringBuilder retval = new StringBuilder();
            return retval.ToString();
        }

        static string getName(PhpLanguage.ProjectWatcher/*!*/ watcher)
        {
            // Returns the placeholder "!null!" when the watcher has no project name.
            return watcher.GetProjectName() ?? "!null!";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // The components container is released only on explicit disposal; both paths end in
            // the base Dispose.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.infoArea = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // infoArea
            // 
            this.infoArea.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoArea.Location = new System.Drawing.Point(0, 0);
            this.infoArea.Multiline = true;
            this.infoArea.Name = "infoArea";
            this.infoArea.ReadOnly = true;
            this.infoArea.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.infoArea.Size = new System.Drawing.Size(961, 518);
            this.infoArea.TabIndex = 0;
            // 
            // DebugInfoDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(961, 518);
            this.Controls.Add(this.infoArea);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "DebugInfoDialog";
            this.Text = "Phalanger Language Service Debug Information";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
