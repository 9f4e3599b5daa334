using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	public class ArxCmdsListCtrlDef
	{
        public enum ColumnType
        {
            Editbox,
            Combobox,
            Checklistbox
        }

		public ArxCmdsListCtrlDef()
		{
			colIndex = -1;
			colType = ColumnType.Editbox;
            colValues = null;
			lengthLimit = -1;
			bCaseSensitive = true;
		}

		public int colIndex;
		public ColumnType colType;
		public String[] colValues;
		public int lengthLimit;
		public bool bCaseSensitive;
	}

	public class ArxCmdsTextBoxCtrl : TextBox
	{		
		private bool validEntry = false;

		public ArxCmdsTextBoxCtrl()
		{
		}

		protected override void OnGotFocus(System.EventArgs e)
		{ 
 			base.OnGotFocus (e);
			
			// allow a change
			validEntry = true;
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			
			Hide();

			// update the parent if required
			if( validEntry)
			{
				ArxCmdsListCtrl owner = (ArxCmdsListCtrl)this.Parent;
				owner.SaveText( this.Text);
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{		
			if( msg.Msg == 0x0100) // key pressed
			{
				if( (int) msg.WParam == 13 || (int) msg.WParam == 27)
				{
					if( (int) msg.WParam == 27)
						validEntry = false;

					Parent.Focus();
					return true;
				}
			}
			return base.PreProcessMessage(ref msg);
		}
	}

	public class ArxCmdsComboListBoxCtrl : ListBox
	{		
		public ArxCmdsComboCtrl ownercombo;

		public ArxCmdsComboListBoxCtrl()
		{
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			Hide();
			if( ownercombo != null)
			{
				ownercombo.Focus();
			}
		}

		protected override void OnSelectedValueChanged(System.EventArgs e)
		{
			base.OnSelectedValueChanged (e);
			if( ownercombo != null)
			{
				ownercombo.Text = Text;
				ownercombo.Focus();
				Hide();
			}
		}
	}


	public class ArxCmdsComboCtrl : Control 
	{
		private bool validEntry;
		private bool listboxDisplayed;
		private ArxCmdsComboListBoxCtrl listbox;
		
		public ListBox.ObjectCollection Items;

		protected ArxCmdsComboCtrl() : base()
		{
		}

		//overloaded constructor
		public ArxCmdsComboCtrl( ArxCmdsComboListBoxCtrl listboxCtrl) : base()
		{
			validEntry = true;
			listboxDisplayed = false;
			listbox = listboxCtrl;

			Items = new System.Windows.Forms.ListBox.ObjectCollection( listbox);
		}

		protected override void OnGotFocus(System.EventArgs e)
		{
			base.OnGotFocus (e);
			listboxDisplayed = false;
			Invalidate( false);			
			validEntry = true;
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			if( !listboxDisplayed)
			{
				Hide();
				if( validEntry)
				{
					ArxCmdsListCtrl owner = (ArxCmdsListCtrl)this.Parent;
					owner.SaveText( Text);
				}
			}
		}

		protected override void OnMouseDown (MouseEventArgs e)
		{
			base.OnMouseDown (e);
			if( !listboxDisplayed)
			{
				listboxDisplayed = true;
				Rectangle rect = CalculateListboxBounds();
				listbox.SetBounds( rect.Left, rect.Top, rect.Width, rect.Height);
				listbox.Items.Clear();
				listbox.Items.AddRange( Items);
				listbox.SelectedItem = Text;
				listbox.ownercombo = this;
				listbox.Show();
				listbox.Focus();
				Invalidate( false);
			}
			else
			{
				listboxDisplayed = false;
				listbox.Hide();
				Focus();
				Invalidate( false);
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{		
			if( msg.Msg == 0x0100) // key pressed
			{
				if( (int) msg.WParam == 13 || (int) msg.WParam == 27)
				{
					if( (int) msg.WParam == 27)
						validEntry = false;
					return true;
				}
			}
			return base.PreProcessMessage(ref msg);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			Rectangle rect = this.Bounds;
			rect =  Parent.RectangleToScreen( rect);
			// convert the screen coordinates back into client
			rect = RectangleToClient( rect);
			RectangleF tb = new RectangleF( rect.Left, rect.Top, rect.Width, rect.Height);
			SolidBrush brush = new SolidBrush( Color.Black);
			e.Graphics.DrawString (Text, Font, brush, tb);
			Rectangle drop = new Rectangle( rect.Right - rect.Height, rect.Top, rect.Height, rect.Height);
			ControlPaint.DrawComboButton( e.Graphics, drop, listboxDisplayed ? ButtonState.Pushed : ButtonState.Normal);
		}

		Rectangle CalculateListboxBounds ()
		{
			// Calculate the maximum width of the list box based
			// on its items.
			Label label = new Label();
			label.Visible = false;
			label.Parent = Parent;
			label.AutoSize = true;
			label.Location = new Point(0, 0);
	        
			int width = 0;
			foreach (string item in Items)
			{
				label.Text = item;
				label.Invalidate( false);
				Rectangle rect = label.Bounds;
				width = Math.Max (rect.Width, width);
			}

			// Calculate the height of the list box based on the
			// number of items. The scrollbar has a height and width of 
			// SystemInformation.VerticalScrollBarWidth.
			int borderHeight = 2 * SystemInformation.BorderSize.Height;

			// For now, choose a maximum height of 8 items.
			int listHeight = Math.Min( 8, Items.Count);
			int height = listHeight * listbox.ItemHeight + borderHeight;

			// Calculate the width/height
			Rectangle rectSrc = this.Bounds;
			width = Math.Max( rectSrc.Width, width);

			// Check the list box boundaries and adjust the place of
			// display if needed.
			Rectangle rectWorkingArea;;
			rectWorkingArea = new Rectangle( new Point(0,0), Parent.ClientSize);

			width = Math.Min( width, rectWorkingArea.Width);

			Rectangle rectDst = new Rectangle( rectSrc.Left, rectSrc.Bottom, width, height);

			// Adjust horizontal placement if needed
			if( rectDst.Right > rectWorkingArea.Right)
			{
				rectDst.Offset( rectWorkingArea.Right - rectDst.Right, 0);
			}
			// Adjust vertical placement if needed
			if (rectDst.Bottom > rectWorkingArea.Bottom)
			{
				if (listHeight > 4 && 4 * listbox.ItemHeight + borderHeight <= rectWorkingArea.Bottom - rectSrc.Bottom)
				{
					listHeight = (rectWorkingArea.Bottom - rectSrc.Bottom - borderHeight) / listbox.ItemHeight;
					height     = listHeight * listbox.ItemHeight + borderHeight;
					rectDst    = new Rectangle (rectDst.Left, rectDst.Top, rectDst.Width, height);
				}
				else if (height <= rectSrc.Top - rectWorkingArea.Top)
				{
					rectDst = new Rectangle (rectDst.Left, rectSrc.Top - height, rectDst.Width, height);
				}
				else if (listHeight > 4 && 4 * listbox.ItemHeight + borderHeight <= rectSrc.Top - rectWorkingArea.Top)
				{
					listHeight = (rectSrc.Top - rectWorkingArea.Top - borderHeight) / listbox.ItemHeight;
					height     = listHeight * listbox.ItemHeight + borderHeight;
					rectDst    = new Rectangle (rectDst.Left, rectSrc.Top - height, rectDst.Width, height);
				}
			}         
			return rectDst;
		}// function CalculateListboxBounds
	}

	public class ArxCmdsCheckListBoxCtrl : CheckedListBox
	{		
		private bool validEntry = false;

		public ArxCmdsCheckListBoxCtrl()
		{
		}

		protected override void OnGotFocus(System.EventArgs e)
		{ 
			base.OnGotFocus (e);
			
			// allow a change
			validEntry = true;
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			
			Hide();
						
			// update the parent if required
			if( validEntry)
			{
				String result = "";
			
				IEnumerator enumerator = CheckedIndices.GetEnumerator();
				while( enumerator.MoveNext())
				{
					int checkItem = (int) enumerator.Current;
					String checkItemStr = (String)Items[checkItem];
					
					int code_start = checkItemStr.LastIndexOf('[');
					int code_end = checkItemStr.LastIndexOf(']');
					if( code_start != -1 && code_end != -1)
					{
						if( result.Length > 0)
							result += " | ";
						result += checkItemStr.Substring( code_start+1, code_end-code_start-1);
					}
				}
				ArxCmdsListCtrl owner = (ArxCmdsListCtrl)this.Parent;
				owner.SaveText( result);
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{		
			if( msg.Msg == 0x0100) // key pressed
			{
				if( (int) msg.WParam == 13 || (int) msg.WParam == 27)
				{
					if( (int) msg.WParam == 27)
						validEntry = false;

					Parent.Focus();
					return true;
				}
			}
			return base.PreProcessMessage(ref msg);
		}

		public Rectangle CalculateListboxBounds( Rectangle cellRect)
		{
			Label label = new Label();
			label.Visible = false;
			label.Parent = Parent;
			label.AutoSize = true;
			label.Location = new Point(0, 0);
	        
			int width = 0;
			foreach (string item in Items)
			{
				label.Text = item;
				label.Invalidate( false);
				Rectangle rect = label.Bounds;
				width = Math.Max (rect.Width, width);
			}

			// Calculate the height of the list box based on the
			// number of items. The scrollbar has a height and width of 
			// SystemInformation.VerticalScrollBarWidth.
			int borderHeight = 2 * SystemInformation.BorderSize.Height;

			// For now, choose a maximum height of 8 items.
			int listHeight = Math.Min( 8, Items.Count);
			int height = listHeight * ItemHeight + borderHeight;

			// Calculate the width/height
			width = Math.Max( cellRect.Width, width);

			// Check the list box boundaries and adjust the place of
			// display if needed.
			Rectangle rectWorkingArea;;
			rectWorkingArea = new Rectangle( new Point(0,0), Parent.ClientSize);

			width = Math.Min( width, rectWorkingArea.Width);

			Rectangle rectDst = new Rectangle( cellRect.Left, cellRect.Bottom, width, height);

			// Adjust horizontal placement if needed
			if( rectDst.Right > rectWorkingArea.Right)
			{
				rectDst.Offset( rectWorkingArea.Right - rectDst.Right, 0);
			}
			// Adjust vertical placement if needed
			if (rectDst.Bottom > rectWorkingArea.Bottom)
			{
				if (listHeight > 4 && 4 * ItemHeight + borderHeight <= rectWorkingArea.Bottom - cellRect.Bottom)
				{
					listHeight = (rectWorkingArea.Bottom - cellRect.Bottom - borderHeight) / ItemHeight;
					height     = listHeight * ItemHeight + borderHeight;
					rectDst    = new Rectangle (rectDst.Left, rectDst.Top, rectDst.Width, height);
				}
				else if (height <= cellRect.Top - rectWorkingArea.Top)
				{
					rectDst = new Rectangle (rectDst.Left, cellRect.Top - height, rectDst.Width, height);
				}
				else if (listHeight > 4 && 4 * ItemHeight + borderHeight <= cellRect.Top - rectWorkingArea.Top)
				{
					listHeight = (cellRect.Top - rectWorkingArea.Top - borderHeight) / ItemHeight;
					height     = listHeight * ItemHeight + borderHeight; 
					rectDst    = new Rectangle (rectDst.Left, cellRect.Top - height, rectDst.Width, height);
				}
			}         
			return rectDst;
		}// function CalculateListboxBounds
	}

	public class ArxCmdsListCtrl : ListView
	{
		public ArxCmdsListCtrl()
		{
			goEdit = false;

			itemIndex = -1;
			subItemIndex = -1;

			edit = new ArxCmdsTextBoxCtrl();

			listbox = new ArxCmdsComboListBoxCtrl();
			combo = new ArxCmdsComboCtrl( listbox);

			checkListbox = new ArxCmdsCheckListBoxCtrl();

			this.SuspendLayout();

			//Initialize and add Textbox edit to control
			edit.Name    = "edit";
			edit.Parent  = this;            
			edit.Location= new Point(376,0);
			edit.AutoSize = false;
			edit.Size = new Size( 100,20);
			edit.TabIndex=1;
			edit.Visible=false;
			edit.BorderStyle = BorderStyle.None;
			edit.HideSelection = true;
			edit.Text = "";

			edit.AcceptsReturn = true;
			edit.AcceptsTab = true;

			//Initialize and add comboBox combo to control
			combo.Name    = "combo";
			combo.Parent  = this;            
			combo.Location= new Point(376,0);
			combo.Size = new Size( 100,20);
			combo.TabIndex=2;
			combo.Visible=false;

			listbox.Name = "listbox";
			listbox.Parent = this;
			listbox.Location = new System.Drawing.Point( 0,0);
		   	listbox.Size = new Size( 100,20);
			listbox.TabIndex = 3;
			listbox.Visible = false;
			listbox.SelectionMode = SelectionMode.One;
			listbox.BorderStyle = BorderStyle.FixedSingle;
			listbox.Sorted = false;

			//Initialize and add checkListbox checkListbox to control
			checkListbox.Name    = "checkListbox";
			checkListbox.Parent  = this;            
			checkListbox.Location= new Point(0,0);
			checkListbox.Size = new Size( 100,20);
			checkListbox.TabIndex=4;
			checkListbox.Visible=false;
			checkListbox.SelectionMode = SelectionMode.One;
			checkListbox.BorderStyle = BorderStyle.FixedSingle;
			checkListbox.Sorted = false;

			Controls.Add (edit);
			Controls.Add (combo);
			Controls.Add (listbox);
			Controls.Add (checkListbox);

			this.ResumeLayout(false);
		}

		protected override void OnMouseDown (MouseEventArgs e)
		{
			ListViewItem item = GetItemAt( e.X, e.Y);

			if( e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				goEdit = false;
				// expect a mouse up on the same item.
				if( item != null && SelectedItems.Count == 1 && SelectedItems[0] == item)
				{
					goEdit = true;
				}
			}
			base.OnMouseDown (e);
		}

		protected override void OnMouseUp (MouseEventArgs e)
		{
			base.OnMouseUp (e);

			ListViewItem item = GetItemAt( e.X, e.Y);
			if( goEdit && item != null && SelectedItems.Count != 0 && SelectedItems[0] == item)
			{
				int column = 0;
				int nItem = this.HitTestEx( new Point(e.X, e.Y), ref column);

				if( item.BackColor != Color.FromArgb(224, 224, 224)) // wont do anything if greyed out
					EditSubLabel( nItem, column);
				goEdit = false;
			}
		}

		public int HitTestEx(Point point, ref int column) 
		{
			column = 0;
			
			Rectangle rcFirst = this.Items[0].Bounds;

			ListViewItem item = this.GetItemAt (point.X, point.Y);
			if( this.View != System.Windows.Forms.View.Details)
				return item.Index;
		    
			Rectangle rcItem = item.Bounds; 
			rcItem.Width = 0;
			// now find the right subitem

			foreach( ColumnHeader col in this.Columns)
			{
				rcItem.Width = col.Width;
				if( rcItem.Contains( point))
				{
					column = col.Index;
					return item.Index;
				}
				rcItem.X = rcItem.Right;
			}

		    return -1; // no match
		}

		public void EditSubLabel(int nItem, int nCol) 
		{
			this.EnsureVisible(nItem);
			if( nCol >= this.Columns.Count)
				return;

			// get the label's boundaries from its listviewitem 
			ListViewItem item = this.Items[nItem];
			Rectangle rcItem = item.Bounds;
			rcItem.Width = 0;

			// now find the right subitem
			foreach( ColumnHeader col in this.Columns)
			{
				rcItem.Width = col.Width; 
				if( col.Index == nCol)
					break;
				
				rcItem.X = rcItem.Right;
			}

			this.itemIndex = nItem;
			this.subItemIndex = nCol;

			// get the column's definition
			ArxCmdsListCtrlDef inheritedTable = null;
			for( int i=this.colsDef.GetLowerBound(0); i<=this.colsDef.GetUpperBound(0); i++)
			{
				if( ((ArxCmdsListCtrlDef)(this.colsDef.GetValue(i))).colIndex == this.subItemIndex)
				{
					inheritedTable = (ArxCmdsListCtrlDef)(this.colsDef.GetValue(i));
					break;
				}
			}

			// depending on the column definition as to what type of edit control to use
			// text edit
			if( (inheritedTable == null) || (inheritedTable.colType == ArxCmdsListCtrlDef.ColumnType.Editbox))
			{
				edit.Text = "";
				if( this.subItemIndex < item.SubItems.Count && this.subItemIndex != -1==true )
				{
					edit.Text = item.SubItems[subItemIndex].Text;
				}

				// where to place on the client screen
				edit.SetBounds ( rcItem.X, rcItem.Y, rcItem.Width, rcItem.Height);

				edit.MaxLength = 32767;
				if( inheritedTable != null && inheritedTable.lengthLimit != -1)
					edit.MaxLength = inheritedTable.lengthLimit;

				edit.CharacterCasing = CharacterCasing.Normal;
				if( inheritedTable != null && inheritedTable.bCaseSensitive == false)
					edit.CharacterCasing = CharacterCasing.Lower;

				edit.Show();
				edit.SelectAll();
				edit.Focus();

				return;
			}

			// combobox
			if( inheritedTable.colType == ArxCmdsListCtrlDef.ColumnType.Combobox)
			{
				combo.SetBounds( rcItem.X, rcItem.Y, rcItem.Width, rcItem.Height);
				// fill the items
				combo.Items.Clear();
				combo.Items.AddRange( inheritedTable.colValues);

				combo.Text = "";
				if( this.subItemIndex < item.SubItems.Count && this.subItemIndex != -1==true )
				{
					combo.Text = item.SubItems[subItemIndex].Text;
				}

				combo.Show();
				combo.Focus();

				return;
			}

			// checked listbox
			if( inheritedTable.colType == ArxCmdsListCtrlDef.ColumnType.Checklistbox)
			{				
				checkListbox.Items.Clear();
				checkListbox.Items.AddRange( inheritedTable.colValues);

				if( this.subItemIndex < item.SubItems.Count && this.subItemIndex != -1==true )
				{
					// see which ones are set
					
					for( int i=0; i<checkListbox.Items.Count; i++)
					{
						String checkItem = (String)checkListbox.Items[i];
						
						int code_start = checkItem.LastIndexOf('[');
						int code_end = checkItem.LastIndexOf(']');
						if( code_start != -1 && code_end != -1)
						{
							checkItem = checkItem.Substring( code_start+1, code_end-code_start-1);

							if( item.SubItems[subItemIndex].Text.IndexOf( checkItem) != -1)
							{
								checkListbox.SetItemChecked( i, true);
							}
						}
					}
				}

				Rectangle rect = checkListbox.CalculateListboxBounds( rcItem);
				checkListbox.SetBounds( rect.X, rect.Y, rect.Width, rect.Height);
				checkListbox.Show();
				checkListbox.Focus();

				return;
			}
		}

		public void SaveText( String text)
		{
			while( subItemIndex >= Items[itemIndex].SubItems.Count)
				Items[itemIndex].SubItems.Add("");

			Items[itemIndex].SubItems[subItemIndex].Text = text;
		}

		ArxCmdsTextBoxCtrl edit;
		ArxCmdsComboCtrl combo;
		ArxCmdsComboListBoxCtrl listbox;
		ArxCmdsCheckListBoxCtrl checkListbox;

		private bool goEdit;
		private int itemIndex, subItemIndex;

		public ArxCmdsListCtrlDef[] colsDef;
	}
}
