// Stand-in for Visual Studio's text buffers and the EnvDTE text objects over them: Document,
// TextDocument, TextSelection, TextPoint/EditPoint/VirtualPoint. The code model (Code.cs) and the
// editor tabs share one Buffer per file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EnvDTE;

namespace ArxHost
{
	public class Buffer
	{
		public static Dictionary<string, Buffer> All = new Dictionary<string, Buffer>();
		public string Path;
		public string Text;
		public int Version;
		public List<PointImpl> Points = new List<PointImpl>();
		public DocImpl Doc;

		public static string N(string p) { return System.IO.Path.GetFullPath(p.Replace('\\', '/')); }
		public static string W(string p) { return p.Replace('/', '\\'); }

		public static Buffer Get(string path)
		{
			string n = N(path);
			Buffer b;
			if (!All.TryGetValue(n, out b))
			{
				b = new Buffer();
				b.Path = n;
				b.Text = File.Exists(n) ? File.ReadAllText(n).Replace("\r", "") : "";
				All[n] = b;
			}
			return b;
		}

		// Replaces len chars at pos; points after the range move with the text.
		public void Replace(int pos, int len, string s)
		{
			s = s.Replace("\r", "");
			Text = Text.Substring(0, pos) + s + Text.Substring(pos + len);
			foreach (PointImpl p in Points)
			{
				if (p.Off <= pos)
					continue;
				if (p.Off >= pos + len)
					p.Off += s.Length - len;
				else
					p.Off = pos;
			}
			Version++;
			// Every edit made through this stub is written straight to disk, unlike Visual Studio,
			// where edits stay in the open buffer until the document is saved; so Saved reads true
			// again after any such edit, though typing in the text box does not write the file.
			File.WriteAllText(Path, Text);
			if (Doc != null)
				Doc.Refresh();
		}

		public PointImpl Point(int off)
		{
			PointImpl p = new PointImpl(this, Math.Max(0, Math.Min(off, Text.Length)));
			Points.Add(p);
			return p;
		}

		public int LineStart(int off) { return off <= 0 ? 0 : Text.LastIndexOf('\n', off - 1) + 1; }
		public int LineEnd(int off) { int i = Text.IndexOf('\n', off); return i < 0 ? Text.Length : i; }
		public int LineOf(int off) { int n = 1; for (int i = 0; i < off && i < Text.Length; i++) if (Text[i] == '\n') n++; return n; }
		public int OffOfLine(int line)
		{
			int off = 0;
			for (int l = 1; l < line; l++)
			{
				int i = Text.IndexOf('\n', off);
				if (i < 0) return Text.Length;
				off = i + 1;
			}
			return off;
		}
	}

	public class PointImpl : Impl
	{
		public Buffer B;
		public int Off;
		public PointImpl(Buffer b, int off) { B = b; Off = off; }
		public override string Ifaces { get { return "TextPoint EditPoint EditPoint2 VirtualPoint"; } }

		static int OffOf(object o) { return U<PointImpl>(o).Off; }
		int To(object pointOrCount)
		{
			PointImpl p = U<PointImpl>(pointOrCount);
			return p != null ? p.Off : Math.Min(B.Text.Length, Off + Convert.ToInt32(pointOrCount));
		}

		public int AbsoluteCharOffset { get { return Off + 1; } }
		public int Line { get { return B.LineOf(Off); } }
		public int LineCharOffset { get { return Off - B.LineStart(Off) + 1; } }
		public int DisplayColumn { get { return LineCharOffset; } }
		public int VirtualCharOffset { get { return LineCharOffset; } }
		public int LineLength { get { return B.LineEnd(Off) - B.LineStart(Off); } }
		public bool AtStartOfDocument { get { return Off == 0; } }
		public bool AtEndOfDocument { get { return Off >= B.Text.Length; } }
		public bool AtStartOfLine { get { return Off == B.LineStart(Off); } }
		public bool AtEndOfLine { get { return Off == B.LineEnd(Off); } }
		public object Parent { get { return B.Doc == null ? null : B.Doc.TextDoc; } }
		public object DTE { get { return Host.Dte; } }
		public object CreateEditPoint() { return B.Point(Off); }
		public object CreateEditPoint(object p) { return B.Point(p == null ? Off : OffOf(p)); }
		public void MoveToAbsoluteOffset(int off) { Off = Math.Max(0, Math.Min(B.Text.Length, off - 1)); }
		public void MoveToPoint(object p) { Off = OffOf(p); }
		public void MoveToLineAndOffset(int line, int col) { Off = Math.Min(B.Text.Length, B.OffOfLine(line) + col - 1); }
		public void StartOfDocument() { Off = 0; }
		public void EndOfDocument() { Off = B.Text.Length; }
		public void StartOfLine() { Off = B.LineStart(Off); }
		public void EndOfLine() { Off = B.LineEnd(Off); }
		public void LineDown(int n) { for (int i = 0; i < n; i++) Off = Math.Min(B.Text.Length, B.LineEnd(Off) + 1); }
		public void LineUp(int n) { for (int i = 0; i < n; i++) Off = B.LineStart(Math.Max(0, B.LineStart(Off) - 1)); }
		public void CharLeft(int n) { Off = Math.Max(0, Off - n); }
		public void CharRight(int n) { Off = Math.Min(B.Text.Length, Off + n); }
		public bool EqualTo(object p) { return OffOf(p) == Off; }
		public bool LessThan(object p) { return Off < OffOf(p); }
		public bool GreaterThan(object p) { return Off > OffOf(p); }

