// Stand-in for the COM objects that Visual Studio hands to an add-in: a RealProxy that answers an
// interface call with the member of the same name on a plain object (Impl). Only the members
// that the add-in calls exist; any other call is reported on stderr and throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ArxHost
{
	public class Impl
	{
		object proxy;
		// Space separated interface names this object may be cast to.
		public virtual string Ifaces { get { return ""; } }
		public Dictionary<string, Delegate> Handlers = new Dictionary<string, Delegate>();

		public object P
		{
			get
			{
				if (proxy == null)
					proxy = new Stub(this).GetTransparentProxy();
				return proxy;
			}
		}

		public static object Px(object o)
		{
			Impl i = o as Impl;
			return i == null ? o : i.P;
		}

		public static T U<T>(object o) where T : class
		{
			if (o == null)
				return null;
			if (RemotingServices.IsTransparentProxy(o))
			{
				Stub s = RemotingServices.GetRealProxy(o) as Stub;
				if (s != null)
					return s.Target as T;
			}
			return o as T;
		}

		// Calls the handlers added through add_<name> (event interfaces).
		public void Fire(string name, params object[] args)
		{
			Delegate d;
			if (!Handlers.TryGetValue(name, out d) || d == null)
				return;
			foreach (Delegate h in d.GetInvocationList())
			{
				try { h.DynamicInvoke(args); }
				catch (Exception e) { Console.Error.WriteLine("ArxHost: " + name + " handler: " + (e.InnerException ?? e)); }
			}
		}
	}

	public class Stub : RealProxy, IRemotingTypeInfo
	{
		public Impl Target;

		public Stub(Impl target) : base(typeof(MarshalByRefObject))
		{
			Target = target;
		}

		public string TypeName
		{
			get { return Target.GetType().FullName; }
			set { }
		}

		public bool CanCastTo(Type t, object o)
		{
			if (t == typeof(object) || t == typeof(MarshalByRefObject))
				return true;
			if (t == typeof(IEnumerable))
				return Target.GetType().GetMethod("GetEnumerator") != null;
			return (" " + Target.Ifaces + " ").Contains(" " + t.Name + " ");
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage mc = (IMethodCallMessage)msg;
			string name = mc.MethodName;
			object[] args = mc.Args;
			try
			{
				object ret = Call(mc, name, args);
				MethodInfo mi = mc.MethodBase as MethodInfo;
				if (mi != null)
					ret = Fit(ret, mi.ReturnType);
				ParameterInfo[] ps = mc.MethodBase.GetParameters();
				for (int i = 0; i < args.Length && i < ps.Length; i++)
				{
					if (ps[i].ParameterType.IsByRef)
						args[i] = Fit(args[i], ps[i].ParameterType.GetElementType());
				}
				return new ReturnMessage(ret, args, args.Length, mc.LogicalCallContext, mc);
			}
			catch (TargetInvocationException e)
			{
				return new ReturnMessage(e.InnerException, mc);
			}
			catch (Exception e)
			{
				return new ReturnMessage(e, mc);
			}
		}

		static object Fit(object ret, Type t)
		{
			ret = Impl.Px(ret);
			if (ret == null || t == typeof(void))
				return ret;
			if (t.IsEnum && !(t.IsInstanceOfType(ret)))
				return Enum.ToObject(t, Convert.ToInt32(ret));
			if (t.IsPrimitive && ret.GetType() != t)
				return Convert.ChangeType(ret, t);
			return ret;
		}

		object Call(IMethodCallMessage mc, string name, object[] args)
		{
			if (mc.MethodBase.DeclaringType == typeof(object) || mc.MethodBase.DeclaringType == typeof(MarshalByRefObject))
			{
				switch (name)
				{
					case "Equals": return args[0] != null && Impl.U<Impl>(args[0]) == Target;
					case "GetHashCode": return Target.GetHashCode();
					case "ToString": return Target.ToString();
					// Returns MarshalByRefObject, whereas a real Visual Studio object reached
					// through COM reports System.__ComObject.
					case "GetType": return typeof(MarshalByRefObject);
				}
			}
			Type tt = Target.GetType();
			foreach (MethodInfo m in tt.GetMethods())
			{
				if (m.Name == name && m.GetParameters().Length == args.Length)
					return m.Invoke(Target, args);
			}
			if (name.StartsWith("get_") && args.Length == 0)
			{
				string p = name.Substring(4);
				FieldInfo f = tt.GetField(p);
				if (f != null)
					return f.GetValue(Target);
				PropertyInfo pi = tt.GetProperty(p);
				if (pi != null)
					return pi.GetValue(Target, null);
			}
			if (name.StartsWith("set_") && args.Length == 1)
			{
				FieldInfo f = tt.GetField(name.Substring(4));
				if (f != null)
				{
					f.SetValue(Target, args[0]);
					return null;
				}
			}
			if (name.StartsWith("add_") && args.Length == 1)
			{
				string ev = name.Substring(4);
				Delegate d;
				Target.Handlers.TryGetValue(ev, out d);
				Target.Handlers[ev] = Delegate.Combine(d, (Delegate)args[0]);
				return null;
			}
			if (name.StartsWith("remove_") && args.Length == 1)
			{
				string ev = name.Substring(7);
				Delegate d;
				if (Target.Handlers.TryGetValue(ev, out d))
					Target.Handlers[ev] = Delegate.Remove(d, (Delegate)args[0]);
				return null;
			}
			string msg = "ArxHost: not implemented: " + tt.Name + "." + name + " (" + mc.MethodBase.DeclaringType.Name + ")";
			Console.Error.WriteLine(msg);
			throw new NotImplementedException(msg);
		}
	}

	// A 1-based collection: Item(index or name), Count, Find, enumeration.
	public class Coll : Impl
	{
		public List<Impl> Items = new List<Impl>();
		public string Kinds;
		public object Parent;
		public Coll(string kinds) { Kinds = kinds; }
		public Coll(string kinds, IEnumerable items) { Kinds = kinds; foreach (object o in items) Items.Add((Impl)o); }
		public override string Ifaces { get { return Kinds; } }
		public int Count { get { return Items.Count; } }
		public static string NameOf(Impl i)
		{
			PropertyInfo p = i.GetType().GetProperty("Name");
			if (p != null)
				return (string)p.GetValue(i, null);
			FieldInfo f = i.GetType().GetField("Name");
			return f == null ? null : (string)f.GetValue(i);
		}
		public Impl Find(string name)
		{
			foreach (Impl i in Items)
				if (NameOf(i) == name)
					return i;
			return null;
		}
		public virtual object Item(object index)
		{
			if (index is int || index is short || index is long)
			{
				int n = Convert.ToInt32(index);
				if (n < 1 || n > Items.Count)
					throw new ArgumentException("index " + n);
				return Items[n - 1];
			}
			Impl found = Find(Convert.ToString(index));
			if (found == null)
				throw new ArgumentException(Convert.ToString(index));
			return found;
		}
		public object get_Item(object index) { return Item(index); }
		public IEnumerator GetEnumerator()
		{
			ArrayList l = new ArrayList();
			foreach (Impl i in Items)
				l.Add(i.P);
			return l.GetEnumerator();
		}
		public IEnumerator _NewEnum() { return GetEnumerator(); }
	}
}
