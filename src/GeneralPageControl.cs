/*
 * A settings page that edits an IntelliSense general-options object. Page_Load copies the stored
 * commit characters and the two flags into the controls. Each change handler then writes its
 * control's value straight back to that object, with no separate apply step here. Commit
 * characters are stored with repeated characters removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;

using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core;
using PHP.VisualStudio.SmartView;
using PHP.VisualStudio.PhalangerLanguageService;

internal sealed class GeneralPageControl : UserControl
{
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// The object being edited. The constructor rejects null, so it is always set, and every
    /// handler writes to it.
    /// </summary>
    private readonly PHP.VisualStudio.PhalangerLanguageService.IntelliSenseOptions.GeneralPage Options;

    #region Form Designer

    public GeneralPageControl(PHP.VisualStudio.PhalangerLanguageService.IntelliSenseOptions.GeneralPage options)
        : base()
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        Options = options;
        InitializeComponent();
    }

    /// <summary>
    /// The components container owns the tooltip. It is released only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #endregion

    #region Component Designer

    /// <summary>
    /// The commit-characters box accepts at most 128 characters. The spacebar box starts checked
    /// here, but Page_Load replaces that value with the stored one.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.pageTopSeperator = new System.Windows.Forms.Panel();
        this.libraryDatabaseCaptionLabel = new System.Windows.Forms.Label();
        this.changesExplicitLabel = new System.Windows.Forms.Label();
        this.commitCharactersTextBox = new System.Windows.Forms.TextBox();
        this.spacebarCommitsCheckBox = new System.Windows.Forms.CheckBox();
        this.tooltip = new System.Windows.Forms.ToolTip(this.components);
        this.preselectVariablesCheckBox = new System.Windows.Forms.CheckBox();
        this.versionSourcesSeperatorPanel = new System.Windows.Forms.Panel();
        this.versionSourcesCaptionLabel = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // pageTopSeperator
        // 
        this.pageTopSeperator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.pageTopSeperator.BackColor = System.Drawing.Color.Silver;
        this.pageTopSeperator.Location = new System.Drawing.Point(14, 14);
        this.pageTopSeperator.Margin = new System.Windows.Forms.Padding(0);
        this.pageTopSeperator.Name = "topCenterSeperatorPanel";
        this.pageTopSeperator.Size = new System.Drawing.Size(444, 1);
        this.pageTopSeperator.TabIndex = 0;
        // 
        // libraryDatabaseCaptionLabel
        // 
        this.libraryDatabaseCaptionLabel.AutoSize = true;
        this.libraryDatabaseCaptionLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        this.libraryDatabaseCaptionLabel.Location = new System.Drawing.Point(6, 6);
        this.libraryDatabaseCaptionLabel.Margin = new System.Windows.Forms.Padding(6);
        this.libraryDatabaseCaptionLabel.Name = "versionSourcesCaptionLabel";
        this.libraryDatabaseCaptionLabel.Size = new System.Drawing.Size(155, 15);
        this.libraryDatabaseCaptionLabel.TabIndex = 1;
        this.libraryDatabaseCaptionLabel.Text = Resources.IntelliSenseCaption;
        // 
        // changesExplicitLabel
        // 
        this.changesExplicitLabel.AutoSize = true;
        this.changesExplicitLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        this.changesExplicitLabel.Location = new System.Drawing.Point(29, 32);
        this.changesExplicitLabel.Name = "changesExplicitLabel";
        this.changesExplicitLabel.Size = new System.Drawing.Size(250, 15);
        this.changesExplicitLabel.TabIndex = 2;
        this.changesExplicitLabel.Text = Resources.Page_Options_CommitCharactersLabel_Text;
        // 
        // commitCharactersTextBox
        // 
        this.commitCharactersTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.commitCharactersTextBox.Location = new System.Drawing.Point(32, 50);
        this.commitCharactersTextBox.MaxLength = 128;
        this.commitCharactersTextBox.Name = "commitCharactersTextBox";
        this.commitCharactersTextBox.Size = new System.Drawing.Size(428, 20);
        this.commitCharactersTextBox.TabIndex = 3;
        this.tooltip.SetToolTip(this.commitCharactersTextBox, Resources.Page_Options_CommitCharactersTextBox_Tooltip);
        this.commitCharactersTextBox.TextChanged += new System.EventHandler(this.CommitCharactersTextBox_TextChanged);
        // 
        // spacebarCommitsCheckBox
        // 
        this.spacebarCommitsCheckBox.AutoSize = true;
        this.spacebarCommitsCheckBox.Checked = true;
        this.spacebarCommitsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
        this.spacebarCommitsCheckBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        this.spacebarCommitsCheckBox.Location = new System.Drawing.Point(32, 76);
        this.spacebarCommitsCheckBox.Name = "spacebarCommitsCheckBox";
        this.spacebarCommitsCheckBox.Size = new System.Drawing.Size(219, 19);
        this.spacebarCommitsCheckBox.TabIndex = 4;
        this.spacebarCommitsCheckBox.Text = Resources.Page_Options_SpacebarCommitsCheckBox_Text;
        this.tooltip.SetToolTip(this.spacebarCommitsCheckBox, Resources.Page_Options_SpacebarCommitsCheckBox_Tooltip);
        this.spacebarCommitsCheckBox.UseVisualStyleBackColor = true;
        this.spacebarCommitsCheckBox.CheckedChanged += new System.EventHandler(this.SpacebarCommitsCheckbox_CheckedChanged);
        // 
        // preselectVariablesCheckBox
        // 
        this.preselectVariablesCheckBox.AutoSize = true;
        this.preselectVariablesCheckBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        this.preselectVariablesCheckBox.Location = new System.Drawing.Point(32, 143);
        this.preselectVariablesCheckBox.Name = "preselectVariablesCheckBox";
        this.preselectVariablesCheckBox.Size = new System.Drawing.Size(190, 19);
        this.preselectVariablesCheckBox.TabIndex = 5;
        this.preselectVariablesCheckBox.Text = Resources.Page_Options_PreselectVariablesCheckBox_Text;
        this.tooltip.SetToolTip(this.preselectVariablesCheckBox, Resources.Page_Options_PreselectVariablesCheckBox_Tooltip);
        this.preselectVariablesCheckBox.UseVisualStyleBackColor = true;
        this.preselectVariablesCheckBox.CheckedChanged += new System.EventHandler(this.preselectVariablesCheckBox_CheckedChanged);
        // 
        // versionSourcesSeperatorPanel
        // 
        this.versionSourcesSeperatorPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.versionSourcesSeperatorPanel.BackColor = System.Drawing.Color.Silver;
        this.versionSourcesSeperatorPanel.Location = new System.Drawing.Point(14, 127);
        this.versionSourcesSeperatorPanel.Margin = new System.Windows.Forms.Padding(0);
        this.versionSourcesSeperatorPanel.Name = "versionSourcesSeperatorPanel";
        this.versionSourcesSeperatorPanel.Size = new System.Drawing.Size(444, 1);
        this.versionSourcesSeperatorPanel.TabIndex = 0;
        // 
        // versionSourcesCaptionLabel
        // 
        this.versionSourcesCaptionLabel.AutoSize = true;
        this.versionSourcesCaptionLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
        this.versionSourcesCaptionLabel.Location = new System.Drawing.Point(6, 119);
        this.versionSourcesCaptionLabel.Margin = new System.Windows.Forms.Padding(6);
        this.versionSourcesCaptionLabel.Name = "versionSources";
        this.versionSourcesCaptionLabel.Size = new System.Drawing.Size(165, 15);
        this.versionSourcesCaptionLabel.TabIndex = 1;
        this.versionSourcesCaptionLabel.Text = Resources.AutocompleteCaption;
        // 
        // GeneralPageControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.preselectVariablesCheckBox);
        this.Controls.Add(this.spacebarCommitsCheckBox);
        this.Controls.Add(this.commitCharactersTextBox);
        this.Controls.Add(this.changesExplicitLabel);
        this.Controls.Add(this.versionSourcesCaptionLabel);
        this.Controls.Add(this.versionSourcesSeperatorPanel);
        this.Controls.Add(this.libraryDatabaseCaptionLabel);
        this.Controls.Add(this.pageTopSeperator);
        this.Margin = new System.Windows.Forms.Padding(0);
        this.Name = "Page";
        this.Size = new System.Drawing.Size(463, 339);
        this.Load += new System.EventHandler(this.Page_Load);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Panel pageTopSeperator;
    private System.Windows.Forms.Label libraryDatabaseCaptionLabel;
    private System.Windows.Forms.Label changesExplicitLabel;
    private System.Windows.Forms.TextBox commitCharactersTextBox;
    private System.Windows.Forms.CheckBox spacebarCommitsCheckBox;
    private System.Windows.Forms.ToolTip tooltip;
    private System.Windows.Forms.CheckBox preselectVariablesCheckBox;
    private System.Windows.Forms.Panel versionSourcesSeperatorPanel;
    private System.Windows.Forms.Label versionSourcesCaptionLabel;


    /// <summary>
    /// Setting Text raises TextChanged, so the loaded commit characters are written back with
    /// duplicates removed.
    /// </summary>
    private void Page_Load(object sender, EventArgs e)
    {
        commitCharactersTextBox.Text = Options.CommitCharacters;
        spacebarCommitsCheckBox.Checked = Options.SpacebarCommits;
        preselectVariablesCheckBox.Checked = Options.PreselectVariables;
    }

    /// <summary>
    /// Keeps the first occurrence of each character, in order. For example, "(.(;" gives '(' at 0
    /// and '.' at 1, skips the '(' at 2 because it already appears at 0, and adds ';' at 3, giving
    /// "(.;". Empty text stores an empty string.
    /// </summary>
    private void CommitCharactersTextBox_TextChanged(object sender, EventArgs e)
    {
        string text = commitCharactersTextBox.Text;
        List<char> characters = new List<char>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // Duplicities are removed
            if (text.IndexOf(text[i], 0, i) == -1)
            {
                characters.Add(text[i]);
            }
        }

        Options.CommitCharacters = new string(characters.ToArray());
    }

    private void SpacebarCommitsCheckbox_CheckedChanged(object sender, EventArgs e)
    {
        Options.SpacebarCommits = spacebarCommitsCheckBox.Checked;
    }

    private void preselectVariablesCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        Options.PreselectVariables = preselectVariablesCheckBox.Checked;
    }
}