		public string GetText(object pointOrCount)
		{
			int e = To(pointOrCount);
			int a = Math.Min(Off, e), b = Math.Max(Off, e);
			return B.Text.Substring(a, b - a);
		}
		public string GetLines(int start, int end)
		{
			int a = B.OffOfLine(start), b = B.OffOfLine(end);
			return B.Text.Substring(a, Math.Max(0, b - a));
		}
		public void Insert(string s)
		{
			int at = Off;
			B.Replace(at, 0, s);
			Off = at + s.Replace("\r", "").Length;
		}
		public void Delete(object pointOrCount)
		{
			int e = To(pointOrCount);
			int a = Math.Min(Off, e), b = Math.Max(Off, e);
			B.Replace(a, b - a, "");
			Off = a;
		}
		/// <summary>
		/// The flags argument is ignored here; Visual Studio uses it for options such as keeping
		/// markers, normalizing newlines or autoformatting the new text.
		/// </summary>
		public void ReplaceText(object pointOrCount, string s, int flags)
		{
			int e = To(pointOrCount);
			int a = Math.Min(Off, e), b = Math.Max(Off, e);
			B.Replace(a, b - a, s);
			Off = a;
		}

		// vsFindOptionsRegularExpression (8) takes the pattern as a .NET regular expression
		// with ^ and $ at line ends; vsFindOptionsMatchCase (2) makes it case-sensitive.
		public bool FindPattern(string pattern, int options, ref object end, ref object tags)
		{
			if ((options & (int)vsFindOptions.vsFindOptionsRegularExpression) == 0)
				pattern = Regex.Escape(pattern);
			RegexOptions ro = RegexOptions.Multiline;
			if ((options & (int)vsFindOptions.vsFindOptionsMatchCase) == 0)
				ro |= RegexOptions.IgnoreCase;
			Match m = new Regex(pattern, ro).Match(B.Text, Off);
			if (!m.Success)
				return false;
			Off = m.Index;
			end = B.Point(m.Index + m.Length);
			return true;
		}
		public bool FindPattern(string pattern, int options) { object e = null, t = null; return FindPattern(pattern, options, ref e, ref t); }

		/// <summary>
		/// Both arguments are ignored and true is always returned; Visual Studio uses them to
		/// choose how the text is brought into view.
		/// </summary>
		public bool TryToShow(object how, object pointOrCount)
		{
			if (B.Doc == null)
				Host.OpenDoc(B.Path);
			B.Doc.Select(Off, Off);
			return true;
		}
	}

	public class DocImpl : Impl
	{
		public Buffer B;
		public WindowImpl Window;
		public TextBox Box;
		public TextDocImpl TextDoc;
		public SelectionImpl Sel;
		public ItemImpl Item;
		bool updating;
		public override string Ifaces { get { return "Document _Document Document2"; } }

		public DocImpl(Buffer b, TextBox box)
		{
			B = b;
			Box = box;
			b.Doc = this;
			TextDoc = new TextDocImpl(this);
			Sel = new SelectionImpl(this);
			Box.Text = b.Text.Replace("\n", "\r\n");
			Box.TextChanged += delegate
			{
				if (updating) return;
				B.Text = Box.Text.Replace("\r", "");
				B.Version++;
			};
		}

		public void Refresh()
		{
			Host.Ui(delegate
			{
				updating = true;
				int s = Box.SelectionStart;
				Box.Text = B.Text.Replace("\n", "\r\n");
				Box.SelectionStart = Math.Min(s, Box.TextLength);
				updating = false;
			});
		}

		public string Name { get { return System.IO.Path.GetFileName(B.Path); } }
		public string Path { get { return Buffer.W(System.IO.Path.GetDirectoryName(B.Path)) + "\\"; } }
		public string FullName { get { return Buffer.W(B.Path); } }
		public string Kind { get { return "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}"; } }
		public string Type { get { return "Text"; } }
		public string Language { get { return "C/C++"; } }
		/// <summary>
		/// Fixed at false in this stub, whereas Visual Studio reports whether the file is actually
		/// read-only.
		/// </summary>
		public bool ReadOnly { get { return false; } }
		public bool Saved { get { return System.IO.File.Exists(B.Path) && System.IO.File.ReadAllText(B.Path).Replace("\r", "") == B.Text; } }
		public object Selection { get { return Sel; } }
		public object ActiveWindow { get { return Window; } }
		public object ProjectItem { get { return Item; } }
		public object DTE { get { return Host.Dte; } }
		public object Object(string kind) { return TextDoc; }
		public void Activate() { Window.Activate(); }
		/// <summary>
		/// The name argument is ignored and success is always reported; Visual Studio's
		/// Document.Save writes to the given file name when one is passed.
		/// </summary>
		public object Save(string name) { Host.SaveDoc(this); return vsSaveStatus.vsSaveSucceeded; }

