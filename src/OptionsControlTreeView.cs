/*
 * Shows options as a tree whose value nodes, labelled "name = value", can be edited in place
 * through a borderless text box laid over the node. A second left click on the already selected
 * node opens the editor. When the text box loses focus it reports back to its parent, and SaveText
 * rewrites the label and stores the value in an XML settings store at a path built from the node's
 * place in the tree. Enter commits and Escape cancels, both by moving focus back to the tree.
 */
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
   public class OptionsControlTextBoxCtrl : System.Windows.Forms.TextBox
   {
      /// <summary>
      /// Cleared by Escape, so the focus loss that follows hides the box without saving.
      /// </summary>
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
         // Hiding comes before the save, so the box closes whether or not the value is kept.
         this.Hide();

         if (validEntry)
         {
            ((OptionsControlTreeView)this.Parent).SaveText(this.Text);
         }
      }

      /// <summary>
      /// 0x100 is WM_KEYDOWN, and 13 and 27 are the Enter and Escape key codes. Returning true
      /// consumes the key; focusing the parent triggers OnLostFocus, which then saves or skips.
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
      /// <summary>
      /// Node being edited, set by EditValue together with valueName and read by SaveText, so
      /// SaveText needs an EditValue call first.
      /// </summary>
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
      /// Arms editing only when the left button goes down on the node that is already selected, so
      /// a first click only selects.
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

      public void EditValue(TreeNode item)
      {
         // Don't edit headings.
         if (item.Text.IndexOf('=') == -1)
            return;

         itemIndex = item;
         item.EnsureVisible();

         // Only the first '=' splits the label, so any later '=' stays in the value. For example,
         // "Width = 100" gives valueName "Width" and edit text "100".
         valueName = item.Text.Substring(0, item.Text.IndexOf('='));
         valueName = valueName.Trim();

         edit.Text = item.Text.Substring(item.Text.IndexOf('=') + 1).Trim();

         Rectangle rec = item.Bounds;
         // The box runs from the node's left edge to the tree's right edge, at the node's height.
         edit.SetBounds(rec.X, rec.Y, this.Bounds.Width - rec.X, rec.Height);

         edit.MaxLength = 32767;
         edit.CharacterCasing = CharacterCasing.Normal;
         edit.Show();
         edit.SelectAll();
         edit.Focus();
      }

      public void SaveText(string text)
      {
         itemIndex.Text = valueName + " = " + text;
         // Builds a path from the parent's FullPath. A value Width under nodes Settings\Window
         // becomes .//Settings/Window/Width, with backslashes from the path separator turned into
         // slashes.
         string path = ".//" + itemIndex.Parent.FullPath + "/" + valueName;
         path = path.Replace('\\', '/');
         mConfig.SetValueAt(path, text);
      }
   }
}
