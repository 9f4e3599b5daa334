/*
 * Turns a ListView into a grid whose cells can be edited in place. A second left click on a row
 * that is already selected opens an editor over the clicked cell. The constructor builds four
 * hidden child editors: a text box, a combo, a list box and a checked list box. OnMouseDown arms
 * editing, OnMouseUp finds the column through HitTestEx, and EditSubLabel picks and shows an
 * editor from colsDef. EditSubLabel also records the target cell in itemIndex and subItemIndex,
 * which SaveText later uses to write text back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	public class ArxCmdsListCtrl : ListView
	{
		private ArxCmdsTextBoxCtrl edit;
		private ArxCmdsComboCtrl combo;
		private ArxCmdsComboListBoxCtrl listbox;
		private ArxCmdsCheckListBoxCtrl checkListbox;
		/// <summary>
		/// Row and column of the cell last opened by EditSubLabel. Both are -1 until then, and
		/// SaveText writes into this cell.
		/// </summary>
		private int itemIndex,subItemIndex;
		/// <summary>
		/// Set by OnMouseDown and cleared by OnMouseUp, so editing needs a press and a release on
		/// the same selected item.
		/// </summary>
		private bool goEdit;
		/// <summary>
		/// Editor definitions matched to columns by colIndex. EditSubLabel walks this array, so it
		/// must be assigned before any cell is edited.
		/// </summary>
		public ArxCmdsListCtrlDef[] colsDef;
		
		public ArxCmdsListCtrl() 
		{
			goEdit = false;
			itemIndex = subItemIndex = -1;
			edit = new ArxCmdsTextBoxCtrl();
			listbox = new ArxCmdsComboListBoxCtrl();
			// The list box is created before the combo because the combo takes it as a constructor
			// argument.
			combo = new ArxCmdsComboCtrl(listbox);
			checkListbox = new ArxCmdsCheckListBoxCtrl();
			// Every editor starts hidden. EditSubLabel sets its bounds over the target cell before
			// showing it.
			SuspendLayout();
			// edit
			edit.Name = "edit";
			edit.Parent = this;
			edit.Location = new Point(376,0);
			edit.AutoSize = false;
			edit.Size = new Size(100, 20);
			edit.TabIndex = 1;
			edit.Visible = false;
			edit.BorderStyle = BorderStyle.None;
			edit.HideSelection = true;
			edit.Text = "";
			edit.AcceptsReturn = true;
			edit.AcceptsTab = true;
			
			// combo
			combo.Name = "combo";
			combo.Parent = this;
			combo.Location = new Point(376,0);
			combo.Size = new Size(100, 20);
			combo.TabIndex = 2;
			combo.Visible = false;
			
			// listbox
			listbox.Name = "listbox";
			listbox.Parent = this;
			listbox.Location = new Point(0,0);
			listbox.Size = new Size(100, 20);
			listbox.TabIndex = 3;
			listbox.Visible = false;
			listbox.SelectionMode = System.Windows.Forms.SelectionMode.One;
			listbox.BorderStyle = BorderStyle.FixedSingle;
			listbox.Sorted  = false;
			
			// checkListbox
			checkListbox.Name = "checkListbox";
			checkListbox.Parent = this;
			checkListbox.Location = new Point(0,0);
			checkListbox.Size = new Size(100, 20);
			checkListbox.TabIndex = 4;
			checkListbox.Visible = false;
			checkListbox.SelectionMode = System.Windows.Forms.SelectionMode.One;
			checkListbox.BorderStyle = BorderStyle.FixedSingle;
			checkListbox.Sorted  = false;
			
			Controls.Add(edit);
			Controls.Add(combo);
			Controls.Add(listbox);
			Controls.Add(checkListbox);
			
			ResumeLayout(false);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			ListViewItem lvitem = this.GetItemAt(e.X, e.Y);
			if (e.Button == MouseButtons.Left) 
			{
				goEdit = false;
				// Editing is armed only when the press hits the one item that is already selected.
				// The first click selects the row, and a later click edits it.
				if (lvitem != null && this.SelectedItems.Count == 1 && this.SelectedItems[0] == lvitem)		
				{	
					goEdit = true;
				}
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// The base handler runs first, so SelectedItems already reflects this click when it is
			// checked.
			base.OnMouseUp(e);
			ListViewItem lvitem = this.GetItemAt(e.X, e.Y);
			if (goEdit && 
				lvitem != null && 
				SelectedItems.Count != 0  
				&& SelectedItems[0] == lvitem
				) 
			{
				int colnumber = 0; 
				int itemnumber = HitTestEx(new Point(e.X, e.Y), ref colnumber);
				// Rows whose back colour is exactly RGB(224,224,224) are never opened for editing.
				if (lvitem.BackColor != Color.FromArgb(224,224,224)) 
				{
					EditSubLabel(itemnumber, colnumber);
				} 
				goEdit = false;
			}
		}
		
		/// <summary>
		/// Walks the column headers from the item's left edge, widening a rectangle to each
		/// column's width in turn. For example, with widths 100 and 80, a point 130 pixels right of
		/// the item's left edge misses the first rectangle and falls in the second, so column
		/// becomes 1. The method returns -1 when the point lies right of every column.
		/// </summary>
		public int HitTestEx(Point point, ref int column)
		{
			column = 0;
			Rectangle firstItemRect = Items[0].Bounds;

			ListViewItem litem = this.GetItemAt(point.X, point.Y);
	     
			// Outside Details view, column keeps its reset value of 0.
			if (View != View.Details)
				return litem.Index;

			Rectangle lbounds = litem.Bounds;
			lbounds.Width = 0;
	     
			foreach (ColumnHeader h in Columns)
			{
				lbounds.Width = h.Width;
				if (lbounds.Contains(point))
				{
					column = h.Index;
					return litem.Index;
				}

				lbounds.X = lbounds.Right;
			}

			return -1;
		}
		
		public void EditSubLabel(int nItem, int nCol)
		{
			EnsureVisible(nItem);
			                       
			// Sub-item index
			if (nCol >= Columns.Count)
				return;
			                       
			ListViewItem lvi = Items[nItem];
			
			// sub-item bounds
			Rectangle rcbound = lvi.Bounds;
			rcbound.Width = 0;
			   
			// Builds the cell rectangle the same way HitTestEx does. The loop stops at column
			// nCol, so the rectangle covers that column.
			foreach (ColumnHeader h in Columns)
			{
				rcbound.Width = h.Width;
				if (h.Index == nCol) 
				{
					break;
				}
				rcbound.X = rcbound.Right;
			}

			// Record the item and the sub-item	
			itemIndex    = nItem;
			subItemIndex = nCol;
			
			ArxCmdsListCtrlDef itemDef = null;
			// When no definition matches the column, the plain text box is used.
			for (int i=colsDef.GetLowerBound(0); i<=colsDef.GetUpperBound(0); i++)
			{
				if (((ArxCmdsListCtrlDef)colsDef.GetValue(i)).colIndex == subItemIndex)
				{
					itemDef = ((ArxCmdsListCtrlDef)colsDef.GetValue(i));
					break;
				}
			}
			            
			// The text box is used as a regular text field
			if (itemDef==null || itemDef.colType==ArxCmdsListCtrlDef.ColumnType.Editbox)
			{
				// Get text 
				edit.Text = "";
				// A row may have fewer sub-items than columns. A missing sub-item is shown as
				// empty text.
				if (subItemIndex < lvi.SubItems.Count && subItemIndex != -1)
				{
					edit.Text = lvi.SubItems[subItemIndex].Text;
				}
				                                  
				//// display the text box 
				edit.SetBounds(rcbound.X, rcbound.Y, rcbound.Width, rcbound.Height);
				// The default limit is 32767, and it is replaced by lengthLimit unless that value
				// is -1.
				edit.MaxLength = 32767;
				if (itemDef != null && itemDef.lengthLimit != -1)
				{
					edit.MaxLength = itemDef.lengthLimit;
				}
				edit.CharacterCasing = CharacterCasing.Normal;
				// For columns that are not case sensitive, input is forced to lowercase.
				if (itemDef != null && !itemDef.bCaseSensitive)
				{
					edit.CharacterCasing = CharacterCasing.Lower;
				}
				edit.Show();
				edit.SelectAll();
				edit.Focus();
			}
			//// The combo box
			else if (itemDef.colType == ArxCmdsListCtrlDef.ColumnType.Combobox)
			{
				// Display Combobox
				combo.SetBounds(rcbound.X, rcbound.Y, rcbound.Width, rcbound.Height);
				                       
				// The options are reloaded from colValues every time the combo opens.
				combo.Items.Clear();
				combo.Items.AddRange(itemDef.colValues);
				combo.Text = "";
				if (subItemIndex < lvi.SubItems.Count && subItemIndex != -1)
				{
					combo.Text = lvi.SubItems[subItemIndex].Text;
				}
				combo.Show();
				combo.Focus();
			}
			else if (itemDef.colType == ArxCmdsListCtrlDef.ColumnType.Checklistbox)
			{
			    // Get data from sub-item
				checkListbox.Items.Clear();
			    checkListbox.Items.AddRange(itemDef.colValues);
			    if (subItemIndex < lvi.SubItems.Count && subItemIndex != -1)
				{
					for (int i=0; i<checkListbox.Items.Count; i++)
					{
						string item = checkListbox.Items[i] as string;
						// Only the text between the last '[' and the last ']' is compared. For
						// example, an entry "Modal [MODAL]" is checked when the cell text contains
						// "MODAL".
						int l = item.LastIndexOf('[');
						int r = item.LastIndexOf(']');
						if( l != -1 && r != -1)
						{
							item = item.Substring(l+1,r-l-1);
							if (lvi.SubItems[subItemIndex].Text.IndexOf(item) != -1)
							{
								checkListbox.SetItemChecked( i, true);
							}
						}
					}
				}
			    // Display checklistbox
				Rectangle listRect = checkListbox.CalculateListboxBounds(rcbound);
				checkListbox.SetBounds( listRect.X, listRect.Y, listRect.Width, listRect.Height);	    
				checkListbox.Show();
				checkListbox.Focus();
			}

		}
		
		/// <summary>
		/// Pads the row with empty sub-items until the remembered column exists, then stores the
		/// text. For example, a row with 1 sub-item and subItemIndex 3 gains three empty ones.
		/// </summary>
		public void SaveText(string text)
		{
			// Grow Items if necessary
			while (subItemIndex  >= Items[itemIndex].SubItems.Count)
				Items[itemIndex].SubItems.Add("");
			
			Items[itemIndex].SubItems[subItemIndex].Text = text;
		}
		
	}
}