		// Buffer offset <-> text box index through line and column, whatever the box counts for a line end.
		public int BoxIndex(int off)
		{
			int line = B.LineOf(off) - 1;
			return Box.GetFirstCharIndexFromLine(line) + (off - B.LineStart(off));
		}
		public int BufOff(int idx)
		{
			int line = Box.GetLineFromCharIndex(idx);
			// Mono counts this line from 1, Windows Forms from 0.
			while (line > 0 && (Box.GetFirstCharIndexFromLine(line) < 0 || Box.GetFirstCharIndexFromLine(line) > idx)) line--;
			int col = idx - Box.GetFirstCharIndexFromLine(line);
			return Math.Min(B.Text.Length, B.OffOfLine(line + 1) + col);
		}
		public void Select(int anchor, int active)
		{
			Host.Ui(delegate
			{
				Window.Activate();
				int a = BoxIndex(Math.Min(anchor, active)), b = BoxIndex(Math.Max(anchor, active));
				Box.Select(a, b - a);
				Box.ScrollToCaret();
			});
		}
	}

	public class TextDocImpl : Impl
	{
		DocImpl D;
		public TextDocImpl(DocImpl d) { D = d; }
		public override string Ifaces { get { return "TextDocument"; } }
		public object StartPoint { get { return D.B.Point(0); } }
		public object EndPoint { get { return D.B.Point(D.B.Text.Length); } }
		public object Selection { get { return D.Sel; } }
		public object Parent { get { return D; } }
		public object DTE { get { return Host.Dte; } }
		public object CreateEditPoint(object p) { return D.B.Point(p == null ? 0 : U<PointImpl>(p).Off); }
	}

	public class SelectionImpl : Impl
	{
		DocImpl D;
		public SelectionImpl(DocImpl d) { D = d; }
		public override string Ifaces { get { return "TextSelection"; } }
		int Start { get { return D.BufOff(D.Box.SelectionStart); } }
		int End { get { return D.BufOff(D.Box.SelectionStart + D.Box.SelectionLength); } }
		public object ActivePoint { get { return D.B.Point(End); } }
		public object AnchorPoint { get { return D.B.Point(Start); } }
		public object TopPoint { get { return D.B.Point(Start); } }
		public object BottomPoint { get { return D.B.Point(End); } }
		public string Text { get { return D.B.Text.Substring(Start, End - Start); } }
		public bool IsEmpty { get { return Start == End; } }
		public int CurrentLine { get { return D.B.LineOf(End); } }
		public int CurrentColumn { get { return End - D.B.LineStart(End) + 1; } }
		public object Parent { get { return D.TextDoc; } }
		public object DTE { get { return Host.Dte; } }
		public void MoveToPoint(object p, bool extend) { Move(U<PointImpl>(p).Off, extend); }
		public void MoveToAbsoluteOffset(int off, bool extend) { Move(off - 1, extend); }
		public void MoveToLineAndOffset(int line, int col, bool extend) { Move(D.B.OffOfLine(line) + col - 1, extend); }
		public void GotoLine(int line, bool select) { int a = D.B.OffOfLine(line); D.Select(a, select ? D.B.LineEnd(a) : a); }
		public void SelectLine() { int a = D.B.LineStart(End); D.Select(a, Math.Min(D.B.Text.Length, D.B.LineEnd(a) + 1)); }
		/// <summary>
		/// The how argument is ignored, so this always moves to the first column, unlike Visual
		/// Studio, which can also stop at the first non-blank character.
		/// </summary>
		public void StartOfLine(object how, bool extend) { Move(D.B.LineStart(End), extend); }
		public void EndOfLine(bool extend) { Move(D.B.LineEnd(End), extend); }
		public void WordLeft(bool extend, int count)
		{
			int o = End;
			for (int i = 0; i < count; i++)
			{
				while (o > 0 && !IsWord(D.B.Text[o - 1])) o--;
				while (o > 0 && IsWord(D.B.Text[o - 1])) o--;
			}
			Move(o, extend);
		}
		public void WordRight(bool extend, int count)
		{
			int o = End;
			for (int i = 0; i < count; i++)
			{
				while (o < D.B.Text.Length && IsWord(D.B.Text[o])) o++;
				while (o < D.B.Text.Length && D.B.Text[o] == ' ') o++;
			}
			Move(o, extend);
		}
		static bool IsWord(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
		void Move(int off, bool extend)
		{
			off = Math.Max(0, Math.Min(D.B.Text.Length, off));
			int anchor = extend ? Start : off;
			int a = D.BoxIndex(Math.Min(anchor, off)), b = D.BoxIndex(Math.Max(anchor, off));
			D.Box.Select(a, b - a);
		}
		/// <summary>
		/// The how argument is ignored here; Visual Studio uses these insert flags to decide
		/// whether the selection afterwards contains the new text or collapses to its start or end.
		/// </summary>
		public void Insert(string s, int how)
		{
			int a = Start;
			D.B.Replace(a, End - a, s);
		}
	}
}
