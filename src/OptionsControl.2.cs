using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using EnvDTE;
using XmlConfigurator;

namespace ArxAddInWiz
{
   /// <summary>
   /// Inline editor. It commits its text when focus leaves, unless Escape cancelled. Gaining focus
   /// re-arms the commit for each new edit. Its Parent must be an OptionsControlTreeView.
   /// </summary>
   public class OptionsControlTextBoxCtrl : System.Windows.Forms.TextBox
   {
      bool validEntry = false;

      public OptionsControlTextBoxCtrl()
      {
      }

      protected override void OnGotFocus(System.EventArgs e)
      {
         base.OnGotFocus(e);
         validEntry = true;
      }

      protected override void OnLostFocus(System.EventArgs e)
      {
         base.OnLostFocus(e);
         this.Hide();

         if (validEntry)
         {
            ((OptionsControlTreeView)this.Parent).SaveText(this.Text);
         }
      }

      /// <summary>
      /// 0x100 is WM_KEYDOWN. Enter (13) and Escape (27) both return focus to the tree, which
      /// raises OnLostFocus. Escape first clears validEntry, so its text is discarded. Returning
      /// true keeps the key from reaching the box.
      /// </summary>
      public override bool PreProcessMessage(ref Message msg)
      {
         if (msg.Msg == 0x100)
         {
            if ((int)msg.WParam == 13 || (int)msg.WParam == 27)
            {
               if ((int)msg.WParam == 27)
               {
                  validEntry = false;
               }
               this.Parent.Focus();
               return true;
            }
         }

         return base.PreProcessMessage (ref msg);
      }
   }

   public class OptionsControlTreeView : System.Windows.Forms.TreeView 
   {
      OptionsControlTextBoxCtrl    edit;
      TreeNode itemIndex;
      string valueName;
      bool goEdit;
      XmlConfig mConfig;

      public OptionsControlTreeView () : base()
      {
         mConfig = new XmlConfig("Autodesk", Connect.AddInProductName, "Settings");
         goEdit = false;

         itemIndex = null;
         edit = new OptionsControlTextBoxCtrl();
         SuspendLayout();

         edit.Name = "edit";
         edit.Parent = this;
         edit.Location = new System.Drawing.Point(376, 0);
         edit.AutoSize = false;
         edit.Size = new System.Drawing.Size(100, 20);
         edit.TabIndex = 1;
         edit.Visible = false;
         edit.BorderStyle = System.Windows.Forms.BorderStyle.None;
         edit.HideSelection = true;
         edit.Text = "";
         edit.AcceptsReturn = true;
         edit.AcceptsTab = true;

         this.Controls.Add(edit);
         this.ResumeLayout(false);
      }

      /// <summary>
      /// The selection is checked before base.OnMouseDown can change it. Editing then starts only
      /// when the left-clicked node was already selected, so the first click selects and the second
      /// edits.
      /// </summary>
      protected override void OnMouseDown(MouseEventArgs e) 
      {
         TreeNode editItem = this.GetNodeAt(e.X, e.Y);
         if (e.Button == MouseButtons.Left)
         {
            goEdit = false;
            if (editItem != null && this.SelectedNode != null && this.SelectedNode == editItem)
            {
               goEdit = true;
            }
         }
         base.OnMouseDown(e);
      }

      protected override void OnMouseUp(MouseEventArgs e) 
      {
         base.OnMouseUp(e);

         TreeNode editItem = this.GetNodeAt(e.X, e.Y);
         if (goEdit && editItem != null && this.SelectedNode != null && this.SelectedNode == editItem)
         {
            /// Don't edit locked items.
            if (editItem.BackColor != Color.FromArgb(224, 224, 224))
            {
               EditValue(editItem);
            }
            goEdit = false;
         }

      }

      /// <summary>
      /// Only "name = value" nodes are editable. The split is at the first '=', so a value may
      /// itself contain '='. "FirstTime = False" gives name "FirstTime" and value "False".
      /// </summary>
      public void EditValue(TreeNode item)
      {
         // Don't edit headings.
         if (item.Text.IndexOf('=') == -1)
            return;

         itemIndex = item;
         item.EnsureVisible();

         valueName = item.Text.Substring(0, item.Text.IndexOf('='));
         valueName = valueName.Trim();

         edit.Text = item.Text.Substring(item.Text.IndexOf('=') + 1).Trim();

         Rectangle rec = item.Bounds;
         // The editor covers the node's row from its left edge to the right edge of the tree.
         edit.SetBounds(rec.X, rec.Y, this.Bounds.Width - rec.X, rec.Height);

         edit.MaxLength = 32767;
         edit.CharacterCasing = CharacterCasing.Normal;
         edit.Show();
         edit.SelectAll();
         edit.Focus();
      }

      /// <summary>
      /// Writes the edit both to the node text and to the settings file. TreeView joins FullPath
      /// with backslashes by default, so they are turned into slashes. Parent path "Root\Wizards"
      /// with value FirstTime gives ".//Root/Wizards/FirstTime". itemIndex must have been set by
      /// EditValue.
      /// </summary>
      public void SaveText(string text)
      {
         itemIndex.Text = valueName + " = " + text;
         string path = ".//" + itemIndex.Parent.FullPath + "/" + valueName;
         path = path.Replace('\\', '/');
         mConfig.SetValueAt(path, text);
      }
   }

