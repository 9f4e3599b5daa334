/*
 * Provides tree nodes for a class browser over the Visual Studio C++ code model. Each node holds
 * either a fixed placeholder role (error, loading, grouping) or the project or code element it
 * shows; for an element it keeps only the kind, full name and project, not the live object.
 * getCodeElement finds the live element on demand: first by a full-name lookup in the project's
 * code model, and failing that by walking from the nearest root class down the base-class chain
 * named by the class and base nodes above it. getProject and getRootClass both climb the Parent
 * chain, so they work only once the node sits in a tree of ClassExplorerTreeNode instances.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;
using Microsoft.VisualStudio.VCProjectEngine;

namespace ArxAddInWiz
{
   class ClassExplorerTreeNode : System.Windows.Forms.TreeNode
   {
      public enum ClassExplorerTreeNodeType
      {
         Unnamed,
         NoProject,
         Error,
         Expandable,
         BaseClasses,
         Category,
         UnclassifiedMembers,
         VCObject,
         ProjectObjet
      }

      private const string szNoCppProject = "<no C++ project loaded>";
      private const string szLoadingNode = "Loading node, please wait...";
      private const string szBaseClasses = "Base classes";
      private const string szUnclassified = "Unclassified methods";
      private const string szError = "Waiting for Visual Studio...";

      /// <summary>
      /// Kind of the wrapped code element. It is vsCMElementOther for placeholder and project
      /// nodes, which keeps them out of the class/base ancestor walk and out of isRootClass.
      /// </summary>
      private EnvDTE.vsCMElement codeEltKind;
      private ClassExplorerTreeNodeType nodeType;
      private EnvDTE.Project project;
      /// <summary>
      /// Fully qualified name used to find the element again in the code model; it stays empty for
      /// placeholder nodes.
      /// </summary>
      private string fullName = "";

      private ClassExplorerTreeNode()
      {
      }

      /// <summary>
      /// Sets the fixed label and icon for a placeholder role. Unnamed, VCObject and ProjectObjet
      /// match no case, so they keep an empty label and image index 0; Category starts with an
      /// empty label for the caller to fill in.
      /// </summary>
      public ClassExplorerTreeNode(ClassExplorerTreeNodeType type)
         : base("", 0, 0)
      {
         codeEltKind = vsCMElement.vsCMElementOther;
         project = null;

         switch(type)
         {
         case (ClassExplorerTreeNodeType.Error):
            Text = szError;
            ImageIndex = ClassExplorerCtrl.errorIndex;
            break;
         case (ClassExplorerTreeNodeType.NoProject):
            Text = szNoCppProject;
            ImageIndex = ClassExplorerCtrl.errorIndex;
            break;
         case (ClassExplorerTreeNodeType.Expandable):
            Text = szLoadingNode;
            ImageIndex = ClassExplorerCtrl.expandableIndex;
            break;
         case (ClassExplorerTreeNodeType.BaseClasses):
            Text = szBaseClasses;
            ImageIndex = ClassExplorerCtrl.baseIndex;
            break;
         case (ClassExplorerTreeNodeType.UnclassifiedMembers):
            Text = szUnclassified;
            ImageIndex = ClassExplorerCtrl.methodGroup;
            break;
         case (ClassExplorerTreeNodeType.Category):
            Text = "";
            ImageIndex = ClassExplorerCtrl.methodGroup;
            break;
         }
         SelectedImageIndex = ImageIndex;
         nodeType = type;
      }

      /// <summary>
      /// Project nodes carry the project itself, which descendant nodes pick up through getProject.
      /// </summary>
      public ClassExplorerTreeNode(EnvDTE.Project prj)
         : base(prj.Name, ClassExplorerCtrl.projectIndex, ClassExplorerCtrl.projectIndex)
      {
         codeEltKind = vsCMElement.vsCMElementOther;
         nodeType = ClassExplorerTreeNodeType.ProjectObjet;
         project = prj;
         fullName = prj.FullName;
      }

      /// <summary>
      /// Functions are labelled with their prototype rather than the bare name, so overloads get
      /// distinct labels, and getCodeElement later matches against this same label. Classes and
      /// bases keep elt.Name, which the ancestor walk uses as the base-name key.
      /// </summary>
      public ClassExplorerTreeNode(EnvDTE.CodeElement elt)
         : base(elt.Name, ClassExplorerCtrl.classIndex, ClassExplorerCtrl.classIndex)
      {
         codeEltKind = elt.Kind;
         nodeType = ClassExplorerTreeNodeType.VCObject;

         switch (codeEltKind)
         {
         case vsCMElement.vsCMElementFunction:
            Text = CodeElementName((VCCodeElement)elt);
            break;
         case vsCMElement.vsCMElementClass:
            break;
         case vsCMElement.vsCMElementVCBase:
            break;
         }

         // Elements without a project item leave project null; getProject then borrows the nearest
         // ancestor's project.
         if (elt.ProjectItem != null)
            project = elt.ProjectItem.ContainingProject;
         
         fullName = elt.FullName;
      }

      public EnvDTE.vsCMElement getCodeElementKind()
      {
         return codeEltKind;
      }

      public ClassExplorerTreeNodeType getNodeType()
      {
         return nodeType;
      }

      /// <summary>
      /// Resolves the project lazily and caches it. The loop starts at this node, so a node with
      /// its own project returns at once; otherwise the first ancestor with a project is used, and
      /// the result is null if none has one.
      /// </summary>
      public EnvDTE.Project getProject()
      {
         if (project == null)
         {
            for (ClassExplorerTreeNode parent = this; parent != null; parent = (ClassExplorerTreeNode)parent.Parent)
            {
               if (parent.project != null)
               {
                  project = parent.project;
                  break;
               }
            }
         }
         return project;
      }

      public EnvDTE.CodeElement getCodeElement()
      {

         VCCodeClass vcWalkingClass;
         VCCodeBase vcBase;
         CodeType codeType;
         // See if the class has been added before
         try
         {
            // Placeholder and project nodes have no code element.
            if (nodeType != ClassExplorerTreeNodeType.VCObject)
               return null;
            
            // Fast path that looks up the full name as a type in the project's code model.
            codeType = getProject().CodeModel.CodeTypeFromFullName(fullName);
            if (codeType != null)
               return (EnvDTE.CodeElement)codeType;

            // Create a list of ancestors for quick finds.
            ArrayList ancestors = new ArrayList();

            ClassExplorerTreeNode nodeWalker;
            // Collects the labels of class and base nodes from this node up to the top, then
            // reverses them so index 0 is the outermost class. For example, a method under base B
            // under class A gives [B, A], which reverses to [A, B].
            for (nodeWalker = this; 
                  nodeWalker != null; 
                  nodeWalker = (ClassExplorerTreeNode)nodeWalker.Parent)
            {
               if (nodeWalker.getCodeElementKind() == vsCMElement.vsCMElementClass ||
                     nodeWalker.getCodeElementKind() == vsCMElement.vsCMElementVCBase)
               {
                  ancestors.Add(nodeWalker.Text);
               }
            }

            // Reverse our list of ancestors
            ancestors.Reverse();

            // A class node is its own root class, so when the lookup above fails (the class was
            // renamed or removed) there is nothing left to walk.
            if (isRootClass())
               return null;
            // Index 0 is the root class itself, so the walk below starts at 1 and steps through
            // each named base. For [A, B], A's Bases item "B" gives the class for B.
            vcWalkingClass = (VCCodeClass)getRootClass();

            for (int i = 1; i < ancestors.Count; i++)
            {
               // A base name that is not found, or a failed cast, throws into the empty catch, so
               // the method returns null.
               vcBase = (VCCodeBase)vcWalkingClass.Bases.Item((string)ancestors[i]);
               vcWalkingClass = (VCCodeClass)vcBase.Class;
            }

            // If the desired element is a class or base, this node will be found in the
            // above code.
            if (codeEltKind == vsCMElement.vsCMElementClass ||
                  codeEltKind == vsCMElement.vsCMElementVCBase)
            {
               return (EnvDTE.CodeElement)vcWalkingClass;
            }

            // If we were walking classes, we're done.
            VCCodeElements elements = (VCCodeElements)vcWalkingClass.Children;
            IEnumerator enumerator = elements.GetEnumerator();
            EnvDTE.CodeElement walkingElement;
            string chkName;

            // Matches a child first by kind and full name and then by its prototype label, so
            // overloads that share a full name are told apart.
            while (enumerator.MoveNext())
            {
               walkingElement = (EnvDTE.CodeElement)enumerator.Current;
               if (walkingElement.Kind == codeEltKind &&
                     walkingElement.FullName == fullName)
               {
                  chkName = CodeElementName((VCCodeElement)walkingElement);
                  if (chkName == Text)
                     return walkingElement;
               }
            }
            return null;
         }
         catch
         {
         }

         return null;
      }

      /// <summary>
      /// Only class nodes count as roots. Base nodes (vsCMElementVCBase) do not, so the climb in
      /// getRootClass passes over them.
      /// </summary>
      public bool isRootClass()
      {
         return codeEltKind == vsCMElement.vsCMElementClass;
      }

      /// <summary>
      /// Returns the element of the nearest class node at or above this one, resolved through
      /// getCodeElement, which for a class node depends on the full-name lookup alone. Returns null
      /// when no class node is found.
      /// </summary>
      public EnvDTE.CodeElement getRootClass()
      {
         for (ClassExplorerTreeNode node = this; node != null; node = (ClassExplorerTreeNode)node.Parent)
         {
            // Find first root node
            if (node.isRootClass())
               return node.getCodeElement();
         }

         // Should never happen
         return null;
      }

      /// <summary>
      /// Builds the label for function nodes. Constructors, destructors and names containing the
      /// quoted macro text get parameter types only; other functions get return type plus parameter
      /// types. If reading the prototype throws, the bare name is used, and non-function elements
      /// always use their name.
      /// </summary>
      private string CodeElementName(VCCodeElement codeElement)
      {
         switch (codeElement.Kind)
         {
         case vsCMElement.vsCMElementFunction:
            VCCodeFunction functionElement = codeElement as VCCodeFunction;
            if (functionElement != null)
            {
               string prototype = "";
               try
               {
                  if (functionElement.FunctionKind == vsCMFunction.vsCMFunctionConstructor ||
                     functionElement.FunctionKind == vsCMFunction.vsCMFunctionDestructor ||
                     functionElement.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1)
                     prototype = functionElement.get_Prototype((int)vsCMPrototype.vsCMPrototypeParamTypes);
                  else
                     prototype = functionElement.get_Prototype(
                        (int)vsCMPrototype.vsCMPrototypeType |
                        (int)vsCMPrototype.vsCMPrototypeParamTypes);
               }
               catch
               {
                  System.Diagnostics.Trace.WriteLine("Exception: CodeElementName");
                  return functionElement.Name;
               }
               return prototype;
            }
            return codeElement.Name;

         default:
            return codeElement.Name;
         }
      }
   }

   class RefreshThreadInfo
   {
      public Object objInfo;
      public vsCMElement objInfoKind;

      public RefreshThreadInfo(Object obj, vsCMElement objKind)
      {
         objInfo = obj;
         objInfoKind = objKind;
      }
   }
}
