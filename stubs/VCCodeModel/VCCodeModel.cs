// Stand-in for Microsoft.VisualStudio.VCCodeModel, the Visual C++ code model that Visual Studio
// ships and no package serves: only the types and members that the add-in calls. The host
// stand-in (stubs/Host) implements them over the sample solution's C++ text.
using System.Collections;
using EnvDTE;

namespace Microsoft.VisualStudio.VCCodeModel
{
	public interface VCCodeElements : IEnumerable
	{
		int Count { get; }
		object Item(object index);
		object Find(string name);
	}

	public interface VCCodeElement
	{
		string Name { get; set; }
		string FullName { get; }
		vsCMElement Kind { get; }
		string File { get; }
		Project Project { get; }
		object Parent { get; }
		object Children { get; }
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
	}

	public interface VCCodeClass : VCCodeElement
	{
		VCCodeElements Bases { get; }
		VCCodeElements Functions { get; }
		object AddFunction(string Name, vsCMFunction Kind, object Type, object Position, vsCMAccess Access, object Location);
	}

	public interface VCCodeBase : VCCodeElement
	{
		object Class { get; }
	}

	public interface VCCodeFunction : VCCodeElement
	{
		vsCMFunction FunctionKind { get; }
		bool IsVirtual { get; }
		bool IsConstant { get; set; }
		vsCMAccess Access { get; }
		string TypeString { get; }
		string DeclarationText { get; }
		string Comment { get; set; }
		string BodyText { get; set; }
		VCCodeElements Parameters { get; }
		string get_Prototype(int Flags);
		object AddParameter(string Name, object Type, object Position);
	}

	public interface VCCodeParameter : VCCodeElement
	{
		string TypeString { get; }
	}

	public interface VCFileCodeModel
	{
		VCCodeElements Classes { get; }
		VCCodeElements CodeElements { get; }
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
		void Synchronize();
	}

	public interface VCCodeModel
	{
		Project Parent { get; }
		CodeElements CodeElementFromFullName(string FullName);
		CodeType CodeTypeFromFullName(string FullName);
	}
}
