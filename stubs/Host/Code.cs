// Stand-in for the Visual C++ code model (Microsoft.VisualStudio.VCCodeModel and the EnvDTE code
// model interfaces it answers to): a small parser over the C++ text of the solution's files that
// finds classes, their bases and member functions, and writes new functions back into the text.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EnvDTE;

namespace ArxHost
{
	public class CppFile
	{
		public Buffer B;
		public ProjectImpl Project;
		public ItemImpl Item;
		int parsed = -1;
		public Dictionary<string, ClassEl> ByName = new Dictionary<string, ClassEl>();
		public List<ClassEl> Classes = new List<ClassEl>();

		public CppFile(Buffer b, ProjectImpl p, ItemImpl item) { B = b; Project = p; Item = item; }

		public void Synchronize() { parsed = -1; Parse(); }

		// Comments, strings and preprocessor lines become blanks, so offsets stay those of the text.
		public static string Strip(string t)
		{
			StringBuilder s = new StringBuilder(t);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
					for (; i < s.Length && s[i] != '\n'; i++) s[i] = ' ';
				else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
				{
					int e = t.IndexOf("*/", i + 2);
					e = e < 0 ? s.Length : e + 2;
					for (; i < e; i++) if (s[i] != '\n') s[i] = ' ';
					i--;
				}
				else if (c == '#' && (i == 0 || t.LastIndexOf('\n', i - 1) < 0 || t.Substring(t.LastIndexOf('\n', i - 1) + 1, i - t.LastIndexOf('\n', i - 1) - 1).Trim() == ""))
					for (; i < s.Length && s[i] != '\n'; i++) s[i] = ' ';
				else if (c == '"' || c == '\'')
				{
					for (i++; i < s.Length && s[i] != c && s[i] != '\n'; i++)
					{
						if (s[i] == '\\') { s[i] = ' '; i++; }
						if (i < s.Length) s[i] = ' ';
					}
				}
			}
			return s.ToString();
		}

		public static int Close(string s, int open)
		{
			char o = s[open], c = o == '{' ? '}' : ')';
			int depth = 0;
			for (int i = open; i < s.Length; i++)
			{
				if (s[i] == o) depth++;
				else if (s[i] == c && --depth == 0) return i;
			}
			return s.Length - 1;
		}

		static Regex classRx = new Regex(@"\b(class|struct)\s+(?:\w+\s+)*?(\w+)\s*(?::([^{;()]*))?\{");

