/*
 * In-place cell editors for a list control: a text box, a self-drawn combo that opens a separate
 * list box as its drop-down, and a checked list box. Each editor hides itself when it loses focus
 * and, unless Escape was pressed, hands its value to its parent, cast to ArxCmdsListCtrl, through
 * SaveText. Enter and Escape are caught before normal key handling and simply move focus to the
 * parent, so the lost-focus handler is the single place where a value is committed or dropped. The
 * combo and its list box share state through listboxDisplayed and ownercombo: while the list is
 * open, the combo's loss of focus must not commit.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	/// <summary>
	/// Describes how one column is edited: which ColumnType editor to use, an optional fixed set of
	/// values, a length limit and case sensitivity. The constructor starts with no column, an edit
	/// box, no values and no limit.
	/// </summary>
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
		/// <summary>
		/// Stays false until the box gets focus, so a lost-focus event without an earlier got-focus
		/// saves nothing.
		/// </summary>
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
			
			// Hidden before the value is saved.
			Hide();

			// update the parent if required
			if( validEntry)
			{
				// Throws InvalidCastException if the box is hosted by any other kind of control.
				ArxCmdsListCtrl owner = (ArxCmdsListCtrl)this.Parent;
				owner.SaveText( this.Text);
			}
		}

		public override bool PreProcessMessage(ref Message msg)
		{		
			// 0x0100 is WM_KEYDOWN. WParam 13 is Return and 27 is Escape.
			if( msg.Msg == 0x0100) // key pressed
			{
				if( (int) msg.WParam == 13 || (int) msg.WParam == 27)
				{
					// Escape clears the flag, so the lost-focus handler that follows discards the
					// edit.
					if( (int) msg.WParam == 27)
						validEntry = false;

					// Moving focus away raises OnLostFocus, which does the save. Returning true
					// keeps the key from reaching the box.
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

		/// <summary>
		/// Closing the list returns focus to the combo. The combo's OnGotFocus then clears
		/// listboxDisplayed, so its next loss of focus commits.
		/// </summary>
		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			Hide();
			if( ownercombo != null)
			{
				ownercombo.Focus();
			}
		}

		/// <summary>
		/// Choosing an entry copies its text into the combo, refocuses the combo and closes the
		/// list.
		/// </summary>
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
		
		/// <summary>
		/// Values offered in the drop-down. They are copied into the list box each time it opens.
		/// </summary>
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
			// Focus coming back from the list means the list is closed. Repainting redraws the
			// drop button in its normal state.
			listboxDisplayed = false;
			Invalidate( false);			
			validEntry = true;
		}

		protected override void OnLostFocus(System.EventArgs e)
		{
			base.OnLostFocus (e);
			// While the list is open, focus has moved into it. Hiding or saving here would close
			// the editor in mid-choice.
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
			// A click toggles the list. The flag is set before listbox.Focus(), so the combo's
			// resulting loss of focus is ignored.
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
				// A second click closes the list and keeps editing in the combo.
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
					Parent.Focus();
					return true;
				}
			}
			return base.PreProcessMessage(ref msg);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			// Bounds are in parent coordinates. Going to screen and back to this control's client
			// coordinates puts the rectangle at the control's own origin.
			Rectangle rect = this.Bounds;
			rect =  Parent.RectangleToScreen( rect);
			// convert the screen coordinates back into client
			rect = RectangleToClient( rect);
			RectangleF tb = new RectangleF( rect.Left, rect.Top, rect.Width, rect.Height);
			SolidBrush brush = new SolidBrush( Color.Black);
			e.Graphics.DrawString (Text, Font, brush, tb);
			brush.Dispose();
			// The drop button is a square as tall as the control, at its right edge. For a 100x20
			// control it is the 20x20 square at x 80. It is drawn pushed while the list is open.
			Rectangle drop = new Rectangle( rect.Right - rect.Height, rect.Top, rect.Height, rect.Height);
			ControlPaint.DrawComboButton( e.Graphics, drop, listboxDisplayed ? ButtonState.Pushed : ButtonState.Normal);
		}

		/// <summary>
		/// Sizes and places the drop-down in the parent's client area. Width is the widest item,
		/// measured with a hidden auto-sized Label, but at least the combo's width and at most the
		/// parent's width. Height is up to 8 rows plus borders.
		/// </summary>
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
			// Every item must be a string, or this cast throws.
			foreach (string item in Items)
			{
				label.Text = item;
				label.Invalidate( false);
				Rectangle rect = label.Bounds;
				width = Math.Max (rect.Width, width);
			}
			label.Dispose();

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
			Rectangle rectWorkingArea;
			rectWorkingArea = new Rectangle( new Point(0,0), Parent.ClientSize);

			width = Math.Min( width, rectWorkingArea.Width);

			// The list first goes directly under the combo. If it runs past the right edge, it is
			// shifted left.
			Rectangle rectDst = new Rectangle( rectSrc.Left, rectSrc.Bottom, width, height);

			// Adjust horizontal placement if needed
			if( rectDst.Right > rectWorkingArea.Right)
			{
				rectDst.Offset( rectWorkingArea.Right - rectDst.Right, 0);
			}
			// Adjust vertical placement if needed
			if (rectDst.Bottom > rectWorkingArea.Bottom)
			{
				// If the list overflows the bottom, the code tries three things in order. It
				// shrinks the list to fit below if at least 4 rows fit there. Otherwise it moves
				// the full list above the combo if it fits there. Otherwise it shrinks the list
				// above if at least 4 rows fit. If none applies, the list stays overflowing.
				// Example: with ItemHeight 16 and borders 2, 10 items give 130 pixels; with 80
				// pixels below, this gives (80-2)/16 = 4 rows, 66 pixels.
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
				// Builds the saved value from the checked items. Each item contributes the text
				// between its last '[' and its last ']', and the parts are joined with " | ". For
				// example, checked "Alpha [A]" and "Beta [B]" give "A | B". Items lacking either
				// bracket are skipped, and with nothing checked an empty string is saved.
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

		/// <summary>
		/// Same placement rules as the combo's drop-down, but measured against a given cell
		/// rectangle and this control's own ItemHeight.
		/// </summary>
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
			label.Dispose();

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
			Rectangle rectWorkingArea;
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
}