   public class OptionsControl : System.Windows.Forms.UserControl, EnvDTE.IDTToolsOptionsPage
   {
      private OptionsControlTreeView    configItemsTree;
      private System.ComponentModel.Container  components;
      XmlConfig mConfig;

      public OptionsControl()
      {
         mConfig = new XmlConfig("Autodesk", Connect.AddInProductName, "Settings");
         InitializeComponent();
      }

      protected override void Dispose( bool disposing )
      {
         if( disposing )
         {
            if (components != null) 
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }

      private void InitializeComponent()
      {
         this.configItemsTree = new OptionsControlTreeView();
         this.SuspendLayout();

         // configItemsTree
         this.configItemsTree.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
         this.configItemsTree.ImageIndex = -1;
         this.configItemsTree.Location = new System.Drawing.Point(8, 8);
         this.configItemsTree.Name = "configItemsTree";
         this.configItemsTree.SelectedImageIndex = -1;
         this.configItemsTree.Size = new System.Drawing.Size(368, 280);
         this.configItemsTree.TabIndex = 0;
         this.configItemsTree.FullRowSelect = true;
         this.configItemsTree.DoubleClick += new System.EventHandler(this.configItemsTree_DoubleClick);

         // OptionsControl
         this.AutoScroll = true;
         this.Controls.AddRange(new System.Windows.Forms.Control[] {this.configItemsTree});
         this.Name = "OptionsControl";
         this.Size = new System.Drawing.Size(384, 296);
         this.Load += new System.EventHandler(this.OptionsControl_Load);
         this.ResumeLayout(false);

      }

      private void OptionsControl_Load(object sender, System.EventArgs e)
      {
      }

      // IDTToolsOptionsPage implementation
      public void OnAfterCreated(DTE DTEObject)
      {
         // Defaults are written before the tree is built, so they appear in it.
         VerifyEntries();
         LoadXMLTree();
      }
                
      public void GetProperties(ref object PropertiesObject)
      {
         PropertiesObject = null;
      }

      /// <summary>
      /// Values are written as each edit is committed in the tree, not here.
      /// </summary>
      public void OnOK()
      {
      }

      public void OnCancel()
      {
      }

      public void OnHelp()
      {
      }

      private void configItemsTree_DoubleClick(object sender, System.EventArgs e)
      {
      }

      private void LoadXMLTree()
      {
         configItemsTree.BeginUpdate();

         // Blow out everything
         configItemsTree.Nodes.Clear();

         /////////////////////////////////////////////////////////////////////
         /// Use document element name as root node
         XmlDocument doc = mConfig.XmlDoc;
         XmlNode startingNode = doc.DocumentElement;
         XmlNode currentNode = startingNode;

         TreeNodeCollection currentTreeNode = configItemsTree.Nodes;
         currentTreeNode.Add(new TreeNode(startingNode.Name));

         CreateXMLTree(currentNode, currentTreeNode[0].Nodes);

         configItemsTree.EndUpdate();
         configItemsTree.ExpandAll();
      }

      private void CreateXMLTree(XmlNode currentNode, TreeNodeCollection currentTreeNode)
      {
         int index = 0;

         XmlNodeList nodeList = currentNode.ChildNodes;
         IEnumerator ienum = nodeList.GetEnumerator();

         if (nodeList.Count > 0)
         {
            int i = 0;
            while (ienum.MoveNext())
            {
               XmlNode xNode = (XmlNode)ienum.Current;
               // Text nodes are already shown as their element's value.
               if (xNode.Name != "#text")
               {

                  // Elements whose content starts with a child element are headings. Others,
                  // including empty ones, show as editable "name = value" pairs.
                  if (xNode.InnerXml == null || xNode.InnerXml.Length == 0 || xNode.InnerXml[0] != '<')
                  {
                     currentTreeNode.Add(new TreeNode(xNode.Name + " = " + xNode.InnerXml));
                  }
                  else
                  {
                     currentTreeNode.Add(new TreeNode(xNode.Name));
                  }

                  // if no children we cool
                  if(xNode.HasChildNodes)
                  {
                     CreateXMLTree(xNode, currentTreeNode[index].Nodes);
                  }
                  // Counts only added nodes, so index always points at the node just added.
                  index++;
               }
               i++;
            }
         }
      }

      /// <summary>
      /// Adds any missing default entries. Existing values are never overwritten.
      /// </summary>
      private void VerifyEntries()
      {
         if (!mConfig.Exists(".//Autodesk/Wizards/RDS"))
         {
            mConfig.SetValueAt(".//Autodesk/Wizards/RDS", "");
         }

         if (!mConfig.Exists(".//Autodesk/Wizards/ObjectARX/FirstTime"))
         {
            mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime", "False");
         }

         if (!mConfig.Exists(".//Autodesk/Wizards/ObjectARX/GenerateAcadRx"))
         {
            mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/GenerateAcadRx", "False");
         }

         if (!mConfig.Exists(".//Autodesk/Wizards/ObjectARX/ClassExplorer/DisplaysAtLoadTime"))
         {
            mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/ClassExplorer/DisplaysAtLoadTime", "False");
         }

         if (!mConfig.Exists(".//Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers"))
         {
            mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers", "False");
         }
      }
   }
}
