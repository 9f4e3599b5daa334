/*
 * Hosts a tools-options page that shows the add-in's XML settings store as a tree. The
 * constructor opens the store; when the host calls OnAfterCreated, any missing default entries are
 * written first and then the whole document is rendered, so the new defaults appear in the tree.
 * OK, Cancel and Help do nothing and no properties object is supplied; a value edited in the tree
 * goes into the shared settings document, which the add-in saves at shutdown.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using XmlConfigurator;

namespace ArxAddInWiz
{
	public class OptionsControl : System.Windows.Forms.UserControl, IDTToolsOptionsPage
	{
		private OptionsControlTreeView configItemsTree;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Settings store opened in the constructor; it receives the defaults written by
		/// VerifyEntries and is the source of the displayed tree.
		/// </summary>
		private XmlConfig mConfig;

		public OptionsControl()
		{
			// This call is required by the Windows.Forms 

			mConfig = new XmlConfig("Autodesk", Connect.AddInProductName, "Settings");

			// Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.configItemsTree = new ArxAddInWiz.OptionsControlTreeView();
			this.SuspendLayout();
			// 
			// configItemsTree
			// 
			this.configItemsTree.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.configItemsTree.ImageIndex = -1;
			this.configItemsTree.Location = new System.Drawing.Point(8, 8);
			this.configItemsTree.Name = "configItemsTree";
			this.configItemsTree.SelectedImageIndex = -1;
			this.configItemsTree.Size = new System.Drawing.Size(368, 280);
			this.configItemsTree.TabIndex = 0;
			this.configItemsTree.FullRowSelect = true;
			this.configItemsTree.DoubleClick += new System.EventHandler(this.configItemsTree_DoubleClick);
			// 
			// OptionsControl
			// 
			this.AutoScroll = true;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																	this.configItemsTree});
			this.Name = "OptionsControl";
			this.Size = new System.Drawing.Size(384, 296);
			this.Load += new System.EventHandler(this.OptionsControl_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void OptionsControl_Load(object sender, System.EventArgs e)
		{

		}

		#region IDTToolsOptionsPage Methods

		public void OnAfterCreated(DTE DTEObject)
		{
			VerifyEntries();
			LoadXMLTree();
		}

		public void GetProperties(ref object PropertiesObject)
		{
			PropertiesObject = null;
		}

		public void OnOK()
		{
			
		}

		public void OnCancel()
		{
			
		}

		public void OnHelp()
		{

		}

		#endregion
		
		private void configItemsTree_DoubleClick(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Rebuilds from scratch: clears the tree, adds one root node named after the document
		/// element, and fills its children beneath it, with redrawing suspended until EndUpdate.
		/// </summary>
		private void LoadXMLTree()
		{
			configItemsTree.BeginUpdate();
			configItemsTree.Nodes.Clear();

			XmlNode rootNode = mConfig.XmlDoc.DocumentElement;

			configItemsTree.Nodes.Add(new TreeNode(rootNode.Name));

			this.CreateXMLTree(rootNode, configItemsTree.Nodes[0].Nodes);

			configItemsTree.EndUpdate();
			configItemsTree.ExpandAll();
		}

		/// <summary>
		/// Adds one tree node per non-text child and recurses into children that have children. An
		/// element whose inner XML is empty or doesn't start with '&lt;' is shown with its value,
		/// e.g. &lt;FirstTime&gt;False&lt;/FirstTime&gt; becomes FirstTime = False; one holding
		/// markup shows only its name.
		/// </summary>
		private void CreateXMLTree(XmlNode currentNode, TreeNodeCollection currentTreeNode)
		{
			// j counts only the nodes actually added, so currentTreeNode[j] is the node just
			// added; this relies on the collection starting empty, as it does for each new node.
			int j=0;
			XmlNodeList xmlNodeList = currentNode.ChildNodes;
			IEnumerator xmlNodesEnum = xmlNodeList.GetEnumerator();

			if (xmlNodeList.Count>0)
			{
				for(int i=0; xmlNodesEnum.MoveNext(); i++)
				{
					XmlNode xmlNode = (XmlNode)xmlNodesEnum.Current;

					// Text children are skipped because their content already appears on the
					// parent's line.
					if (xmlNode.Name!="#text")
					{
						if (xmlNode.InnerXml==null || xmlNode.InnerXml.Length==0 || xmlNode.InnerXml[0]!='<')
						{
							currentTreeNode.Add(new TreeNode(xmlNode.Name + " = " + xmlNode.InnerXml));
						}
						else
						{
							currentTreeNode.Add(new TreeNode(xmlNode.Name));
						}

						if (xmlNode.HasChildNodes)
						{
							CreateXMLTree(xmlNode, currentTreeNode[j].Nodes);
						}
						j++;
					}
				}
			}
		}

		/// <summary>
		/// Writes each missing path with its default value and leaves existing values untouched, so
		/// calling it again changes nothing.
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
