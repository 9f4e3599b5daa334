/*
 * Shows the solution's VC++ projects as a tree of projects, their top-level classes, each class's
 * base classes and its member functions, with members optionally grouped under categories read
 * from ClassMethodGroups.xml. Expandable nodes get a single Expandable placeholder child, and the
 * first expansion dispatches to a Populate method; that method starts a short-lived thread which
 * uses Invoke to build the real children on the UI thread. IDE events either rebuild the tree
 * directly or append work items to refreshStack, which a background loop drains one item per
 * second while also re-attaching the event handlers. Context-menu entries come from
 * ClassExplorer.xml and either call a method of this control by name through reflection or launch
 * a wizard for the selected project or code element. LoadClassExplorer must run first: it sets the
 * DTE, loads both XML files, wires the events and starts the refresh loop.
 */
using Microsoft.VisualStudio.VCCodeModel;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using XmlConfigurator;

namespace ArxAddInWiz
{
    /// <summary>
    /// Summary description for ClassExplorer.
    /// </summary>
    public partial class ClassExplorerCtrl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Indexes into imageList, which the tree nodes use for their icons.
        /// </summary>
        public const int projectIndex = 0;
        public const int classIndex = 1;
        public const int baseIndex = 2;
        public const int methodIndex = 3;
        /// <summary>
        /// CreateMemberNode starts from methodIndex, constructorIndex or destructorIndex and then
        /// adds 1 for protected, 2 for private, 3 for virtual and 6 for static. A private virtual
        /// method, for example, gets 3 + 2 + 3 = 8.
        /// </summary>
        public const int constructorIndex = 12;
        public const int destructorIndex = 15;
        /// <summary>
        /// Replaces whatever sum was computed, for any member whose name contains
        /// ACRX_DECLARE_MEMBERS.
        /// </summary>
        public const int acrxMacroIndex = 21;
        /// <summary>
        /// LoadClassExplorer also uses this value, 22, as the tree's top offset in pixels.
        /// </summary>
        public const int errorIndex = 22;
        public const int methodGroup = 23;
        public const int expandableIndex = 0;

        //
        private EnvDTE._DTE mDte;
        /// <summary>
        /// Directory of the path passed to LoadClassExplorer, including its trailing backslash.
        /// Both XML files are loaded from it.
        /// </summary>
        private string mszSatelliteDllPath;

        //
        private System.Windows.Forms.TreeView classExplorer;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ImageList buttonImageList;
        private System.Windows.Forms.ContextMenu contextMenu;
        /// <summary>
        /// Entry nodes of the menu currently shown, in the same order as the menu items, so
        /// ContextMenuHandler can map a MenuItem.Index back to its XML entry.
        /// </summary>
        private ArrayList contextMenuItemData;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Bold and regular variants of the tree font. Nodes are switched to boldFont and red text
        /// when a method already exists in the root class.
        /// </summary>
        private Font boldFont;
        private Font regularFont;

        //
        private bool bCategoryDisplay;
        /// <summary>
        /// Loaded from ClassMethodGroups.xml. Its classes/class elements hold method_group
        /// elements, which list method names by category.
        /// </summary>
        private XmlDocument catXml;
        /// <summary>
        /// Loaded from ClassExplorer.xml. Its ContextMenu sections hold the Entry elements that
        /// become context-menu items.
        /// </summary>
        private XmlDocument mnuXml;
        /// <summary>
        /// Settings store for the CategorizeMembers flag, read in the constructor and written when
        /// the checkbox changes.
        /// </summary>
        private XmlConfig config;

        //
        private ArrayList mFileListSaved = new ArrayList();
        /// <summary>
        /// Pending RefreshThreadInfo items from IDE events. Despite the name, RefreshThreadExec
        /// takes items from index 0, so they run first in, first out.
        /// </summary>
        private ArrayList refreshStack;

        //
        private CheckBox categorySwitch;
        private Button refreshControlButton;

        //
        private Thread refreshThread;
        
        //
        private TreeNode prjNode;
        /// <summary>
        /// Hand-off slot for the PopulateClass thread: set before the thread starts, then passed to
        /// Invoke. One slot serves all calls, as prjNode and baseClsNode do for their threads.
        /// </summary>
        private TreeNode clsNode;
        private TreeNode baseClsNode;
        /// <summary>
        /// The IDE event objects are kept in fields so that every -= and += works on the same
        /// objects.
        /// </summary>
        private EnvDTE.SolutionEvents solutionEvents;
        private EnvDTE.ProjectItemsEvents solutionItemsEvents;
        private EnvDTE.DocumentEvents documentEvents;
        /// <summary>
        /// Each handler delegate is created once in ConnectIDEEvents, so ReConnectIDEEvents and
        /// DisconnectIDEEvents can remove exactly the instance that was added.
        /// </summary>
        private EnvDTE._dispSolutionEvents_AfterClosingEventHandler afterClosingHandler;
        private EnvDTE._dispSolutionEvents_OpenedEventHandler openedHandler;
        private EnvDTE._dispSolutionEvents_ProjectAddedEventHandler projectAddedHandler;
        private EnvDTE._dispSolutionEvents_ProjectRemovedEventHandler projectRemovedHandler;
        private EnvDTE._dispSolutionEvents_ProjectRenamedEventHandler projectRenamedHandler;
        private EnvDTE._dispProjectItemsEvents_ItemAddedEventHandler itemAddedHandler;
        private EnvDTE._dispProjectItemsEvents_ItemRemovedEventHandler itemRemovedHandler;
        private EnvDTE._dispDocumentEvents_DocumentSavedEventHandler documentSavedHandler;

        //
        public delegate void RunPopulateSolution();
        /// <summary>
        /// Delegates used with Control.Invoke to run the *Exec methods on the UI thread.
        /// </summary>
        public delegate void RunPopulateProject(TreeNode treeNode);
        public delegate void RunPopulateClass(TreeNode treeNode);
        public delegate void RunPopulateBaseClass(TreeNode treeNode);
        /// <summary>
        /// Used for both RefreshThreadExec and ReConnectIDEEvents, which take no arguments.
        /// </summary>
        public delegate void RunRefreshThread();

        //
        private string wizPath;
        private EnvDTE.Project wizProject;
        private object wizParent;
        private string wizParentName;

        /// <summary>
        /// Reads settings, builds the child controls and derives the two fonts. The tree is not
        /// filled until LoadClassExplorer is called.
        /// </summary>
        public ClassExplorerCtrl()
        {
            config = new XmlConfig("Autodesk", Connect.AddInProductName, "Settings");
            // bCategoryDisplay chooses whether a class node's children are category nodes plus
            // UnclassifiedMembers, with members one level deeper, or the members themselves. It
            // defaults to true. It is read before InitializeComponent because that method copies
            // it into categorySwitch.Checked, and it does so before hooking CheckedChanged, so no
            // toggle event fires at startup.
            bCategoryDisplay = (bool)config.ValueAt(
                                    ".//Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers",
                                    true);

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            //
            boldFont = new Font(classExplorer.Font, FontStyle.Bold | classExplorer.Font.Style);
            // The designer makes the tree font bold. ORing in Bold gives boldFont, and masking
            // Bold out of the same style gives regularFont, with any other style flags kept in
            // both.
            regularFont = new Font(classExplorer.Font, ~FontStyle.Bold & classExplorer.Font.Style);
        }