		public void Parse()
		{
			if (parsed == B.Version)
				return;
			parsed = B.Version;
			string s = Strip(B.Text);
			Classes.Clear();
			foreach (Match m in classRx.Matches(s))
			{
				string name = m.Groups[2].Value;
				ClassEl c;
				if (!ByName.TryGetValue(name, out c))
				{
					c = new ClassEl(this, name);
					ByName[name] = c;
				}
				int open = m.Index + m.Length - 1;
				int close = Close(s, open);
				c.Start = B.Point(m.Index);
				c.End = B.Point(Math.Min(B.Text.Length, close + 1));
				c.CloseBrace = close;
				c.Bases.Clear();
				foreach (string b in m.Groups[3].Value.Split(','))
				{
					string[] w = b.Trim().Split(new char[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (w.Length == 0) continue;
					BaseEl be = new BaseEl(c, w[w.Length - 1]);
					be.Access = Array.IndexOf(w, "public") >= 0 ? vsCMAccess.vsCMAccessPublic : Array.IndexOf(w, "protected") >= 0 ? vsCMAccess.vsCMAccessProtected : vsCMAccess.vsCMAccessPrivate;
					be.Start = B.Point(m.Groups[3].Index);
					c.Bases.Add(be);
				}
				c.Funcs.Clear();
				ParseBody(s, c, open, close, m.Groups[1].Value == "struct" ? vsCMAccess.vsCMAccessPublic : vsCMAccess.vsCMAccessPrivate);
				Classes.Add(c);
			}
		}

		void ParseBody(string s, ClassEl c, int open, int close, vsCMAccess access)
		{
			int st = open + 1;
			for (int i = open + 1; i < close; i++)
			{
				char ch = s[i];
				if (ch == '(')
					i = Close(s, i);
				else if (ch == ';')
				{
					Member(s, c, st, i + 1, -1, access);
					st = i + 1;
				}
				else if (ch == '{')
				{
					int e = Close(s, i);
					Member(s, c, st, e + 1, i, access);
					i = e;
					if (i + 1 < close && s.Substring(i + 1).TrimStart().StartsWith(";"))
						i = s.IndexOf(';', i + 1);
					st = i + 1;
				}
				else if (ch == ':' && s[i + 1] != ':' && s[i - 1] != ':')
				{
					string label = s.Substring(st, i - st).Trim();
					if (label == "public") { access = vsCMAccess.vsCMAccessPublic; st = i + 1; }
					else if (label == "protected") { access = vsCMAccess.vsCMAccessProtected; st = i + 1; }
					else if (label == "private") { access = vsCMAccess.vsCMAccessPrivate; st = i + 1; }
				}
			}
		}

		static Regex nameRx = new Regex(@"(~?\w+)\s*$");

		void Member(string s, ClassEl c, int st, int end, int body, vsCMAccess access)
		{
			while (st < end && char.IsWhiteSpace(s[st])) st++;
			int stop = body >= 0 ? body : end;
			string decl = s.Substring(st, stop - st);
			int par = decl.IndexOf('(');
			if (par < 0 || Regex.IsMatch(decl, @"^(typedef|friend|using|enum)\b"))
				return;
			Match nm = nameRx.Match(decl.Substring(0, par));
			if (!nm.Success)
				return;
			FuncEl f = new FuncEl(c);
			f.name = nm.Groups[1].Value;
			f.access = access;
			List<string> words = new List<string>(decl.Substring(0, nm.Index).Split(new char[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			f.virt = words.Remove("virtual");
			bool isStatic = words.Remove("static");
			words.Remove("inline");
			words.Remove("explicit");
			f.type = Norm(string.Join(" ", words.ToArray()));
			int pclose = Close(decl, par);
			f.SetParams(decl.Substring(par + 1, pclose - par - 1));
			string after = decl.Substring(pclose + 1);
			f.isConst = Regex.IsMatch(after, @"^\s*const\b");
			f.declText = Norm((isStatic ? "static " : "") + (f.virt ? "virtual " : "") + decl.Substring(nm.Index, pclose + 1 - nm.Index).Insert(0, f.type == "" ? "" : f.type + " ") + (f.isConst ? " const" : ""));
			f.ds = B.Point(st);
			f.de = B.Point(end);
			c.Funcs.Add(f);
		}

		public static string Norm(string t)
		{
			t = Regex.Replace(t.Trim(), @"\s+", " ");
			return Regex.Replace(t, @"\s*([*&]+)\s*", "$1 ").Trim();
		}
	}

	public class ClassEl : Impl
	{
		public override string Ifaces { get { return "CodeElement CodeElement2 CodeType CodeClass CodeClass2 VCCodeElement VCCodeClass"; } }
		public CppFile F;
		public string Name;
		public PointImpl Start, End;
		public int CloseBrace;
		public List<BaseEl> Bases = new List<BaseEl>();
		public List<FuncEl> Funcs = new List<FuncEl>();
		public ClassEl(CppFile f, string name) { F = f; Name = name; }

		public string FullName { get { return Name; } }
		public vsCMElement Kind { get { return vsCMElement.vsCMElementClass; } }
		public string File { get { return Buffer.W(F.B.Path); } }
		public object Project { get { return F.Project; } }
		public object ProjectItem { get { return F.Item; } }
		public object Parent { get { return F.Item == null ? null : F.Item.FileCodeModel; } }
		public object DTE { get { return Host.Dte; } }
		public string Language { get { return CodeModelLanguageConstants.vsCMLanguageVC; } }
		public bool IsCodeType { get { return true; } }
		public vsCMAccess Access { get { return vsCMAccess.vsCMAccessPublic; } }
		public object StartPoint { get { F.Parse(); return Start; } }
		public object EndPoint { get { F.Parse(); return End; } }
		public object get_Bases() { F.Parse(); return new Coll("CodeElements VCCodeElements", Bases); }
		public object get_Functions() { F.Parse(); return new Coll("CodeElements VCCodeElements", Funcs); }
		public object get_Members() { return get_Functions(); }
		public object get_Children()
		{
			F.Parse();
			Coll c = new Coll("CodeElements VCCodeElements", Bases);
			c.Items.AddRange(Funcs.ToArray());
			return c;
		}

		// Writes the declaration before the class's closing brace and, when Location names
		// another file, the definition with its body at that file's end; else the function is
		// written inline in the class body.
		public object AddFunction(string name, object kind, object type, object position, object access, object location)
		{
			F.Parse();
			FuncEl f = new FuncEl(this);
			f.name = name;
			f.type = Convert.ToString(type);
			int k = Convert.ToInt32(kind);
			f.virt = (k & (int)vsCMFunction.vsCMFunctionVirtual) != 0;
			if (f.type.StartsWith("virtual ")) { f.virt = true; f.type = f.type.Substring(8); }
			f.access = (vsCMAccess)Convert.ToInt32(access);
			string loc = location as string;
			f.inline = loc == null || loc == "" || Buffer.N(loc) == F.B.Path;
			f.added = true;
			string s = F.B.Text;
			int pos = CloseBrace;
			int ls = F.B.LineStart(pos);
			if (s.Substring(ls, pos - ls).Trim() == "")
				pos = ls;
			string decl = f.RenderDecl();
			if (pos != ls) decl = "\n" + decl;
			F.B.Replace(pos, 0, decl);
			f.ds = F.B.Point(pos);
			f.de = F.B.Point(pos + decl.Length);
			if (!f.inline)
			{
				f.defBuf = Buffer.Get(loc);
				int e = f.defBuf.Text.Length;
				string def = f.RenderDef();
				if (e > 0 && f.defBuf.Text[e - 1] != '\n') def = "\n" + def;
				f.defBuf.Replace(e, 0, def);
				f.fs = f.defBuf.Point(e);
				f.fe = f.defBuf.Point(e + def.Length);
			}
			Console.WriteLine("ArxHost: AddFunction " + Name + "::" + name + (f.inline ? " inline in " + F.B.Path : " in " + F.B.Path + " and " + f.defBuf.Path));
			return f;
		}
	}

	public class BaseEl : Impl
	{
		public override string Ifaces { get { return "CodeElement CodeElement2 VCCodeElement VCCodeBase"; } }
		public ClassEl Owner;
		public string Name;
		public vsCMAccess Access;
		public PointImpl Start;
		public BaseEl(ClassEl owner, string name) { Owner = owner; Name = name; }
		public string FullName { get { return Name; } }
		public vsCMElement Kind { get { return vsCMElement.vsCMElementVCBase; } }
		public object Class { get { return Host.FindClass(Name); } }
		public string File { get { return Owner.File; } }
		public object Project { get { return Owner.F.Project; } }
		public object ProjectItem { get { return Owner.F.Item; } }
		public object Parent { get { return Owner; } }
		public object DTE { get { return Host.Dte; } }
		public object Children { get { return new Coll("CodeElements VCCodeElements"); } }
		public object StartPoint { get { return Start; } }
		public object EndPoint { get { return Start; } }
	}

	public class ParamEl : Impl
	{
		public override string Ifaces { get { return "CodeElement CodeElement2 CodeParameter VCCodeElement VCCodeParameter"; } }
		public string Name;
		public string TypeString;
		public FuncEl Owner;
		public string FullName { get { return Name; } }
		public vsCMElement Kind { get { return vsCMElement.vsCMElementParameter; } }
		public object Parent { get { return Owner; } }
		public string File { get { return Owner.File; } }
		public object DTE { get { return Host.Dte; } }
	}

	public class FuncEl : Impl
	{
		public override string Ifaces { get { return "CodeElement CodeElement2 CodeFunction CodeFunction2 VCCodeElement VCCodeFunction"; } }
		public ClassEl Cls;
		public string name, type = "", declText = "", comment = "", body = "";
		public bool virt, isConst, inline, added;
		public vsCMAccess access;
		public List<ParamEl> ps = new List<ParamEl>();
		public PointImpl ds, de, fs, fe;
		public Buffer defBuf;
		public FuncEl(ClassEl c) { Cls = c; }

		static string[] quals = { "", "const", "unsigned", "signed", "long", "short", "struct", "class", "volatile" };
		public void SetParams(string text)
		{
			ps.Clear();
			text = text.Trim();
			if (text == "" || text == "void")
				return;
			int depth = 0, st = 0;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && (text[i] == '(' || text[i] == '<')) depth++;
				else if (i < text.Length && (text[i] == ')' || text[i] == '>')) depth--;
				else if (i == text.Length || (text[i] == ',' && depth == 0))
				{
					string p = text.Substring(st, i - st);
					int eq = p.IndexOf('=');
					if (eq >= 0) p = p.Substring(0, eq);
					p = CppFile.Norm(p);
					ParamEl pe = new ParamEl();
					pe.Owner = this;
					pe.Name = "";
					pe.TypeString = p;
					Match m = Regex.Match(p, @"^(.*?)\s*\b(\w+)$");
					if (m.Success && Array.IndexOf(quals, m.Groups[1].Value.Trim()) < 0 && !m.Groups[1].Value.EndsWith("::"))
					{
						pe.Name = m.Groups[2].Value;
						pe.TypeString = CppFile.Norm(m.Groups[1].Value);
					}
					ps.Add(pe);
					st = i + 1;
				}
			}
		}

		public string Name
		{
			get { return name; }
			set
			{
				string old = name;
				name = value;
				if (added) { Update(); return; }
				Buffer b = Cls.F.B;
				string d = b.Text.Substring(ds.Off, de.Off - ds.Off);
				b.Replace(ds.Off, de.Off - ds.Off, new Regex(@"\b" + Regex.Escape(old) + @"\b").Replace(d, value, 1));
				foreach (CppFile f in Host.AllFiles())
				{
					string t = f.B.Text;
					string n = Regex.Replace(t, @"\b" + Regex.Escape(Cls.Name) + @"\s*::\s*" + Regex.Escape(old) + @"\b", Cls.Name + "::" + value);
					if (n != t) f.B.Replace(0, t.Length, n);
				}
			}
		}
		public string FullName { get { return Cls.Name + "::" + name; } }
		public vsCMElement Kind { get { return vsCMElement.vsCMElementFunction; } }
		public vsCMFunction FunctionKind
		{
			get
			{
				if (name == Cls.Name) return vsCMFunction.vsCMFunctionConstructor;
				if (name == "~" + Cls.Name) return vsCMFunction.vsCMFunctionDestructor;
				return vsCMFunction.vsCMFunctionFunction;
			}
		}
		public bool IsVirtual { get { return virt; } }
		public vsCMAccess Access { get { return access; } }
		public string TypeString { get { return type; } }
		public object Type { get { return null; } }
		public string DeclarationText { get { return added ? Sig(true) : declText; } }
		public string File { get { return Cls.File; } }
		public object Project { get { return Cls.F.Project; } }
		public object ProjectItem { get { return Cls.F.Item; } }
		public object Parent { get { return Cls; } }
		public object DTE { get { return Host.Dte; } }
		public string Language { get { return CodeModelLanguageConstants.vsCMLanguageVC; } }
		public object StartPoint { get { return ds; } }
		public object EndPoint { get { return de; } }
		public object Children { get { return get_Parameters(); } }
		public object get_Parameters() { return new Coll("CodeElements VCCodeElements", ps); }
		public bool IsConstant { get { return isConst; } set { isConst = value; Update(); } }
		public string BodyText { get { return body; } set { body = value; Update(); } }
		public string Comment
		{
			get { return comment; }
			set
			{
				comment = value;
				if (added) { Update(); return; }
				Buffer b = Cls.F.B;
				int ls = b.LineStart(ds.Off);
				string indent = b.Text.Substring(ls, ds.Off - ls);
				b.Replace(ls, 0, indent + "// " + value + "\n");
			}
		}

		public object AddParameter(string pname, object ptype, object position)
		{
			ParamEl p = new ParamEl();
			p.Owner = this;
			p.Name = pname;
			p.TypeString = CppFile.Norm(Convert.ToString(ptype));
			ps.Add(p);
			Update();
			return p;
		}

		// vsCMPrototype flags: 1 full name, 2 no name, 4 class name, 8 parameter types,
		// 16 parameter names, 64 return type.
		public string get_Prototype(int flags)
		{
			StringBuilder s = new StringBuilder();
			if ((flags & 64) != 0 && type != "") s.Append(type + " ");
			if ((flags & 2) == 0)
			{
				if ((flags & 5) != 0) s.Append(Cls.Name + "::");
				s.Append(name);
			}
			List<string> a = new List<string>();
			foreach (ParamEl p in ps)
			{
				string t = ((flags & 8) != 0 ? p.TypeString : "") + ((flags & 16) != 0 && p.Name != "" ? " " + p.Name : "");
				a.Add(t.Trim());
			}
			s.Append(" (" + string.Join(", ", a.ToArray()) + ")");
			if (isConst) s.Append(" const");
			return s.ToString();
		}

		string Params()
		{
			List<string> a = new List<string>();
			foreach (ParamEl p in ps) a.Add(CppFile.Norm(p.TypeString + " " + p.Name));
			return string.Join(", ", a.ToArray());
		}
		string Sig(bool inClass)
		{
			string t = type;
			if (!inClass && t.StartsWith("static ")) t = t.Substring(7);
			return (inClass && virt ? "virtual " : "") + t + " " + (inClass ? "" : Cls.Name + "::") + name + " (" + Params() + ")" + (isConst ? " const" : "");
		}
		static string Indent(string text, string tab)
		{
			StringBuilder s = new StringBuilder();
			foreach (string l in text.Replace("\r", "").TrimEnd('\n').Split('\n'))
				s.Append(l == "" ? "\n" : tab + (l.StartsWith("\t") ? l.Substring(1) : l) + "\n");
			return s.ToString();
		}
		public string RenderDecl()
		{
			string acc = access == vsCMAccess.vsCMAccessProtected ? "protected" : access == vsCMAccess.vsCMAccessPrivate ? "private" : "public";
			string c = comment == "" ? "" : "\t// " + comment + "\n";
			if (inline)
				return acc + ":\n" + c + "\t" + Sig(true) + " {\n" + (body == "" ? "" : Indent(body, "\t\t")) + "\t}\n\n";
			return acc + ":\n" + c + "\t" + Sig(true) + " ;\n";
		}
		public string RenderDef()
		{
			return "\n" + (comment == "" ? "" : "// " + comment + "\n") + Sig(false) + " {\n" + (body == "" ? "" : Indent(body, "\t")) + "}\n";
		}
		void Update()
		{
			if (!added) return;
			Cls.F.B.Replace(ds.Off, de.Off - ds.Off, (ds.Off > 0 && Cls.F.B.Text[ds.Off - 1] != '\n' ? "\n" : "") + RenderDecl());
			if (defBuf != null)
				defBuf.Replace(fs.Off, fe.Off - fs.Off, RenderDef());
		}
	}

	public class CodeModelImpl : Impl
	{
		public override string Ifaces { get { return "CodeModel CodeModel2 VCCodeModel"; } }
		public ProjectImpl Project;
		public CodeModelImpl(ProjectImpl p) { Project = p; }
		public object Parent { get { return Project; } }
		public object DTE { get { return Host.Dte; } }
		public string Language { get { return CodeModelLanguageConstants.vsCMLanguageVC; } }
		public object CodeElements
		{
			get
			{
				Coll c = new Coll("CodeElements VCCodeElements");
				foreach (CppFile f in Project.Files) { f.Parse(); c.Items.AddRange(f.Classes.ToArray()); }
				return c;
			}
		}
		public object CodeElementFromFullName(string full)
		{
			Coll c = new Coll("CodeElements VCCodeElements");
			int i = full.LastIndexOf("::");
			ClassEl cls = Host.FindClass(i < 0 ? full : full.Substring(0, i));
			if (cls != null && i < 0)
				c.Items.Add(cls);
			else if (cls != null)
			{
				cls.F.Parse();
				foreach (FuncEl f in cls.Funcs)
					if (f.name == full.Substring(i + 2)) c.Items.Add(f);
			}
			return c;
		}
		public object CodeTypeFromFullName(string full) { return Host.FindClass(full); }
	}

	public class FileCodeModelImpl : Impl
	{
		public override string Ifaces { get { return "FileCodeModel FileCodeModel2 VCFileCodeModel"; } }
		public CppFile F;
		public FileCodeModelImpl(CppFile f) { F = f; }
		public object Parent { get { return F.Item; } }
		public object DTE { get { return Host.Dte; } }
		public object Classes { get { F.Parse(); return new Coll("CodeElements VCCodeElements", F.Classes); } }
		public object CodeElements { get { return Classes; } }
		public object StartPoint { get { return F.B.Point(0); } }
		public object EndPoint { get { return F.B.Point(F.B.Text.Length); } }
		public void Synchronize() { F.Synchronize(); }
	}
}
