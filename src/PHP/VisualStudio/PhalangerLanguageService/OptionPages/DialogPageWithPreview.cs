/*
 * Lists each public bool instance property of a DialogPage that carries exactly one DisplayName
 * attribute as a checkbox node, grouped under category nodes, and previews a resource text for the
 * selected option. The constructor builds the controls, fills the tree by reflection, and then
 * disables the tree when code formatting is not available. Checking or selecting a node runs
 * RefreshPreviewText, which writes the checked state back through the PropertyInfo kept in the
 * node's Tag. It then picks the preview string from the property's BrowsePropertyAttribute.
 * Category nodes lose their checkbox through a direct message to the native tree control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.PhalangerLanguageService.OptionPages
{
    /// <summary>
    /// Builds a checkbox tree from the public bool properties of a dialog page and previews a
    /// resource text for the selected option.
    /// </summary>
    public class DialogPageWithPreview : UserControl
    {
        /// <summary>
        /// Layout of the native tree item structure passed to TVM_SETITEM; the field order has to
        /// match the native definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Auto)]
        private struct NativeTreeItem
        {
            /// <summary>
            /// Mask tells the native control which fields of this structure to read; HideCheckBox
            /// sets only the state flag.
            /// </summary>
            public int Mask;
            public IntPtr ItemHandle;

            /// <summary>
            /// Only the bits set in StateMask are replaced by the matching bits of State.
            /// </summary>
            public int State;
            public int StateMask;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Text;

            public int ImageIndex;
            public int SelectedImageIndex;
            public int ChildCount;
            public int LParam;
            public IntPtr Integral;
        }

        /// <summary>
        /// The item structure goes by reference in lParam; HideCheckBox passes zero for wParam.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref NativeTreeItem lParam);

        #region Private Fields

        /// <summary>
        /// Option values are read from and written back to this page by reflection.
        /// </summary>
        private readonly DialogPage dialogPage;
        /// <summary>
        /// Preview strings are looked up here by the resource names that BrowsePropertyAttribute
        /// gives.
        /// </summary>
        private readonly ResourceManager resources;
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.SplitContainer splitContainer;
        private TreeViewNoDblClick treeView;
        private System.Windows.Forms.TextBox txtPreview;
        private System.Windows.Forms.LinkLabel noPreview;
        private System.Windows.Forms.Label noPreviewSorry;
        #endregion

        #region Public

        internal DialogPageWithPreview(DialogPage obj, ResourceManager resources)
        {
            // Both arguments are checked before anything else runs, so a null never reaches
            // FillTreeView or RefreshPreviewText.
            if (obj == null) throw new ArgumentNullException("obj");
            if (resources == null) throw new ArgumentNullException("resources");

            dialogPage = obj;
            this.resources = resources;

            // The controls must exist before the tree is filled, and the tree must be filled
            // before PepareControls can disable it.
            this.InitializeComponent();
            FillTreeView();
            PepareControls();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.treeView = new PHP.VisualStudio.PhalangerLanguageService.OptionPages.TreeViewNoDblClick();
            this.noPreview = new System.Windows.Forms.LinkLabel();
            this.noPreviewSorry = new System.Windows.Forms.Label();
            this.txtPreview = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.treeView);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.noPreview);
            this.splitContainer.Panel2.Controls.Add(this.noPreviewSorry);
            this.splitContainer.Panel2.Controls.Add(this.txtPreview);
            this.splitContainer.Size = new System.Drawing.Size(463, 339);
            this.splitContainer.SplitterDistance = 172;
            this.splitContainer.TabIndex = 2;
            // 
            // treeView
            // 
            this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.treeView.CausesValidation = false;
            this.treeView.CheckBoxes = true;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.ShowNodeToolTips = true;
            this.treeView.Size = new System.Drawing.Size(463, 172);
            this.treeView.TabIndex = 1;
            this.treeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterCheck);
            this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
            // 
            // noPreview
            // 
            this.noPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.noPreview.BackColor = System.Drawing.Color.LightYellow;
            this.noPreview.Location = new System.Drawing.Point(0, 97);
            this.noPreview.Name = "noPreview";
            this.noPreview.Size = new System.Drawing.Size(463, 76);
            this.noPreview.TabIndex = 2;
            this.noPreview.TabStop = true;
            this.noPreview.Text = "Tick Code Formatting and review the preview to see the different formattings.";
            this.noPreview.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.noPreview.Visible = false;
            this.noPreview.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.noPreview_LinkClicked);
            // 
            // noPreviewSorry
            // 
            this.noPreviewSorry.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.noPreviewSorry.BackColor = System.Drawing.Color.LightYellow;
            this.noPreviewSorry.Location = new System.Drawing.Point(-3, 0);
            this.noPreviewSorry.Name = "noPreviewSorry";
            this.noPreviewSorry.Size = new System.Drawing.Size(466, 97);
            this.noPreviewSorry.TabIndex = 1;
            this.noPreviewSorry.Text = "Option is not enabled, please enable Code Formatting and come back.";
            this.noPreviewSorry.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.noPreviewSorry.Visible = false;
            // 
            // txtPreview
            // 
            this.txtPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPreview.Location = new System.Drawing.Point(0, 0);
            this.txtPreview.Multiline = true;
            this.txtPreview.Name = "txtPreview";
            this.txtPreview.ReadOnly = true;
            this.txtPreview.Size = new System.Drawing.Size(463, 163);
            this.txtPreview.TabIndex = 0;
            this.txtPreview.WordWrap = false;
            // 
            // DialogPageWithPreview
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer);
            this.Name = "DialogPageWithPreview";
            this.Size = new System.Drawing.Size(463, 339);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void FillTreeView()
        {
            Type objType = dialogPage.GetType();
            PropertyInfo[] props = objType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo prop in props)
            {
                // With inherit set to false, only attributes declared on the property itself are
                // seen.
                object[] objs = prop.GetCustomAttributes(typeof(DisplayNameAttribute), false);
                // Only properties with exactly one DisplayName attribute are listed.
                if ((objs == null) || (objs.Length != 1)) continue;

                DisplayNameAttribute dispname = (DisplayNameAttribute)objs[0];

                objs = prop.GetCustomAttributes(typeof(CategoryAttribute), false);
                // A missing or repeated Category attribute yields null, which puts the option node
                // at the top level of the tree.
                CategoryAttribute category = (objs != null && objs.Length == 1) ? (CategoryAttribute)objs[0] : null;

                objs = prop.GetCustomAttributes(typeof(DescriptionAttribute), false);
                // Without exactly one Description attribute, the node gets no tooltip.
                DescriptionAttribute description = (objs != null && objs.Length == 1) ? (DescriptionAttribute)objs[0] : null;

                // Properties of any other type are skipped even when they have a DisplayName.
                if (prop.PropertyType == typeof(bool))
                {
                    TreeNodeCollection nodes = treeView.Nodes;

                    if (category != null)
                    {
                        // Category nodes are keyed by their name, so properties that share a
                        // category share one parent node.
                        if (nodes[category.Category] == null)
                        {
                            TreeNode cat = nodes.Add(category.Category, category.Category);
                            // Category nodes are group headers, so their checkbox is hidden.
                            HideCheckBox(cat);
                        }

                        // The keyed indexer returns the existing category node, or the one just
                        // added.
                        nodes = nodes[category.Category].Nodes;
                    }

                    // Option nodes are added without a key, so two options with the same display
                    // name both appear.
                    TreeNode node = nodes.Add(dispname.DisplayName);
                    node.Tag = prop;
                    // The property itself is stored in Tag; RefreshPreviewText writes the checked
                    // state back through it.
                    node.Checked = (bool)prop.GetValue(dialogPage, null);

                    if (description != null)
                        node.ToolTipText = description.Description;
                }
            }

            // Clearing the selection means no preview text is shown until the user selects a node.
            treeView.SelectedNode = null;
            treeView.ExpandAll();
        }

        private void PepareControls()
        {
            // When code formatting is enabled the controls stay as they are; otherwise the tree is
            // disabled and notices take the place of the preview.
            if (PhpLanguage.CheckFeature(Features.CodeFormatting, true)) return;

            // Disabling the tree keeps the options from being changed while the feature is off.
            treeView.Enabled = false;
            noPreview.Visible = noPreviewSorry.Visible = true;
            // The notices are shown in the preview panel in place of the text box.
            txtPreview.Visible = false;
        }

        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            RefreshPreviewText();
        }

        private void treeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Checking a node also selects it, so the preview always follows the node that was
            // last changed.
            if (treeView.SelectedNode != e.Node) treeView.SelectedNode = e.Node;
            RefreshPreviewText();
        }

        private void RefreshPreviewText()
        {
            TreeNode node = treeView.SelectedNode;
            // Category nodes carry no Tag, so selecting one falls through and clears the preview.
            if ((node != null) && (node.Tag is PropertyInfo))
            {
                PropertyInfo property = (PropertyInfo)node.Tag;
                // Refreshing the preview also stores the checkbox state into the dialog page.
                property.SetValue(dialogPage, node.Checked, null);

                object[] objs = property.GetCustomAttributes(typeof(BrowsePropertyAttribute), false);
                // A property with no BrowsePropertyAttribute, or with more than one, gets an empty
                // preview.
                if ((objs != null) && (objs.Length == 1))
                {
                    // This property has the attribute we are looking for...
                    BrowsePropertyAttribute prevAttr = (BrowsePropertyAttribute)objs[0];
                    // A checked node shows the KeyName resource and an unchecked one the AltName
                    // resource.
                    txtPreview.Text = resources.GetString(node.Checked ? prevAttr.KeyName : prevAttr.AltName);

                    return;
                }
            }

            // Reached when nothing is selected, when a category node is selected, or when the
            // property has no single preview attribute.
            txtPreview.Text = String.Empty;
        }

        private static void HideCheckBox(TreeNode node)
        {
            // The node must already belong to a tree, because its window handle receives the
            // message.
            TreeView treeView = node.TreeView;
            NativeTreeItem itemEx;

            itemEx = new NativeTreeItem();
            itemEx.ItemHandle = node.Handle;
            // Only the state fields are applied; the text and image fields of the structure are
            // ignored.
            itemEx.Mask = 0x08; // TVIF_STATE
            // A state image index of zero removes the checkbox from this single node.
            itemEx.StateMask = 0xF000; // TVIS_STATEIMAGEMASK 
            itemEx.State = 0;
            SendMessage(treeView.Handle, 0x113F, IntPtr.Zero, ref itemEx); // TVM_SETITEMW
        }

        /// <summary>
        /// Clicking the notice repeats the feature check, but the tree and preview are not
        /// re-enabled here.
        /// </summary>
        private void noPreview_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Passing false here, instead of true, is what separates this call from the check in
            // PepareControls.
            PhpLanguage.CheckFeature(Features.CodeFormatting, false);
        }
    }
}