        #region Form Standard code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The refresh loop is stopped first because it re-attaches the IDE handlers every
            // second. Otherwise it could undo the DisconnectIDEEvents call that follows.
            if ((refreshThread != null) && refreshThread.IsAlive)
            {
                refreshThread.Abort();
            }
            // Runs whether or not disposing is true, so the IDE stops calling into a control that
            // is going away.
            DisconnectIDEEvents();

            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ClassExplorerCtrl));
            this.classExplorer = new System.Windows.Forms.TreeView();
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.buttonImageList = new System.Windows.Forms.ImageList(this.components);
            this.categorySwitch = new System.Windows.Forms.CheckBox();
            this.refreshControlButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // classExplorer
            // 
            this.classExplorer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.classExplorer.ContextMenu = this.contextMenu;
            this.classExplorer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.classExplorer.FullRowSelect = true;
            this.classExplorer.HideSelection = false;
            this.classExplorer.HotTracking = true;
            this.classExplorer.ImageList = this.imageList;
            this.classExplorer.Location = new System.Drawing.Point(0, 24);
            this.classExplorer.Name = "classExplorer";
            this.classExplorer.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
                                                                                      new System.Windows.Forms.TreeNode("Loading node, please wait...")});
            this.classExplorer.Size = new System.Drawing.Size(184, 352);
            this.classExplorer.TabIndex = 0;
            this.classExplorer.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.classExplorer_AfterExpand);
            this.classExplorer.DoubleClick += new System.EventHandler(this.classExplorer_DoubleClick);
            // 
            // contextMenu
            // 
            this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);
            // 
            // imageList
            // 
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // buttonImageList
            // 
            this.buttonImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.buttonImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.buttonImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("buttonImageList.ImageStream")));
            this.buttonImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // categorySwitch
            // 
            this.categorySwitch.Location = new System.Drawing.Point(0, 4);
            this.categorySwitch.Name = "categorySwitch";
            this.categorySwitch.Size = new System.Drawing.Size(184, 16);
            this.categorySwitch.TabIndex = 1;
            this.categorySwitch.Text = "Group by Type";
            this.categorySwitch.Checked = bCategoryDisplay;
            this.categorySwitch.CheckedChanged += new System.EventHandler(this.categorySwitch_CheckedChanged);
            // 
            // refreshControlButton
            // 
            this.refreshControlButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.refreshControlButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("refreshControlButton.Image")));
            this.refreshControlButton.Location = new System.Drawing.Point(160, 0);
            this.refreshControlButton.Name = "refreshControlButton";
            this.refreshControlButton.Size = new System.Drawing.Size(24, 24);
            this.refreshControlButton.TabIndex = 2;
            this.refreshControlButton.Tag = "Refresh view";
            this.refreshControlButton.Click += new System.EventHandler(this.refreshControlButton_Click);
            // 
            // ClassExplorerCtrl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.refreshControlButton,
                                                                          this.categorySwitch,
                                                                          this.classExplorer});
            this.Name = "ClassExplorerCtrl";
            this.Size = new System.Drawing.Size(184, 376);
            this.ResumeLayout(false);
        }
        #endregion Component Designer generated code

        #endregion Form Standard code

        //
        //

        #region Overall management
        public void LoadClassExplorer (EnvDTE._DTE DTE, string path)
        {
            mDte = DTE;

            // Keeps everything up to and including the last backslash. For example,
            // "C:\w\res\x.dll" gives "C:\w\res\". With no backslash, LastIndexOf returns -1, the
            // result is empty, and the XML names resolve against the current directory.
            mszSatelliteDllPath = path.Substring(0, 1 + path.LastIndexOf('\\'));

            catXml = new XmlDocument();
            // There is no catch here: a missing or malformed XML file makes LoadClassExplorer
            // throw before the events are connected.
            catXml.Load(mszSatelliteDllPath + "ClassMethodGroups.xml");
            mnuXml = new XmlDocument();
            mnuXml.Load(mszSatelliteDllPath + "ClassExplorer.xml");

            // Places the tree 22 pixels down, below the checkbox and refresh button, and sizes it
            // to fill the rest of the control.
            classExplorer.Location = new System.Drawing.Point(0, errorIndex);
            classExplorer.Width = this.Width;
            classExplorer.Height = this.Height - errorIndex;
            
            // Only schedules the rebuild. The tree is actually filled about 1.5 s later on the UI
            // thread.
            PopulateSolution();

            ConnectIDEEvents();
           
            // refreshStack must exist before RefreshThread starts, because the loop reads its
            // Count on every pass.
            refreshStack = new ArrayList();
            // This thread loops forever. It only ends when Dispose aborts it.
            refreshThread = new Thread(new ThreadStart(RefreshThread));
            refreshThread.Name = "RefreshThread";
            refreshThread.Start();
        }

        #region Populate
        /// <summary>
        /// Callable from the UI thread or from IDE events. Each call starts its own delayed
        /// rebuild, so two quick calls rebuild the tree twice.
        /// </summary>
        public void PopulateSolution()
        {
            Thread thread = new Thread(new ThreadStart(PopulateSolutionThread));
            thread.Name = "PopulateSolution";
            thread.Start();
        }

        private void PopulateSolutionThread()
        {
            // Waits 1500 ms, then hands the rebuild to the UI thread, because the tree may only be
            // changed there.
            System.Threading.Thread.Sleep(1500);
            this.Invoke(new RunPopulateSolution(PopulateSolutionExec));
        }

        /// <summary>
        /// Rebuilds the top level from scratch, so every expansion state and every class or member
        /// node is dropped and refilled lazily later.
        /// </summary>
        private void PopulateSolutionExec()
        {
            classExplorer.BeginUpdate();
            classExplorer.Nodes.Clear();

            foreach (EnvDTE.Project project in mDte.Solution)
            {
                // Only projects whose Kind equals this GUID get a node; every other project in the
                // solution is skipped. OnProjectAdded applies the same test.
                if (project.Kind != "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
                    continue;

                ClassExplorerTreeNode prjNode = new ClassExplorerTreeNode(project);
                prjNode.NodeFont = regularFont;
                classExplorer.Nodes.Add(prjNode);

                // Placeholder child that makes the node expandable. classExplorer_AfterExpand
                // treats a lone Expandable child as "not loaded yet".
                ClassExplorerTreeNode prjChildNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
                prjChildNode.NodeFont = regularFont;
                prjNode.Nodes.Add(prjChildNode);
            }

            // With no matching project, a single NoProject node is shown instead of an empty tree.
            if (classExplorer.Nodes.Count == 0)
            {
                ClassExplorerTreeNode prjNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.NoProject);
                prjNode.NodeFont = regularFont;
                classExplorer.Nodes.Add(prjNode);
            }

            classExplorer.EndUpdate();

            if (classExplorer.Nodes.Count > 0)
            {
                // Expanding the first project fires AfterExpand, which starts loading that
                // project's classes at once.
                classExplorer.Nodes[0].Expand();
            }
        }

        /// <summary>
        /// Stores the node in prjNode and starts a thread that calls PopulateProjectExec through
        /// Invoke.
        /// </summary>
        public void PopulateProject(TreeNode node)
        {
            Thread thread = new Thread(new ThreadStart(PopulateProjectThread));
            
            prjNode = node;

            thread.Name = "PopulateProject";
            thread.Start();
            
        }

        private void PopulateProjectThread()
        {
            object[] args = { prjNode };
            this.Invoke(new RunPopulateProject(PopulateProjectExec), args);
        }

        /// <summary>
        /// Replaces the placeholder with one node per class element directly in the project's code
        /// model. Elements of other kinds are skipped. Each class node gets its own placeholder so
        /// its bases and members load when it is expanded.
        /// </summary>
        private void PopulateProjectExec(TreeNode treeNode)
        {
            classExplorer.BeginUpdate();

            ClassExplorerTreeNode parentNode = (ClassExplorerTreeNode)treeNode;
            parentNode.Nodes.Clear();

            EnvDTE.Project project = parentNode.getProject();

            foreach (EnvDTE.CodeElement codeElement in project.CodeModel.CodeElements)
            {
                if (codeElement.Kind != EnvDTE.vsCMElement.vsCMElementClass)
                    continue;
                    ClassExplorerTreeNode classNode = new ClassExplorerTreeNode(codeElement);
                    classNode.NodeFont = regularFont;
                    parentNode.Nodes.Add(classNode);

                    ClassExplorerTreeNode expandNode =
                        new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);

                    expandNode.NodeFont = regularFont;
                    classNode.Nodes.Add(expandNode);
             }

            classExplorer.EndUpdate();
        }
                
        /// <summary>
        /// Brings an already shown project's class list in line with its code model without
        /// rebuilding the tree. The project node is found by name among the top-level nodes only.
        /// </summary>
        private void UpdateProjectExec(object obj)
        {
            EnvDTE.Project project = (EnvDTE.Project)obj;
            ClassExplorerTreeNode projectNode = FindNode(null, project.Name, false);

            for (int i = 0; i < projectNode.Nodes.Count; i++)
            {
                // First pass: renames each class node from its current code element. A node whose
                // element can no longer be read is removed.
                ClassExplorerTreeNode node = (ClassExplorerTreeNode)projectNode.Nodes[i];
                try
                {
                    EnvDTE.CodeElement codeElement = node.getCodeElement();
                    node.Text = codeElement.Name;
                }
                catch(Exception e)
                {
                    node.Remove();
                    // Removal shifts the later siblings down by one, so i is stepped back to avoid
                    // skipping one. For example, with A, B, C and B failing at i = 1, i becomes 0,
                    // then 1, which is now C.
                    i--;
                    Trace.WriteLine("Exception: UpdateProjectExec");
                }
            }

            // Second pass: adds a node, with a placeholder, for every class whose name is not
            // already a direct child of the project node.
            foreach (EnvDTE.CodeElement codeElement in project.CodeModel.CodeElements)
            {
                if (codeElement.Kind != EnvDTE.vsCMElement.vsCMElementClass)
                    continue;


                ClassExplorerTreeNode newNode = FindNode (projectNode, codeElement.Name, false);
                if ( newNode == null )
                {
                    newNode = new ClassExplorerTreeNode(codeElement);
                    newNode.NodeFont = regularFont;
                    projectNode.Nodes.Add(newNode);

                    ClassExplorerTreeNode expandNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
                    expandNode.NodeFont = regularFont;
                    newNode.Nodes.Add(expandNode);
                }
            }
        }
        #endregion Populate methods
        #endregion Overall management


        #region Class Specific Management
        #region Helpers
        /// <summary>
        /// True when any function of codeClass has a prototype string exactly equal to signature.
        /// Callers must build signature with the same Type + ParamTypes flags for a match to be
        /// possible.
        /// </summary>
        private bool ClassHasMethod(VCCodeClass codeClass, string signature)
        {
            foreach (VCCodeFunction funcCodeElement in  codeClass.Functions)
            { 
               // The two vsCMPrototype flags are added together, giving a prototype that contains
               // the return type and the parameter types.
               string decl = funcCodeElement.get_Prototype((int)
                     (EnvDTE.vsCMPrototype.vsCMPrototypeType)
                     + (int)(EnvDTE.vsCMPrototype.vsCMPrototypeParamTypes));
                if (decl == signature)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the catXml entry for a class and returns its method_group elements, or null when
        /// there is no entry or the lookup fails.
        /// </summary>
        private XmlNodeList GetClassCategories(VCCodeClass classDef)
        {
            // The query matches the class's own name or any of its base names. For class "MyEnt"
            // with base "AcDbEntity" it becomes ./classes/class[@name = 'MyEnt' or @name =
            // 'AcDbEntity'].
            string query = "./classes/class[@name = '" + classDef.Name + "'";
            try
            {
                if ((classDef.Bases != null) && (classDef.Bases.Count != 0))
                {
                    foreach (VCCodeBase baseClass in classDef.Bases)
                    {
                        query += " or @name = '" + baseClass.Name + "'";
                    }
                }
            }
            catch
            {
                // If reading the bases fails, the query keeps whatever names it has so far and
                // still goes ahead.
                System.Diagnostics.Trace.WriteLine("Exception: GetClassCategories #1");
            }
            query += "]";
            XmlNodeList ndl;

            try
            {
                // SelectSingleNode returns the first matching class element in document order.
                // When both the class and a base are listed, the one that appears first in the
                // file wins.
                XmlElement clsNode = (XmlElement)catXml.SelectSingleNode(query);
                if (clsNode == null)
                {
                    // Throwing here only routes both "not found" cases into the catch below, which
                    // returns null.
                    throw new ArgumentNullException();
                }
                ndl = clsNode.SelectNodes("./method_group");
                if (ndl == null)
                {
                    throw new ArgumentNullException();
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: GetClassCategories #2");
                return null;
            }

            return ndl;
        }
        #endregion Helpers

        #region Populate methods
        /// <summary>
        /// Same thread hand-off as PopulateProject, using clsNode. It is reached from
        /// DispatchUpdateNode for both class and base-class nodes.
        /// </summary>
        public void PopulateClass(TreeNode node)
        {
            Thread thread = new Thread(new ThreadStart(PopulateClassThread));

            clsNode = node;

            thread.Name = "PopulateClass";
            thread.Start();
        }

        private void PopulateClassThread()
        {
            // Control.Invoke rethrows exceptions raised by the invoked method, and this catch
            // drops them along with any Invoke failure.
            try
            {
            object[] args = { clsNode };
            this.Invoke(new RunPopulateClass(PopulateClassExec), args);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds a class node's children in a fixed order: the BaseClasses node, with its
        /// placeholder, first; then, when grouping is on, one node per category and an
        /// UnclassifiedMembers node; then the members.
        /// </summary>
        private void PopulateClassExec(TreeNode treeNode)
        {
            classExplorer.BeginUpdate();

            try
            {
                ClassExplorerTreeNode parentNode = (ClassExplorerTreeNode)treeNode;
                parentNode.Nodes.Clear();

                // The BaseClasses node is always the first child. UpdateClassExec and the red
                // marking of overridden methods rely on base subtrees coming before the class's
                // own members.
                ClassExplorerTreeNode baseParent = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses);
                baseParent.NodeFont = regularFont;
                parentNode.Nodes.Add(baseParent);

                ClassExplorerTreeNode expandableNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
                expandableNode.NodeFont = regularFont;
                baseParent.Nodes.Add(expandableNode);

                EnvDTE.CodeElement codeElement = parentNode.getCodeElement();
                VCCodeClass parentClass = (VCCodeClass)codeElement;

                if (bCategoryDisplay)
                {
                    try
                    {
                        // The category nodes must exist before CreateMemberNode runs, because it
                        // finds a member's category node by its text under this class node.
                        XmlNodeList ndl = GetClassCategories(parentClass);
                        if (ndl == null)
                        {
                            throw new ArgumentNullException();
                        }
                        foreach (XmlElement ctgElt in ndl)
                        {
                            ClassExplorerTreeNode n = new ClassExplorerTreeNode(
                                                            ClassExplorerTreeNode.ClassExplorerTreeNodeType.Category);
                            n.Text = ctgElt.GetAttribute("name");
                            n.NodeFont = regularFont;
                            parentNode.Nodes.Add(n);
                        }
                    }
                    catch
                    {
                        System.Diagnostics.Trace.WriteLine("Exception: PopulateClassExec");
                    }
                    // Added even when no categories were found, so every member has a place to go.
                    // In that case all members end up under it.
                    ClassExplorerTreeNode unclassifiedNode = new ClassExplorerTreeNode(
                            ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers);
                    unclassifiedNode.NodeFont = regularFont;
                    
                    parentNode.Nodes.Add(unclassifiedNode);
                }

                VCCodeElements elements = (VCCodeElements)(parentClass.Children);
                // Code-model collections are indexed from 1, so the loop runs 1..Count.
                for (int i = 1; i <= elements.Count; i++)
                {
                    VCCodeElement element = (VCCodeElement)elements.Item(i);

                    if (element != null)
                    {
                        // CreateMemberNode adds only functions. Other kinds of child element get
                        // no node.
                        CreateMemberNode(parentNode, element);
                    }
                }
            }
            catch
            {
                // As for the bases: an error node, so that expanding again retries.
                treeNode.Nodes.Clear();
                ClassExplorerTreeNode errorNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error);
                errorNode.NodeFont = regularFont;
                treeNode.Nodes.Add(errorNode);
            }
            classExplorer.EndUpdate();
        }

        /// <summary>
        /// Brings an expanded class node up to date with its code: base classes first, then
        /// existing members, then new members, and finally the red/bold marking of methods that the
        /// root class already implements.
        /// </summary>
        private void UpdateClassExec(TreeNode treeNode)
        {
            ClassExplorerTreeNode parentNode = (ClassExplorerTreeNode)treeNode;

            // A node with a lone placeholder or Error child has not been loaded. There is nothing
            // to update, and the next expansion will load it fresh.
            if (parentNode.Nodes.Count == 1)
            {
                if (((ClassExplorerTreeNode)parentNode.Nodes[0]).getNodeType()
                                    == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable ||
                    ((ClassExplorerTreeNode)parentNode.Nodes[0]).getNodeType()
                                    == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error)
                {
                    return;
                }
            }

            VCCodeClass codeClass = (VCCodeClass)parentNode.getCodeElement();

            // The BaseClasses node is found by type among the direct children.
            TreeNode baseParent = FindNode(parentNode, ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses, false);

            #region Remove unexisting bases
            try
            {
                if (codeClass.Bases != null)
                {
                    VCCodeElements bases = (VCCodeElements)codeClass.Bases;
                    // Removes base nodes whose text no longer names a base, stepping i back after
                    // each removal so the next node is not skipped.
                    for (int i = 0; i < baseParent.Nodes.Count; i++)
                    {
                        ClassExplorerTreeNode baseNode = (ClassExplorerTreeNode)baseParent.Nodes[i];
                        if (bases.Find(baseNode.Text) == null)
                        {
                            baseNode.Remove();
                            i--;
                        }
                    }
                    // Adds a node, with a placeholder, for each base of kind VCBase whose class
                    // name has no node yet. Existing base nodes are left as they are.
                    for (int i = 1; i <= bases.Count; i++)
                    {
                        VCCodeElement baseElement = (VCCodeElement)bases.Item(i);
                        if (baseElement == null)
                            continue;
                        if (baseElement.Kind != EnvDTE.vsCMElement.vsCMElementVCBase)
                            continue;

                        VCCodeBase bs = (VCCodeBase)baseElement;
                        VCCodeClass bc = (VCCodeClass)bs.Class;

                        ClassExplorerTreeNode baseclsNode = FindNode(baseParent, bc.Name, false);
                        if (baseclsNode == null)
                        {
                            baseclsNode = new ClassExplorerTreeNode((EnvDTE.CodeElement)baseElement);
                            baseclsNode.NodeFont = regularFont;
                            baseParent.Nodes.Add(baseclsNode);

                            ClassExplorerTreeNode prjChildNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
                            prjChildNode.NodeFont = regularFont;
                            baseclsNode.Nodes.Add(prjChildNode);
                        }

                    }
                }
                else
                {
                    // A class without bases loses all base nodes, including the BaseClasses
                    // placeholder.
                    baseParent.Nodes.Clear();
                }
            }
            catch
            {
                // On failure the BaseClasses node is left with a single Error child, so expanding
                // it later reloads the bases.
                baseParent.Nodes.Clear();
                ClassExplorerTreeNode expandableNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error);
                expandableNode.NodeFont = regularFont;
                baseParent.Nodes.Add(expandableNode);
                System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #1");
            }
            #endregion Remove unexisting bases
            #region Remove unexisting members
            if (bCategoryDisplay)
            {
                #region With Categories
                // With grouping on, members sit two levels down. This walks every child of the
                // class node, the BaseClasses node included, but only function nodes are touched.
                for (int i = 0; i < parentNode.Nodes.Count; i++)
                {
                    TreeNode ctgNode = parentNode.Nodes[i];
                    for (int j = 0; j < ctgNode.Nodes.Count; j++)
                    {
                        ClassExplorerTreeNode node = (ClassExplorerTreeNode)ctgNode.Nodes[j];
                        try
                        {
                            // Function nodes are renamed from their current code element. One
                            // whose element can no longer be read throws and is removed, with j
                            // stepped back as in UpdateProjectExec.
                            if (node.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementFunction)
                            {
                                VCCodeFunction func = (VCCodeFunction)node.getCodeElement();
                                string name = CodeElementName((VCCodeElement)func);
                                node.Text = name;
                            }
                        }
                        catch
                        {
                            node.Remove();
                            j--;
                            System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #2");
                        }
                    }
                }
                #endregion With Categories
            }
            else
            {
                #region Without Categories
                // Without grouping, members are direct children of the class node.
                for (int i = 0; i < parentNode.Nodes.Count; i++)
                {
                    ClassExplorerTreeNode node = (ClassExplorerTreeNode)parentNode.Nodes[i];
                    try
                    {
                        if (node.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementFunction)
                        {
                            VCCodeFunction func = (VCCodeFunction)node.getCodeElement();
                            string name = CodeElementName((VCCodeElement)func);
                            node.Text = name;
                        }
                    }
                    catch
                    {
                        node.Remove();
                        i--;
                        System.Diagnostics.Trace.WriteLine("Exception: UpdateClassExec #3");
                    }
                }
                #endregion Without Categories
            }
            #endregion Remove unexisting members
            #region Add new members
            // Adds any child element whose display name, as built by CodeElementName, is not yet
            // found under the class node.
            VCCodeElements eltsNode = (VCCodeElements) codeClass.Children;
            for (int i = 1; i <= eltsNode.Count; i++)
            {
                VCCodeElement newElement = (VCCodeElement)eltsNode.Item(i);
                if (newElement == null)
                    continue;

                string name = CodeElementName(newElement);
                TreeNode found = FindMethodNodeInClassNode(treeNode, name);
                if (found == null)
                {
                    CreateMemberNode(parentNode, newElement);
                }
            }
            #endregion Add new members
            #region Refresh implemented methods
            // For a root class, the marking works the other way round: every function of the class
            // is looked up everywhere under this node, including expanded base subtrees.
            if (parentNode.isRootClass())
            {
                VCCodeClass parentClass = (VCCodeClass)parentNode.getRootClass();
                eltsNode = (VCCodeElements)parentClass.Children;
                IEnumerator enm = eltsNode.GetEnumerator();
                while (enm.MoveNext())
                {
                    VCCodeElement currElement = (VCCodeElement)enm.Current;
                    if ((currElement != null) && (currElement.Kind == EnvDTE.vsCMElement.vsCMElementFunction))
                    {
                        string name = CodeElementName(currElement);
                        ArrayList found = FindMethodNodes(parentNode, name);
                        // FindMethodNodes walks depth-first in child order and the BaseClasses
                        // node comes first, so base-class matches come before the class's own
                        // node. Stopping at Count - 1 marks the base versions and leaves the last
                        // match, the class's own node when present, unmarked.
                        for (int i = 0; i < found.Count - 1; i++)
                        {
                            TreeNode n = (TreeNode)found[i];
                            n.NodeFont = boldFont;
                            n.ForeColor = Color.Red;
                        }
                    }
                }

                return;
            }

            // For a base-class node, each member is marked bold and red when the root class has a
            // method with the same text, and reset otherwise.
            if (bCategoryDisplay)
            {
                for (int i = 0; i < parentNode.Nodes.Count; i++)
                {
                    TreeNode ctgNode = parentNode.Nodes[i];
                    for (int j = 0; j < ctgNode.Nodes.Count; j++)
                    {
                        ClassExplorerTreeNode node = (ClassExplorerTreeNode)ctgNode.Nodes[j];
                        string sig = node.Text;

                        if (ClassHasMethod((VCCodeClass)parentNode.getRootClass(), sig))
                        {
                            node.NodeFont = boldFont;
                            node.ForeColor = Color.Red;
                        }
                        else
                        {
                            node.NodeFont = regularFont;
                            // Resetting uses the color of the tree's top visible node.
                            node.ForeColor = classExplorer.TopNode.ForeColor;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < parentNode.Nodes.Count; i++)
                {
                    ClassExplorerTreeNode node = (ClassExplorerTreeNode)parentNode.Nodes[i];
                    string sig = node.Text;

                    if (ClassHasMethod((VCCodeClass)parentNode.getRootClass(), sig))
                    {
                        node.NodeFont = boldFont;
                        node.ForeColor = Color.Red;
                    }
                    else
                    {
                        node.NodeFont = regularFont;
                        node.ForeColor = classExplorer.TopNode.ForeColor;
                    }
                }
            }
            #endregion Refresh implemented methods
        }

        /// <summary>
        /// Entry point for queued class refreshes. It updates every tree node that shows this
        /// class, matched by name and file, whether it appears as a class or as a base inside
        /// another class's subtree.
        /// </summary>
        private void UpdateClassExec(object obj)
        {
            VCCodeClass codeClass = (VCCodeClass)obj;
            ArrayList nodes = FindClassNodes(null, codeClass);
            for (int i = 0; i < nodes.Count; i++)
            {
                UpdateClassExec((TreeNode)nodes[i]);
            }
        }
        #endregion Populate methods

        #region treat bases
        /// <summary>
        /// Same thread hand-off as PopulateProject, using baseClsNode. The node passed is a
        /// BaseClasses node.
        /// </summary>
        public void PopulateBaseClass(TreeNode node)
        {
            Thread thread = new Thread(new ThreadStart(PopulateBaseClassThread));

            baseClsNode = node;

            thread.Name = "PopulateBaseClass";
            thread.Start();
        }

        private void PopulateBaseClassThread()
        {
            object[] args = { baseClsNode } ;
            this.Invoke(new RunPopulateBaseClass(PopulateBaseClassExec), args);
        }

        private void PopulateBaseClassExec(TreeNode treeNode)
        {
            classExplorer.BeginUpdate();

            // The BaseClasses node's parent is the class whose bases are listed. It is read
            // outside the try, so a failure there is not caught here.
            ClassExplorerTreeNode parentNode = (ClassExplorerTreeNode)treeNode.Parent; 
            treeNode.Nodes.Clear();
                
            EnvDTE.CodeElement codeElement = parentNode.getCodeElement();
            VCCodeClass parentClass = (VCCodeClass)codeElement;

            try
            {
                if (parentClass.Bases != null)
                {
                    VCCodeElements elements = (VCCodeElements)parentClass.Bases;
                    // One node per base element of kind VCBase, each with a placeholder.
                    // DispatchUpdateNode sends VCBase nodes to PopulateClass, so bases can be
                    // expanded level by level.
                    for (int i = 1; i <= elements.Count; i++)
                    {
                        VCCodeElement baseElement = (VCCodeElement)elements.Item(i);
                        if (baseElement == null)
                            continue;
                        if (baseElement.Kind != EnvDTE.vsCMElement.vsCMElementVCBase)
                            continue;

                        ClassExplorerTreeNode baseNode = new ClassExplorerTreeNode((EnvDTE.CodeElement)baseElement);
                        baseNode.NodeFont = regularFont;
                        treeNode.Nodes.Add(baseNode);

                        ClassExplorerTreeNode expandableNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
                        expandableNode.NodeFont = regularFont;
                        baseNode.Nodes.Add(expandableNode);
                    }

                }
            }
            catch
            {
                // On failure, a single Error child replaces whatever was added, so expanding again
                // retries.
                treeNode.Nodes.Clear();
                ClassExplorerTreeNode expandableNode = new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error);
                expandableNode.NodeFont = regularFont;
                treeNode.Nodes.Add(expandableNode);
                System.Diagnostics.Trace.WriteLine("Exception: PopulateBaseClassExec");
            }
            classExplorer.EndUpdate();
        }
        #endregion treat bases

        #region Members (methods) management
        #region Name and node creation
        /// <summary>
        /// Builds the text that member nodes are shown and matched by.
        /// </summary>
        private string CodeElementName(VCCodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case EnvDTE.vsCMElement.vsCMElementFunction:
                    VCCodeFunction func = codeElement as VCCodeFunction;
                    if (func != null)
                    {
                        try
                        {
                            // Constructors, destructors and ACRX_DECLARE_MEMBERS entries use the
                            // parameter types only. Every other function uses the return type plus
                            // the parameter types, the same form that ClassHasMethod compares
                            // against.
                            if ((func.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionConstructor)
                                    || (func.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionDestructor)
                                    || (func.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1))
                            {
                                return func.get_Prototype((int)
                                      (EnvDTE.vsCMPrototype.vsCMPrototypeParamTypes));
                            }
                            return func.get_Prototype((int)
                                  (EnvDTE.vsCMPrototype.vsCMPrototypeType)
                                  + (int)(EnvDTE.vsCMPrototype.vsCMPrototypeParamTypes));
                        }
                        catch
                        {
                            System.Diagnostics.Trace.WriteLine("Exception: CodeElementName");
                            // If the prototype cannot be read, the plain name is used instead, and
                            // that can then fail to match the text of an existing node.
                            return func.Name;
                        }
                    }
                    return codeElement.Name;

                default:
                    return codeElement.Name;
            }
        }

        /// <summary>
        /// Creates and attaches a node for a member function and returns it. For any other element
        /// kind it adds nothing and returns null.
        /// </summary>
        private ClassExplorerTreeNode CreateMemberNode(TreeNode classNode, VCCodeElement memberElement)
        {
            switch (memberElement.Kind)
            {
                case EnvDTE.vsCMElement.vsCMElementFunction:
                    VCCodeFunction func = (VCCodeFunction)memberElement;
                    int imgIdx = methodIndex;

                    if (func.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionConstructor)
                    {
                        imgIdx = constructorIndex;
                    }
                    else if (func.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionDestructor)
                    {
                        imgIdx = destructorIndex;
                    }
                    if (func.Access == EnvDTE.vsCMAccess.vsCMAccessProtected)
                    {
                        imgIdx++;
                    }
                    else if (func.Access == EnvDTE.vsCMAccess.vsCMAccessPrivate)
                    {
                        imgIdx += 2;
                    }
                    if (func.IsVirtual)
                    {
                        imgIdx += 3;
                    }

                    string decl = func.DeclarationText;
                    // The length check keeps Substring from throwing on declarations shorter than
                    // six characters.
                    if ((decl.Length >= 6) && decl.Substring(0, 6) == "static")
                    {
                        imgIdx += 6;
                    }

                    if (func.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1)
                    {
                        imgIdx = acrxMacroIndex;
                    }
                    ClassExplorerTreeNode cetnClassNode = (ClassExplorerTreeNode)classNode;
                    ClassExplorerTreeNode memberNode = new ClassExplorerTreeNode((EnvDTE.CodeElement)memberElement);
                    memberNode.NodeFont = regularFont;
                    memberNode.ImageIndex = memberNode.SelectedImageIndex = imgIdx;
                    // With grouping on, the member goes under the first method_group in catXml's
                    // entry for the class that lists its bare name, not its signature. Anything
                    // unmatched goes under UnclassifiedMembers.
                    if (bCategoryDisplay)
                    {
                        VCCodeClass parentClass = (VCCodeClass)cetnClassNode.getCodeElement();
                        try
                        {
                            // The categories are looked up again for every member, through the
                            // same query that PopulateClassExec used to create the category nodes.
                            XmlNodeList ndl = GetClassCategories(parentClass);
                            if (ndl == null)
                            {
                                throw new ArgumentNullException();
                            }
                            String xPath = "./method[@name = '" + func.Name + "']";
                            foreach (XmlElement ctgElt in ndl)
                            {
                                XmlNodeList methodNodes = ctgElt.SelectNodes(xPath);
                                if (methodNodes.Count > 0)
                                {
                                    string catName = ctgElt.GetAttribute("name");
                                    TreeNode categoryNode = FindNode(classNode, catName, false);
                                    categoryNode.Nodes.Add(memberNode);
                                    break;
                                }
                            }
                            // No category matched, so the member has not been attached. Throwing
                            // sends it to the catch, which places it under UnclassifiedMembers. A
                            // missing category node ends up there too, because FindNode then
                            // returns null.
                            if (memberNode.Parent == null)
                            {
                                throw new ArgumentNullException();
                            }
                        }
                        catch
                        {
                            TreeNode noCtgNode = FindNode(classNode,
                                                        ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers,
                                                        false);
                            noCtgNode.Nodes.Add(memberNode);
                            System.Diagnostics.Trace.WriteLine("Exception: CreateMemberNode");
                        }
                    }
                    else
                    {
                        classNode.Nodes.Add(memberNode);
                    }
                    // A member shown under a base class is highlighted when the root class already
                    // declares a function with the same return and parameter types.
                    if (!cetnClassNode.isRootClass())
                    {
                        string sig = func.get_Prototype((int)
                              (EnvDTE.vsCMPrototype.vsCMPrototypeType)
                              + (int)(EnvDTE.vsCMPrototype.vsCMPrototypeParamTypes));
                        if (ClassHasMethod((VCCodeClass)cetnClassNode.getRootClass(), sig))
                        {
                            memberNode.NodeFont = boldFont;
                            memberNode.ForeColor = Color.Red;
                        }
                    }
                    return memberNode;
            }
            return null;
        }
        #endregion Name and node creation

        #region Method Override
        /// <summary>
        /// Public, and taking a TreeNode, so a builtin context-menu entry can call it by name with
        /// the selected class node. It runs ImplementMethodToClass on every member under the node.
        /// </summary>
        public void ImplementAllMethodsToClass(TreeNode treeNode)
        {
            try
            {
                ClassExplorerTreeNode parentNode = (ClassExplorerTreeNode)treeNode;
                IEnumerator enm = parentNode.Nodes.GetEnumerator();
                while (enm.MoveNext())
                {
                    // With grouping on, each child is a category node, or the BaseClasses node,
                    // and its children are handled in turn. Nodes that are not methods fail inside
                    // ImplementMethodToClass and are skipped there.
                    if (bCategoryDisplay)
                    {
                        ImplementAllMethodsInCategoryToClass((TreeNode)enm.Current);
                    }
                    else
                    {
                        ImplementMethodToClass((TreeNode)enm.Current);
                    }
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: ImplementAllMethodsToClass");
            }
        }

        /// <summary>
        /// Runs ImplementMethodToClass for every member node under one category node.
        /// </summary>
        public void ImplementAllMethodsInCategoryToClass(TreeNode treeNode)
        {
            try
            {
                ClassExplorerTreeNode categoryNode = (ClassExplorerTreeNode)treeNode;
                IEnumerator enm = categoryNode.Nodes.GetEnumerator();
                while (enm.MoveNext())
                {
                    ImplementMethodToClass((ClassExplorerTreeNode)enm.Current);
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: ImplementAllMethodsInCategoryToClass");
            }
        }

        /// <summary>
        /// Adds to the root class an override of the selected base-class method whose body calls
        /// the base version, then marks the node. Any failure, including a node that is not a
        /// method, is only traced.
        /// </summary>
        public void ImplementMethodToClass(TreeNode treeNode)
        {
            try
            {
                ClassExplorerTreeNode methodNode = (ClassExplorerTreeNode)treeNode;
                VCCodeFunction member = (VCCodeFunction)methodNode.getCodeElement();

                // Constructors, destructors, ACRX_DECLARE_MEMBERS entries and static functions are
                // never overridden.
                if ( member.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionConstructor
                    || member.FunctionKind == EnvDTE.vsCMFunction.vsCMFunctionDestructor
                    || (member.Name.IndexOf("ACRX_DECLARE_MEMBERS") != -1))
                {
                    return;
                }
            
                if (member.DeclarationText.Substring(0,6)=="static")
                {
                    return;
                }
            
                // The class node is one level up, or two when members are grouped into categories.
                ClassExplorerTreeNode aboveNode = (ClassExplorerTreeNode)methodNode.Parent;
                if (bCategoryDisplay)
                {
                    aboveNode = (ClassExplorerTreeNode)aboveNode.Parent;
                }
                VCCodeClass rootClass = (VCCodeClass)aboveNode.getRootClass();
            
                ArrayList parentage = new ArrayList();
                // Collects the class and base nodes on the path from the method up to the root.
                // After Reverse, the list runs root first.
                for (ClassExplorerTreeNode walked = methodNode; walked != null; walked = (ClassExplorerTreeNode)walked.Parent)
                {
                    if (walked.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementClass
                        || walked.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementVCBase)
                    {
                        parentage.Add(walked);
                    }
                }
                parentage.Reverse();
                // Index 1 is the base directly below the root on that path. For Root > BaseClasses
                // > B1 > BaseClasses > B2 > method, the list is [Root, B1, B2], so the body calls
                // B1::name. For a method of the root class itself there is no index 1, and the
                // catch is reached.
                ClassExplorerTreeNode baseNode = (ClassExplorerTreeNode)parentage[1];
                VCCodeClass baseClass = (VCCodeClass)baseNode.getCodeElement();
                
                string sig = member.get_Prototype((int)
                      (EnvDTE.vsCMPrototype.vsCMPrototypeType)
                      + (int)(EnvDTE.vsCMPrototype.vsCMPrototypeParamTypes));
                // If the root class already has this prototype, the node is marked and nothing is
                // added.
                if (ClassHasMethod(rootClass, sig))
                {
                    methodNode.NodeFont = boldFont;
                    methodNode.ForeColor = Color.Red;
                    return;
                }

                EnvDTE.vsCMFunction kind = member.FunctionKind;

                if (member.IsVirtual)
                    kind = EnvDTE.vsCMFunction.vsCMFunctionVirtual;
                
                string codeFileName = rootClass.File;
                // Replaces every ".h" in the path: "C:\src\MyEnt.h" becomes "C:\src\MyEnt.cpp".
                // When that file does not exist, the header itself receives the function.
                codeFileName = codeFileName.Replace(".h", ".cpp");
                if (!System.IO.File.Exists(codeFileName))
                    codeFileName = rootClass.File;

                VCCodeFunction implemented = (VCCodeFunction)rootClass.AddFunction(
                                                              member.Name,
                                                              kind,
                                                              member.TypeString,
                                                              -1,
                                                              member.Access,
                                                              codeFileName);

                // The constness of the base method is copied to the override.
                implemented.IsConstant = member.IsConstant;

                implemented.Comment = "-----------------------------------------------------------------------------";

                string call = "";
                // cnt is raised before use, so unnamed parameters are numbered from 2. For (int,
                // double) with no names, they become param2 and param3, and the call list is
                // "param2, param3".
                int cnt = 1;
                foreach (VCCodeParameter param in member.Parameters)
                {
                    cnt++;
                    if (call != "")
                        call += ", ";

                    call += param.Name;

                    if (param.Name == "")
                        call += ("param" + cnt);

                    implemented.AddParameter(param.Name == "" ? ("param" + cnt) : param.Name.ToString(),
                                            param.TypeString,
                                            -1);
                }

                // For return type T, the body is "\tT retCode = B1::name (a, b) ;\n\treturn
                // (retCode) ;\n". A void function just calls the base version.
                if (member.TypeString != "void")
                {
                    implemented.BodyText = "\t" + member.TypeString + " retCode = "
                                                + baseClass.Name + "::"
                                                + member.Name + " ("
                                                + call + ") ;"
                                                + "\n\treturn (retCode) ;\n";
                }
                else
                {
                    implemented.BodyText = "\t" + baseClass.Name + "::"
                                                + member.Name + " ("
                                                + call + ") ;"
                                                + "\n";
                }

                // Marks the node, as ClassHasMethod would on the next refresh.
                methodNode.NodeFont = boldFont;
                methodNode.ForeColor = Color.Red;
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: ImplementMethodToClass");
            }
        }
        #endregion
        #endregion Member  management
        #endregion Class Specific Management
        
        //
        //

        #region Handlers
        private void classExplorer_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Loads children only when the node's single child is a placeholder or an Error node.
            // Nodes that have already been filled are not reloaded on later expansions.
            ClassExplorerTreeNode treeNode = (ClassExplorerTreeNode)e.Node;

            if (treeNode.Nodes.Count == 1)
            {
                if (((ClassExplorerTreeNode)treeNode.Nodes[0]).getNodeType()
                        == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable
                        || ((ClassExplorerTreeNode)treeNode.Nodes[0]).getNodeType()
                        == ClassExplorerTreeNode.ClassExplorerTreeNodeType.Error)
                {
                    DispatchUpdateNode(treeNode);
                }
            }
        }

        private void classExplorer_DoubleClick(object sender, System.EventArgs e)
        {
            // Opens the selected element's file, or reuses its window, then scrolls to the element
            // and selects its first line.
            ClassExplorerTreeNode treeNode = (ClassExplorerTreeNode)classExplorer.SelectedNode;
            try
            {
                EnvDTE.CodeElement codeElement = treeNode.getCodeElement();
                if (codeElement != null)
                {
                    VCCodeElement vCodeElement = (VCCodeElement)codeElement;

                    EnvDTE.Window nw = null;

                    if (!mDte.ItemOperations.IsFileOpen(vCodeElement.File,
                                                        EnvDTE.Constants.vsViewKindCode))
                    {
                        nw = mDte.ItemOperations.OpenFile(vCodeElement.File,
                                                            EnvDTE.Constants.vsViewKindCode);
                    }
                    else
                    {
                        // An open file's window is found by comparing Document.Path +
                        // Document.Name with the element's File. If no window matches, nw stays
                        // null and the catch is reached.
                        foreach (EnvDTE.Window w in mDte.Windows)
                        {
                            if (w.Document != null)
                            {
                                if ((w.Document.Path + w.Document.Name) == vCodeElement.File)
                                {
                                    nw = w;
                                    break;
                                }
                            }
                        }
                    }
                    nw.Activate();
                    codeElement.StartPoint.TryToShow(EnvDTE.vsPaneShowHow.vsPaneShowAsIs,
                                                        codeElement.EndPoint);


                    EnvDTE.TextSelection se = (EnvDTE.TextSelection)mDte.ActiveDocument.Selection;

                    se.MoveToPoint(codeElement.StartPoint, false);
                    se.SelectLine();

                    treeNode.Toggle();
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: classExplorer_DoubleClick");
            }
        }

        private void categorySwitch_CheckedChanged(object sender, System.EventArgs e)
        {
            // Flips the flag instead of reading Checked, so the two stay in step one flip per
            // CheckedChanged. The whole tree is rebuilt because the layout of member nodes differs
            // between the two modes.
            bCategoryDisplay = !bCategoryDisplay;
            config.SetValueAt(".//Autodesk/Wizards/ObjectARX/ClassExplorer/CategorizeMembers", bCategoryDisplay);
            PopulateSolution();
        }

        private void refreshControlButton_Click(object sender, System.EventArgs e)
        {
            // Rebuilds the whole tree after the usual delay, collapsing every node.
            PopulateSolution();
        }

        //
        #region context menu
        private ArrayList CreateContextMenuFromXml(string query)
        {
            // Adds one menu item per Entry under the query, using the entry's text as the caption.
            // The entries are returned in the same order, so a menu item's Index selects its XML
            // entry. A separator attribute of "true", in any case, starts a new menu column
            // through BarBreak.
            ArrayList items = new ArrayList();

            XmlNodeList ndl = mnuXml.SelectNodes(query + "/Entry");
            foreach (XmlNode mit in ndl)
            {
                MenuItem m = contextMenu.MenuItems.Add(mit.InnerText, new System.EventHandler(ContextMenuHandler));
                items.Add(mit);
                XmlNode brk = mit.Attributes.GetNamedItem("separator");
                if (brk != null && brk.Value.ToLower() == "true")
                {
                    m.BarBreak = true;
                }
            }
            return items;
        }

        private void contextMenu_Popup(object sender, System.EventArgs e)
        {
            // The menu is rebuilt each time it opens, to fit the node under the cursor.
            contextMenu.MenuItems.Clear();

            // Prefers the node under the cursor and selects it, so ContextMenuHandler later acts
            // on it. Without one, it uses the current selection, then the top visible node.
            System.Drawing.Point pt = classExplorer.PointToClient(Cursor.Position);
            ClassExplorerTreeNode n = (ClassExplorerTreeNode)classExplorer.GetNodeAt(pt.X, pt.Y);
            if (n != null)
            {
                classExplorer.SelectedNode = n;
            }
            else
            {
                if (classExplorer.SelectedNode != null)
                {
                    n = (ClassExplorerTreeNode)classExplorer.SelectedNode;
                }
                else
                {
                    n = (ClassExplorerTreeNode)classExplorer.TopNode;
                    classExplorer.SelectedNode = n;
                }
            }
            // An empty tree (the solution was closed) has no node to offer a menu for.
            if (n == null)
                return;
            ClassExplorerTreeNode pn = (ClassExplorerTreeNode)n.Parent;

            ClassExplorerTreeNode.ClassExplorerTreeNodeType tp = n.getNodeType();
            switch (tp)
            {
                // The XPath for the menu section is chosen by node type. A class-level node uses
                // the Class sections when it is a root class and the BaseClass sections otherwise.
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
                    {
                        contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Project");
                        return;
                    }
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.Category:
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.UnclassifiedMembers:
                    {
                        if (pn.isRootClass())
                        {
                            contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class/Category");
                        }
                        else
                        {
                            contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass/Category");
                        }
                        return;
                    }
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.VCObject:
                    {
                        VCCodeElement codeElement = (VCCodeElement)n.getCodeElement();
                        switch (codeElement.Kind)
                        {
                            case EnvDTE.vsCMElement.vsCMElementClass:
                            case EnvDTE.vsCMElement.vsCMElementVCBase:
                                {
                                    if (n.isRootClass())
                                    {
                                        contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class");
                                    }
                                    else
                                    {
                                        contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass");
                                    }
                                    return;
                                }
                            case EnvDTE.vsCMElement.vsCMElementFunction:
                                {
                                    if (bCategoryDisplay)
                                    {
                                        // A grouped method's parent is a category node, so one
                                        // more step up reaches its class.
                                        pn = (ClassExplorerTreeNode)pn.Parent;
                                    }
                                    if (pn.isRootClass())
                                    {
                                        contextMenuItemData = contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Class/Method");
                                    }
                                    else
                                    {
                                        contextMenuItemData = contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass/Method");
                                    }
                                    return;
                                }
                        }
                        // VCObject nodes of any other element kind get the Default section.
                        contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Default");
                        return;
                    }
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses:
                    {
                        contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/BaseClass");
                        return;
                    }
            }

            // Every node type not handled above, such as placeholder or error nodes, gets the
            // Default section.
            contextMenuItemData = CreateContextMenuFromXml(".//ClassExplorer/ContextMenu/Default");
        }

        private void ContextMenuHandler(object sender, System.EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            // Index into the list built by CreateContextMenuFromXml for this opening of the menu.
            XmlNode node = (XmlNode)contextMenuItemData[menuItem.Index];
            if (node == null)
                return;

            ClassExplorerTreeNode n = (ClassExplorerTreeNode)classExplorer.SelectedNode;
            if (n == null)
                return;

            // A builtin entry names a method of this control in its wizard attribute. That method
            // is called by reflection with the selected node as its only argument, so it must
            // accept one TreeNode.
            XmlNode attr = node.Attributes.GetNamedItem("builtin");
            if (attr != null && attr.Value.ToLower() == "true")
            {
                object[] args = { n };
                this.GetType().InvokeMember(node.Attributes.GetNamedItem("wizard").InnerText,
                    BindingFlags.InvokeMethod, null, this, args);

                return;
            }

            // Other entries launch the wizard named by the wizard attribute: with the project's
            // code model for a project node, or with the code element for a VCObject node. Any
            // other node does nothing.
            switch (n.getNodeType())
            {
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
                    {
                        EnvDTE.Project project = n.getProject();
                        if (project != null)
                        {
                            LaunchWizard(node.Attributes.GetNamedItem("wizard").InnerText,
                                            project.CodeModel);
                        }
                        break;
                    }
                case ClassExplorerTreeNode.ClassExplorerTreeNodeType.VCObject:
                    {
                        VCCodeElement codeElement = (VCCodeElement)n.getCodeElement();
                        if (codeElement != null)
                        {
                            LaunchWizard(node.Attributes.GetNamedItem("wizard").InnerText,
                                            codeElement);
                        }
                        break;
                    }
                default:
                    break;
            }
        }
        #endregion context menu
        #endregion Handlers

        #region Connect the IDE events
        /// <summary>
        /// Removes the stored handlers, once Dispose has stopped the refresh loop that re-attaches
        /// them. A control that was never loaded has none.
        /// </summary>
        private void DisconnectIDEEvents()
        {
            // A control that was never loaded has no event objects, and returns here.
            if (solutionEvents == null)
                return;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).AfterClosing -= afterClosingHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).Opened -= openedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectAdded -= projectAddedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRemoved -= projectRemovedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRenamed -= projectRenamedHandler;
            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemAdded -= itemAddedHandler;
            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemRemoved -= itemRemovedHandler;
            ((EnvDTE._dispDocumentEvents_Event)documentEvents).DocumentSaved -= documentSavedHandler;
        }

        /// <summary>
        /// Keeps the IDE's event objects and points the stored handlers at this control's
        /// methods, then attaches them.
        /// </summary>
        private void ConnectIDEEvents()
        {
            // get_DocumentEvents(null) subscribes to the events of all documents, not of a single
            // one.
            solutionEvents = mDte.Events.SolutionEvents;
            solutionItemsEvents = mDte.Events.SolutionItemsEvents;
            documentEvents = mDte.Events.get_DocumentEvents(null);
            afterClosingHandler = new EnvDTE._dispSolutionEvents_AfterClosingEventHandler(OnAfterClosingSolution);
            openedHandler = new EnvDTE._dispSolutionEvents_OpenedEventHandler(OnOpenedSolution);
            projectAddedHandler = new EnvDTE._dispSolutionEvents_ProjectAddedEventHandler(OnProjectAdded);
            projectRemovedHandler = new EnvDTE._dispSolutionEvents_ProjectRemovedEventHandler(OnProjectRemoved);
            projectRenamedHandler = new EnvDTE._dispSolutionEvents_ProjectRenamedEventHandler(OnProjectRenamed);
            itemAddedHandler = new EnvDTE._dispProjectItemsEvents_ItemAddedEventHandler(OnItemAdded);
            itemRemovedHandler = new EnvDTE._dispProjectItemsEvents_ItemRemovedEventHandler(OnItemRemoved);
            documentSavedHandler = new EnvDTE._dispDocumentEvents_DocumentSavedEventHandler(OnDocumentSaved);
            ReConnectIDEEvents();
        }

        /// <summary>
        /// Removes each handler before adding it, so calling this every second from RefreshThread
        /// leaves each handler attached exactly once.
        /// </summary>
        private void ReConnectIDEEvents()
        {
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).AfterClosing -= afterClosingHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).Opened -= openedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectAdded -= projectAddedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRemoved -= projectRemovedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRenamed -= projectRenamedHandler;

            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemAdded -= itemAddedHandler;
            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemRemoved -= itemRemovedHandler;

            ((EnvDTE._dispDocumentEvents_Event)documentEvents).DocumentSaved -= documentSavedHandler;
            //
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).AfterClosing += afterClosingHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).Opened += openedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectAdded += projectAddedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRemoved += projectRemovedHandler;
            ((EnvDTE._dispSolutionEvents_Event)solutionEvents).ProjectRenamed += projectRenamedHandler;

            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemAdded += itemAddedHandler;
            ((EnvDTE._dispProjectItemsEvents_Event)solutionItemsEvents).ItemRemoved += itemRemovedHandler;

            ((EnvDTE._dispDocumentEvents_Event)documentEvents).DocumentSaved += documentSavedHandler;
        }

        public void OnBeforeExecute(string Guid, int ID, Object CustomIn, Object CustomOut, ref bool CancelDefault)
        {
            try
            {
                String cmdName;
                // Looks up the command's name from its GUID and ID. Only Project.AddClass is acted
                // on.
                cmdName = mDte.Commands.Item(Guid, ID).Name;

                switch (cmdName)
                {
                    case "Project.AddClass":
                        {
                            // Starts a fresh list of documents saved during the Add Class command.
                            // OnDocumentSaved fills it when a saved document's ProjectItem cannot
                            // be read.
                            mFileListSaved.Clear();
                            break;
                        }
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: OnBeforeExecute");
            }
        }

        public void OnAfterExecute(string Guid, int ID, Object CustomIn, Object CustomOut)
        {
            try
            {
                String cmdName;
                cmdName = mDte.Commands.Item(Guid, ID).Name;

                switch (cmdName)
                {
                    case "Project.AddClass":
                        {

                            // Resolves the saved file names against the first active project and
                            // queues each item found, so the class wizard's new classes appear
                            // through the normal refresh path.
                            System.Array activeSolutionProjects = (System.Array)mDte.ActiveSolutionProjects;
                            EnvDTE.Project activeSolutionProject = (EnvDTE.Project)activeSolutionProjects.GetValue(0);

                            for (int i = 0; i < mFileListSaved.Count; i++)
                            {
                                string fileName = (string)mFileListSaved[i];
                                EnvDTE.ProjectItem prjItem = activeSolutionProject.ProjectItems.Item(fileName);
                                if (prjItem != null)
                                {
                                    refreshStack.Add(new RefreshThreadInfo(prjItem, EnvDTE.vsCMElement.vsCMElementOther));
                                }
                            }
                            break;
                        }
                }
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: OnAfterExecute");
            }
        }

        public void OnAfterClosingSolution()
        {
            // Leaves the tree empty. contextMenu_Popup then finds no node and shows nothing.
            classExplorer.Nodes.Clear();
        }

        public void OnOpenedSolution()
        {
            PopulateSolution();
        }

        public void OnProjectAdded(EnvDTE.Project project)
        {
            // Appends a node with a placeholder, like PopulateSolutionExec, but only for projects
            // of the same Kind.
            if (project.Kind != "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
                return;
            ClassExplorerTreeNode prjNode = new ClassExplorerTreeNode(project);
            prjNode.NodeFont = regularFont;
            classExplorer.Nodes.Add(prjNode);

            ClassExplorerTreeNode prjChildNode =
                new ClassExplorerTreeNode(ClassExplorerTreeNode.ClassExplorerTreeNodeType.Expandable);
            prjChildNode.NodeFont = regularFont;
            prjNode.Nodes.Add(prjChildNode);
        }

        public void OnProjectRemoved(EnvDTE.Project project)
        {
            // Finds the project node by name among the top-level nodes.
            ClassExplorerTreeNode prjNode = FindNode(null, project.Name, false);
            prjNode.Remove();
        }

        public void OnProjectRenamed(EnvDTE.Project project, string OldName)
        {
            // Looks the node up under its old name, since the node still carries that text.
            ClassExplorerTreeNode prjNode = FindNode(null, OldName, false);
            prjNode.Text = project.Name;
        }

        public void OnItemAdded(EnvDTE.ProjectItem projectItem)
        {
            // Only items of this Kind are queued. RefreshThreadExec later reads their classes and
            // updates the project.
            if (projectItem.Kind != "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}")
                return;
            refreshStack.Add(new RefreshThreadInfo(projectItem, EnvDTE.vsCMElement.vsCMElementOther));
        }

        public void OnItemRemoved(EnvDTE.ProjectItem projectItem)
        {
            // Runs at once on the calling thread instead of being queued.
            UpdateProjectExec(projectItem.ContainingProject);
        }

        public void OnDocumentSaved(EnvDTE.Document doc)
        {
            try
            {
                // Saving a project item queues it, so its classes and then each class node are
                // refreshed over the following seconds.
                if (doc.ProjectItem != null)
                {
                    if (doc.ProjectItem.Kind != "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}")
                        return;
                    refreshStack.Add(new RefreshThreadInfo(doc.ProjectItem, EnvDTE.vsCMElement.vsCMElementOther));
                }
            }
            catch
            {
                // When reading ProjectItem throws and the document has this Kind, its full name is
                // kept for OnAfterExecute to resolve once Add Class finishes.
                if (doc.Kind == "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}")
                {
                    mFileListSaved.Add(doc.FullName);
                }
            }
        }
        #endregion Connect the IDE events

        //
        //

        #region Find
        private void DispatchUpdateNode(TreeNode treeNode)
        {
            // Chooses the loader for a node by its code element kind. Project and BaseClasses
            // nodes have kind Other and are told apart by node type; class and base nodes load
            // through PopulateClass. Any other node is ignored.
            ClassExplorerTreeNode classExNode = (ClassExplorerTreeNode)treeNode;

            switch (classExNode.getCodeElementKind())
            {
                case EnvDTE.vsCMElement.vsCMElementOther:
                    switch (classExNode.getNodeType())
                    {
                        case ClassExplorerTreeNode.ClassExplorerTreeNodeType.ProjectObjet:
                            PopulateProject(classExNode);
                            return;

                        case ClassExplorerTreeNode.ClassExplorerTreeNodeType.BaseClasses:
                            PopulateBaseClass(classExNode);
                            return;
                        default:
                            return;
                    }
                case EnvDTE.vsCMElement.vsCMElementClass:
                case EnvDTE.vsCMElement.vsCMElementVCBase:
                    PopulateClass(classExNode);
                    return;
            }
        }

        /// <summary>
        /// Searches the direct children of from, or the top-level nodes when from is null, for the
        /// first node whose text equals name. With bRecurs it searches depth-first, but every
        /// caller here passes false.
        /// </summary>
        private ClassExplorerTreeNode FindNode(TreeNode from, string name, bool bRecurs)
        {
            TreeNode walked = null;
            if (from == null)
            {
                // The first root node, even when the tree is scrolled past it.
                walked = classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null;
            }
            else
            {
                // FirstNode and NextNode walk the siblings in order, so the earliest match wins
                // when texts repeat.
                walked = from.FirstNode;
            }
            while (walked != null)
            {
                if (walked.Text == name)
                {
                    return (ClassExplorerTreeNode)walked;
                }
                if (bRecurs && (walked.Nodes.Count != 0))
                {
                    ClassExplorerTreeNode rt = FindNode(walked, name, bRecurs);
                    if (rt != null)
                        return rt;
                }
                walked = walked.NextNode;
            }
            return null;
        }

        /// <summary>
        /// Same search as above, matching on node type instead of text.
        /// </summary>
        private ClassExplorerTreeNode FindNode(TreeNode from, ClassExplorerTreeNode.ClassExplorerTreeNodeType type, bool bRecurs)
        {
            TreeNode walked = null;
            if (from == null)
            {
                walked = classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null;
            }
            else
            {
                walked = from.FirstNode;
            }
            while (walked != null)
            {
                if (((ClassExplorerTreeNode)walked).getNodeType() == type)
                {
                    return (ClassExplorerTreeNode)walked;
                }
                if (bRecurs && (walked.Nodes.Count != 0))
                {
                    ClassExplorerTreeNode rt = FindNode(walked, type, bRecurs);
                    if (rt != null)
                        return rt;
                }
                walked = walked.NextNode;
            }
            return null;
        }

        /// <summary>
        /// With grouping on, it looks one level deeper: every child of every direct child, which
        /// includes the base nodes under BaseClasses. Without grouping, it checks the direct
        /// children only.
        /// </summary>
        private ClassExplorerTreeNode FindMethodNodeInClassNode(TreeNode from, string signature)
        {
            if (bCategoryDisplay)
            {
                for (int i = 0; i < from.Nodes.Count; i++)
                {
                    TreeNode ctgNode = from.Nodes[i];
                    for (int j = 0; j < ctgNode.Nodes.Count; j++)
                    {
                        if (ctgNode.Nodes[j].Text == signature)
                            return (ClassExplorerTreeNode)ctgNode.Nodes[j];
                    }
                }
                return null;
            }
            return FindNode(from, signature, false);
        }

        /// <summary>
        /// Collects every function node whose text equals signature under from, in depth-first
        /// order. It descends through non-function nodes only, so it never looks inside a method
        /// node.
        /// </summary>
        private ArrayList FindMethodNodes(TreeNode from, string signature)
        {
            ArrayList arr = new ArrayList();
            ClassExplorerTreeNode walked = null;
            if (from == null)
            {
                walked = (ClassExplorerTreeNode)classExplorer.TopNode;
            }
            else
            {
                walked = (ClassExplorerTreeNode)from.FirstNode;
            }
            while (walked != null)
            {
                if (walked.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementFunction)
                {
                    if (walked.Text == signature)
                    {
                        arr.Add(walked);
                    }
                }
                else if (walked.Nodes.Count != 0)
                {
                    arr.AddRange(FindMethodNodes(walked, signature));
                }
                walked = (ClassExplorerTreeNode)walked.NextNode;
            }
            return arr;
        }

        /// <summary>
        /// Collects every class or base node showing a class with the same name and file. A
        /// non-matching class node is searched inside, so nested base subtrees are covered; a
        /// matching node is added without searching below it.
        /// </summary>
        private ArrayList FindClassNodes(TreeNode from, VCCodeClass codeClass)
        {
            ArrayList arr = new ArrayList();
            ClassExplorerTreeNode walked = null;
            if (from == null)
            {
                walked = (ClassExplorerTreeNode)(classExplorer.Nodes.Count > 0 ? classExplorer.Nodes[0] : null);
            }
            else
            {
                walked = (ClassExplorerTreeNode)from.FirstNode;
            }
            while (walked != null)
            {
                if ((walked.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementClass) ||
                    (walked.getCodeElementKind() == EnvDTE.vsCMElement.vsCMElementVCBase))
                {
                    VCCodeClass cc = (VCCodeClass)walked.getCodeElement();
                    if ((cc.Name == codeClass.Name) &&
                        (cc.File == codeClass.File))
                    {
                        arr.Add(walked);
                    }
                    else
                    {
                        arr.AddRange(FindClassNodes(walked, codeClass));
                    }
                }
                else if (walked.Nodes.Count != 0)
                {
                    arr.AddRange(FindClassNodes(walked, codeClass));
                }
                walked = (ClassExplorerTreeNode)walked.NextNode;
            }
            return arr;
        }

        #endregion Find

        #region Refreshing
        /// <summary>
        /// Once a second, processes at most one queued item and re-attaches the IDE handlers, both
        /// on the UI thread through Invoke. Exceptions are traced and the loop keeps going.
        /// </summary>
        private void RefreshThread()
        {
            while (true)
            {
                try
                {
                    if (refreshStack.Count != 0)
                    {
                        this.Invoke(new RunRefreshThread(RefreshThreadExec));
                    }
                    this.Invoke(new RunRefreshThread(ReConnectIDEEvents));
                }
                catch
                {
                    System.Diagnostics.Trace.WriteLine("Exception: RefreshThread");
                }
                System.Threading.Thread.Sleep(1000);
            }
        }

        private void RefreshThreadExec()
        {
            // Takes the oldest item. A project item expands into one queued item per class, so
            // saving a file with two classes updates the project on the first tick and each class
            // on the next two.
            RefreshThreadInfo objInfo = (RefreshThreadInfo)refreshStack[0];
            refreshStack.RemoveAt(0);
            switch (objInfo.objInfoKind)
            {
                case EnvDTE.vsCMElement.vsCMElementOther:
                    {
                        EnvDTE.ProjectItem prjItem = (EnvDTE.ProjectItem)objInfo.objInfo;
                        // Classes from the file's code model go back into the queue as class items
                        // instead of being updated here.
                        VCFileCodeModel codeElt = (VCFileCodeModel)prjItem.FileCodeModel;
                        foreach (EnvDTE.CodeElement ele in codeElt.Classes)
                        {
                            if (ele.Kind != EnvDTE.vsCMElement.vsCMElementClass)
                                continue;

                            refreshStack.Add(new RefreshThreadInfo(ele,
                                                                    ele.Kind));
                        }

                        UpdateProjectExec(prjItem.ContainingProject);
                        break;
                    }
                case EnvDTE.vsCMElement.vsCMElementClass:
                    UpdateClassExec(objInfo.objInfo);
                    break;
                default:
                    break;
            }
        }
        #endregion Refreshing

        //
        //

        #region Launch wizards
        private void LaunchWizard(string path, object parent)
        {
            // parent is either a project's VCCodeModel, in which case the name is empty, or a code
            // element, whose name is passed to the wizard.
            VCCodeModel cfg = parent as VCCodeModel;
            EnvDTE.Project prj = null;
            string name = "";
            if (cfg != null)
            {
                prj = cfg.Parent;
                name = "";
            }
            else
            {
                VCCodeElement elt = parent as VCCodeElement;
                prj = elt.Project;
                name = elt.Name;
            }

            // When no document is active, or the active one belongs to another project, a file
            // holding the project's first VC code element is opened or brought to the front. Any
            // failure here is ignored.
            if ((mDte.ActiveDocument == null) ||
                (mDte.ActiveDocument.ProjectItem == null) ||
                (mDte.ActiveDocument.ProjectItem.ContainingProject != prj))
            {
                try
                {
                    VCCodeElement firstElement = null;
                    for (int i = 1; i <= prj.CodeModel.CodeElements.Count; i++)
                    {
                        firstElement = prj.CodeModel.CodeElements.Item(i) as VCCodeElement;
                        if (firstElement != null)
                            break;
                    }
                    if (firstElement != null)
                    {
                        EnvDTE.Window nw = null;

                        if (!mDte.ItemOperations.IsFileOpen(firstElement.File,
                                                            EnvDTE.Constants.vsViewKindCode))
                        {
                            nw = mDte.ItemOperations.OpenFile(firstElement.File,
                                                                EnvDTE.Constants.vsViewKindCode);
                        }
                        else
                        {
                            foreach (EnvDTE.Window w in mDte.Windows)
                            {
                                if (w.Document != null)
                                {
                                    if ((w.Document.Path + w.Document.Name) == firstElement.File)
                                    {
                                        nw = w;
                                        break;
                                    }
                                }
                            }
                        }
                        nw.Activate();
                    }
                }
                catch
                {
                }
            }

            // The wiz* fields are filled before Start, and AsynchLaunch reads them on the new
            // thread.
            Thread thread = new Thread(new ThreadStart(AsynchLaunch));

            thread.Name = "WizardThread";

            wizProject = prj;
            wizParent = parent;
            wizParentName = name;
            wizPath = path;

            thread.Start();
        }

        private void AsynchLaunch()
        {
            // Waits one second, then builds the context array for DTE.LaunchWizard. It holds the
            // project's items when there is no parent name and the parent element otherwise. The
            // project directory is FullName up to its last backslash: "C:\p\x.vcproj" gives
            // "C:\p".
            System.Threading.Thread.Sleep(1000);
            object[] args = {
                "{0F90E1D1-4999-11D1-B6D1-00A0C90F2744}",
                wizProject.Name,
                (wizParentName == "" ? wizProject.ProjectItems : wizParent),
                wizProject.FullName.Substring(0, wizProject.FullName.LastIndexOf("\\")),
                wizParentName,
                VSPath(),
                false
            };

            try
            {
                // The wizard file is found by appending wizPath to the install directory from
                // VSPath. Failures are only traced.
                mDte.LaunchWizard(VSPath() + wizPath, ref args);
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: AsynchLaunch");
            }
        }

        private string VSPath()
        {
            try
            {
                // Reads ProductDir from HKLM\SOFTWARE\Microsoft\VisualStudio\<running
                // version>\Setup\VS.
                Microsoft.Win32.RegistryKey registryKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\" + mDte.Application.Version + "\\Setup\\VS");
                String path = registryKey.GetValue("ProductDir").ToString();
                registryKey.Close();

                return path;
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception: VSPath");
            }
            // Returned when the key or value is missing, which leaves wizPath to be resolved on
            // its own.
            return "";
        #endregion Launch wizards
        }
    }
}
