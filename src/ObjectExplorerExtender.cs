/*
 * Sorts the child nodes of an Object Explorer container into virtual folders by moving tree nodes
 * under folder nodes chosen from rules held in the shared Folders object. ReorganizeNodes
 * schedules a one-shot Windows Forms timer. Its tick flattens the container's children, creates
 * the filter folder, the agent job category folders and the rule folders, and asks GetFolderName
 * where each node belongs. It then drops earlier folder nodes that Folders.IsOrphan reports. Rules
 * are matched with SQL LIKE style patterns through ContainsLike, scoped by the container's
 * navigation context. Node metadata such as Urn path, context and invariant name comes from a tree
 * node's INodeInformation service, and nodes that lack it fall back to their parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SsmsVirtualFolders
{    
    /// <summary>
    /// One instance serves every container node; the rule list and the job list it consults live in
    /// the shared Folders object.
    /// </summary>
    public class ObjectExplorerExtender : IObjectExplorerExtender
    {
        /// <summary>
        /// Created in the constructor with a back-reference to this extender; it holds the folder
        /// rule list and the agent job list that the grouping reads.
        /// </summary>
        public Folders Folders;
        /// <summary>
        /// Tag given to rule folder nodes; IsVirtualFolder tests it, and only nodes carrying it can
        /// be deleted through DeleteFolder.
        /// </summary>
        public const string SchemaFolderNodeTag = "SchemaFolder";
        /// <summary>
        /// Used both as the Name of the filter folder node and as the folderName of its rule entry,
        /// so one key serves the tree lookup and the list lookup.
        /// </summary>
        public const string DynamicFolderNodeTag = "dynamicfolder";
        /// <summary>
        /// Tag for the agent job category folders; those are recognised by their Name instead,
        /// through IsSQLAgentJobVirtualFolder.
        /// </summary>
        public const string SQLAgentJobNodeTag = "sqlagentjobfolder";

        public VirtualFolderOptions Options
        {
            get;
        }
        /// <summary>
        /// Service provider used only to reach the Object Explorer service in
        /// GetObjectExplorerTreeView.
        /// </summary>
        private System.IServiceProvider Package
        {
            get;
        }
        // Folders replaces its list when the stored folders arrive, so the current one is read each time.
        private List<(string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode treeNode, string color)> _folders => Folders._folderList;
        public ObjectExplorerExtender(System.IServiceProvider package, VirtualFolderOptions options)
        {
            Package = package;
            Options = options;
            // Folders receives this instance, and _folders reads through it, so it must be
            // assigned before any grouping member runs.
            Folders = new Folders(this, options);
        }
        public bool IsDemoLicense()
        {
            return Options.IsDemoLicense();
        }
        /// <summary>
        /// Returns the name of the folder node a child should move into, an empty string for the
        /// fixed system containers, or null when no rule or fallback applies; the grouping treats
        /// empty and null alike as "stay under the container".
        /// </summary>
        public string GetFolderName(TreeNode node, string navigationContext)
        {
            var nodeText = node.Text;
            if (IsSystemObject(node.Text)) return "";

            switch (Options.FolderGrouping)
            {
                case FolderGrouping.VirtualFolders:
                    // Lookup order sets precedence: a filter-folder match in this context wins
                    // first, then the agent job categories, then any folder rule for this context,
                    // then a universal folder in any context. A miss from List.Find returns a
                    // default tuple whose folderName is null, which IsNullOrEmpty treats as no
                    // match.
                    var folderName = _folders.Find(x => x.navigationContext == navigationContext && x.folderName == DynamicFolderNodeTag && ContainsLike(nodeText, x.match)).folderName;
                    if (!string.IsNullOrEmpty(folderName)) return folderName;

                    // Job nodes are matched by name against the job list held by Folders, whether
                    // they still sit under the Jobs container or already inside a category folder.
                    if (node.Parent != null && (IsSQLAgentJobFolder(node.Parent) || IsSQLAgentJobVirtualFolder(node.Parent)))
                    {
                        folderName = _SQLAgentJobVirtualFolderName();
                        if (!string.IsNullOrEmpty(folderName)) return folderName;
                    }

                    folderName = _folders.Find(x => x.navigationContext == navigationContext && ContainsLike(nodeText, x.match)).folderName;
                    if (!string.IsNullOrEmpty(folderName)) return folderName;

                    //only show dynamic folder if no other rule applies
                    folderName = _folders.Find(x => x.universal == true && ContainsLike(nodeText, x.match)).folderName;
                    if (!string.IsNullOrEmpty(folderName)) return folderName;

                    // With the Schema fallback, a node without node information, or whose text
                    // before its own name holds no dot, gets no folder.
                    if (Options.FolderGroupingFallback == FolderTypeFallBack.Schema)
                    {
                        var schema = GetNodeSchema(node);
                        if (schema == null) return null;
                        var dotIndex = schema.IndexOf('.');
                        if (dotIndex != -1)
                        {
                            schema = schema.Substring(0, dotIndex);
                        }
                        else return null;
                    }
                    // A node that passed the check above is assigned a folder named by the
                    // upper-cased first character of its text, so "orders" gives "O".
                    if (Options.FolderGroupingFallback == FolderTypeFallBack.Schema)
                    {
                        if (!string.IsNullOrEmpty(nodeText))
                        {
                            return nodeText.Substring(0, 1).ToUpper();
                        }
                    }
                    break;
            }
            return null;

            // Checks run in a fixed order, so a disabled replication job lands in the disabled
            // folder; each check is skipped when its option is off, and a job that fits none
            // yields an empty string.
            string _SQLAgentJobVirtualFolderName()
            {
                if (Options.ShowSQLAgentJobsDisabled)
                {
                    if (Folders._joblist.Exists(x => x.name == node.Text && x.enabled == 0))
                    {
                        return "sqlagentjobsdisabled";
                    }
                }

                if (Options.ShowSQLAgentJobsReportingServices) {
                    if (Folders._joblist.Exists(x => x.name == node.Text && x.category == "Report Server"))
                    {
                        return "sqlagentjobsreportserver";
                    }
                }

                if (Options.ShowSQLAgentJobsReplication)
                {
                    // Any category containing REPL- counts as replication, while the report server
                    // category must match exactly.
                    if (Folders._joblist.Exists(x => x.name == node.Text && x.category.Contains("REPL-")))
                    {
                        return "sqlagentjobsreplication";
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Matches source against one or more patterns separated by ';', comparing upper-cased text
        /// so case is ignored; '%' matches any run of characters and '_' exactly one. Example: like
        /// "usp_%;TMP%" and source "usp_GetX" give the first regex ^USP..*$, which matches. An
        /// empty source or pattern never matches.
        /// </summary>
        public bool ContainsLike(string source, string like)
        {
            if (string.IsNullOrEmpty(source)) return false;
            if (string.IsNullOrEmpty(like)) return false;
            string[] rows = like.Split(new char[] { ';' });
            foreach (var row in rows)
            {
                // Regex.Escape leaves '_' and '%' untouched, so they survive to become wildcards
                // while every other regex character stays literal; the anchors force the whole
                // name to match.
                Regex re = new Regex("^" + Regex.Escape(row.ToUpper()).Replace("_", ".").Replace("%", ".*") + "$");
                if (re.IsMatch(source.ToUpper())) return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the tree through a non-public instance property named Tree on the Object Explorer
        /// service, found by reflection; returns null when the service or the property is missing,
        /// so callers must check.
        /// </summary>
        public TreeView GetObjectExplorerTreeView()
        {
            IObjectExplorerService objectExplorerService = (IObjectExplorerService)Package.GetService(typeof(IObjectExplorerService));
            if (objectExplorerService != null)
            {
                var objectExplorerInfo = objectExplorerService.GetType().GetProperty("Tree",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (objectExplorerInfo != null) return (TreeView)objectExplorerInfo.GetValue(objectExplorerService, null);
            }
            return null;
        }

        private INodeInformation GetNodeInformation(TreeNode node)
        {
            INodeInformation nodeInformation = null;
            // Nodes that are not service providers, or that return no INodeInformation, yield
            // null, which the lookups below handle by falling back to the parent.
            var nodeServiceProvider = node as IServiceProvider;
            if (nodeServiceProvider != null)
            {
                nodeInformation = nodeServiceProvider.GetService(typeof(INodeInformation)) as INodeInformation;
            }
            return nodeInformation;
        }

        private bool IsVirtualFolder(TreeNode node)
        {
            return node != null && node.Tag != null && node.Tag.ToString() == SchemaFolderNodeTag;
        }
        private bool IsDynamicFolder(TreeNode node)
        {
            return node != null && node.Name != null && node.Name == DynamicFolderNodeTag;
        }
        private bool IsSQLAgentJobFolder(TreeNode node)
        {
            return GetNodeUrnPath(node) == "Server/JobServer/JobsFolder";
        }

        private bool IsSQLAgentJobVirtualFolder(TreeNode node)
        {
            return IsSQLAgentJobVirtualFolder(node.Name);
        }
        /// <summary>
        /// The three fixed category folder names; checked both against tree node names and against
        /// rule entry names.
        /// </summary>
        private bool IsSQLAgentJobVirtualFolder(string folderName)
        {
            return new List<string>() { "sqlagentjobsdisabled", "sqlagentjobsreplication", "sqlagentjobsreportserver" }.Contains(folderName);
        }


        public DialogResult AddFolder(TreeNode node)
        {
            return Folders.Add(this, node);
        }

        public DialogResult EditFolder(TreeNode node)
        {
            return Folders.Edit(this, node);
        }

        /// <summary>
        /// Only rule folders tagged SchemaFolder are removed and persisted; the filter and job
        /// category folders are ignored here.
        /// </summary>
        public void DeleteFolder(TreeNode node)
        {
            string navigationContext = GetNavigationContext(node);
            if (IsVirtualFolder(node))
            {
                Folders.Remove(node.Name, navigationContext);
                Folders.SaveToDB();
            }
        }

        /// <summary>
        /// Returns a new connection object built from the node's connection info, or null when the
        /// node has no node information or no connection.
        /// </summary>
        public SqlConnection GetSqlConnection(TreeNode node)
        {
            INodeInformation nodeInformation = null;
            SqlConnection connection = null;
            var nodeServiceProvider = node as IServiceProvider;
            if (nodeServiceProvider != null)
            {
                nodeInformation = nodeServiceProvider.GetService(typeof(INodeInformation)) as INodeInformation;
                if (nodeInformation?.Connection != null)
                {
                    connection = (SqlConnection)nodeInformation.Connection.CreateConnectionObject();
                }
            }
            return connection;
        }

        /// <summary>
        /// Nodes that are not ILazyLoadingNode count as not expanding.
        /// </summary>
        public bool GetNodeExpanding(TreeNode node)
        {
            var NodeExpand = node as ILazyLoadingNode;
            if (NodeExpand != null) return NodeExpand.Expanding;
            else return false;
        }

        /// <summary>
        /// Falls back in order: the node's own path, the category folder's name, the parent's path,
        /// then the filter folder's Tag. Because the parent test comes first, a filter folder under
        /// a node with information reports the parent's path.
        /// </summary>
        public string GetNodeUrnPath(TreeNode node)
        {
            INodeInformation nodeInformation = GetNodeInformation(node);
            if(nodeInformation != null) return nodeInformation.UrnPath;
            else
            {
                if (IsSQLAgentJobVirtualFolder(node.Name)) return node.Name;
                if(node.Parent != null)
                {
                    INodeInformation nodeParentInformation = GetNodeInformation(node.Parent);
                    if (nodeParentInformation != null) return nodeParentInformation.UrnPath;                    
                }
                // The filter folder's Tag is the navigation context plus "/dynamicfolder", set in
                // _createFilterFolder.
                if (node.Name == DynamicFolderNodeTag) return node.Tag.ToString();
                return null;
            }
        }

        /// <summary>
        /// Gives the position where virtual folders are inserted under a container node. A result
        /// of -1 means no fixed position applies. Only the databases, tables, views and stored
        /// procedures folders get an index. Inserts clamp it to the children's range, as .NET
        /// Framework's TreeNodeCollection.Insert does (Mono's throws outside it).
        /// </summary>
        private int getUrnFolderIndex(string urnPath)
        {
            int i = -1;
            switch (urnPath)
            {                
                // These containers get -1, the same as any unlisted path; Math.Max clamps it to 0
                // at insert time, so folders start at the top of the children.
                case "Server/JobServer/AlertsFolder":
                case "Server/JobServer/JobsFolder":
                case "Server/LoginsFolder":
                case "Server/Database/SynonymsFolder":
                case "Server/Database/Table-valuedFunctionsFolder":
                case "Server/Database/Scalar-valuedFunctionsFolder":
                case "Server/Database/SystemTablesFolder":
                case "Server/Database/SystemViewsFolder":
                case "Server/Database/SystemStoredProceduresFolder":
                    break;
                // Example: index 2 puts the first folder after two existing children and later
                // folders at 3, 4 and so on, because each insert increments the index; with fewer
                // children the insert clamps to the end.
                case "Server/DatabasesFolder":
                    i = 2;
                    break;
                case "Server/Database/UserTablesFolder":
                    i = 3;
                    break;
                case "Server/Database/ViewsFolder":
                    i = 1;
                    break;
                case "Server/Database/StoredProceduresFolder":
                    i = 1;
                    break;
                default:
                    break;
            }
            return i;
        }

        /// <summary>
        /// Unlike the path and context lookups, this has no parent fallback and returns null for a
        /// node without information.
        /// </summary>
        public string GetNodeFullName(TreeNode node)
        {
            INodeInformation nodeInformation = GetNodeInformation(node);
            if (nodeInformation != null) {
                return nodeInformation.InvariantName;
            }
            return null;
        }

        /// <summary>
        /// Folder nodes without their own information take the parent's context, so a folder and
        /// its container share one key into the rule list.
        /// </summary>
        public string GetNavigationContext(TreeNode node)
        {
            INodeInformation nodeInformation = GetNodeInformation(node);
            if (nodeInformation != null)
            {                
                return nodeInformation.NavigationContext;
            }
            else
            {
                if (node.Parent != null)
                {
                    INodeInformation nodeParentInformation = GetNodeInformation(node.Parent);
                    if (nodeParentInformation != null) return nodeParentInformation.NavigationContext;
                }
                return null;

            }
        }

        /// <summary>
        /// Strips "." plus the node's Name from the end of its InvariantName and returns the rest;
        /// null when there is no information or the invariant name does not end that way.
        /// </summary>
        private string GetNodeSchema(TreeNode node)
        {
            INodeInformation nodeInformation = GetNodeInformation(node);
            if (nodeInformation != null)
            {
                if (nodeInformation.InvariantName.EndsWith("." +nodeInformation.Name))
                    return nodeInformation.InvariantName.Substring(0, nodeInformation.InvariantName.Length - nodeInformation.Name.Length -1) ;
            }
            return null;
        }

        /// <summary>
        /// These container labels are never grouped; GetFolderName returns an empty string for
        /// them, so they stay, or move back, under the container.
        /// </summary>
        private bool IsSystemObject(string nodeText)
        {
            switch (nodeText)
            {
                case "System Databases":
                case "Database Snapshots":
                case "System Tables":
                case "FileTables":
                case "External Tables":
                case "Graph Tables":
                case "System Views":
                case "System Stored Procedures":
                    return true;
                default: 
                    return false;
            }
        }

        /// <summary>
        /// The work is deferred, so this returns before any node has moved.
        /// </summary>
        public void ReorganizeNodes(TreeNode node, TreeNode nodeExpand = null, bool expand = false)
        {
            TimedStartReorganizeFolders(node, nodeExpand, expand);
        }
        private void TimedStartReorganizeFolders(TreeNode node, TreeNode nodeExpand = null, bool expand = false)
        {
            try
            {
                var treeView = GetObjectExplorerTreeView();
                treeView.Cursor = Cursors.AppStarting;

                // This is the Windows Forms timer, so the tick runs on the UI thread that owns the
                // tree, after the current message handling is done.
                Timer nodeExpanding = new Timer();
                nodeExpanding.Interval = 10;

                EventHandler nodeExpandingEvent = null;
                nodeExpandingEvent = (o, e) => {

                    // Unhooking, stopping and disposing inside the handler makes the timer fire
                    // once.
                    nodeExpanding.Tick -= nodeExpandingEvent;
                    nodeExpanding.Stop();
                    nodeExpanding.Dispose();

                    // The container's Urn path picks the first insert index and its context
                    // selects which rules apply; new rule folders are tagged SchemaFolder.
                    ReorganizeNodes(node, SchemaFolderNodeTag, getUrnFolderIndex(GetNodeUrnPath(node)), GetNavigationContext(node));

                    // When expand is true, nodeExpand must be non-null.
                    if (expand) nodeExpand.Expand();

                    treeView.Cursor = Cursors.Default;
                };
                nodeExpanding.Tick += nodeExpandingEvent;
                nodeExpanding.Start();
            }
            catch (Exception ex)
            {
                // Covers only setting up the timer and cursor, including a null tree from
                // GetObjectExplorerTreeView; errors in the tick handler are raised later, outside
                // this try.
                MessageBox.Show(ex.StackTrace+ex.Message +":OE02", "Error", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Folders must exist before grouping, since grouping looks them up by key in node.Nodes.
        /// Returns the number of rule entries, not the number of moved nodes.
        /// </summary>
        public int ReorganizeNodes(TreeNode node, string nodeTag, int folderNodeIndex, string navigationContext)
        {
            // Label editing is switched off while nodes move and restored after cleanup.
            bool labelEditEnabled = node.TreeView.LabelEdit;
            node.TreeView.LabelEdit = false;


            // flatNodeList maps each child to move to the collection it came from;
            // virtualFolderList records the names of folder nodes that existed before this pass,
            // the only candidates for cleanup.
            var flatNodeList = new Dictionary<TreeNode, TreeNodeCollection>();
            var virtualFolderList = new Dictionary<string, string>();
            int nodesCount = 0;
            nodesCount =_prepareNodesToMove();

            if (Options.ShowDynamicFilter )
            {
                // When the filter folder is shown, later folders are inserted after it, because
                // _createFilterFolder returns the advanced index.
                folderNodeIndex = _createFilterFolder();
                _updateFilterFolder();
            }
            else
            {
                _suppressFilterFolder();
            }
            // Category folders only appear under the agent Jobs container.
            if (IsSQLAgentJobFolder(node))
            {
                if (Options.ShowSQLAgentJobsDisabled || Options.ShowSQLAgentJobsReplication || Options.ShowSQLAgentJobsReportingServices)
                    nodesCount = _createCategoryFolders();
                else
                    _suppressCategoryFolders();
            }
            nodesCount = _createVirtualFolders();
            nodesCount = _groupNodesToFolders();
            nodesCount = _cleanVirtualFolders();
            node.TreeView.LabelEdit = labelEditEnabled;
            return _folders.Count;

            int _createVirtualFolders()
            {
                //add the folders of the folder list into the object explorer node tree
                int _count = 0;
                // Sorting the tuples orders folders by folderName first, so they are inserted in
                // alphabetical order.
                _folders.Sort();
                // For this context the filter and category entries were either given nodes above
                // or removed, so the ContainsKey test keeps them from being created twice.
                for (int i = 0; i < _folders.Count; i++)
                {
                    // Universal folders are created under every context, not just the
                    // matching one.
                    if (_folders[i].navigationContext == navigationContext || _folders[i].universal)
                    {
                        string folderName = _folders[i].folderName;
                        if (!node.Nodes.ContainsKey(folderName))
                        {
                            VirtualFolderTreeNode virtualFolderTreeNode = new VirtualFolderTreeNode(node)
                            {
                                Name = folderName,
                                Text = folderName,
                                Tag = nodeTag,
                                ImageKey = _folders[i].color,
                                SelectedImageKey = _folders[i].color
                            };
                            Folders.AddOrUpdate(_folders[i].folderName, navigationContext, _folders[i].match, _folders[i].shared, _folders[i].universal, virtualFolderTreeNode, _folders[i].color);
                            // Example: with folderNodeIndex 2 and five children, three new folders
                            // go in at 2, 3 and 4 in name order.
                            node.Nodes.Insert(Math.Min(Math.Max(folderNodeIndex++, 0), node.Nodes.Count), virtualFolderTreeNode);
                            _count++;
                        }
                    }
                }
                return _count;
            }
            int _createFilterFolder()
            {
                //add filter folder into object explorer node tree
                if (!node.Nodes.ContainsKey(DynamicFolderNodeTag))
                {
                    VirtualFolderTreeNode virtualFolderTreeNode = new VirtualFolderTreeNode(node, this)
                    {
                        Name = DynamicFolderNodeTag,
                        Text = "(Click here to filter)",
                        Tag = navigationContext + "/" + DynamicFolderNodeTag,
                        ImageKey = "DynamicVirtualFolder",
                        SelectedImageKey = "DynamicVirtualFolder"
                    };

                    // The rule entry starts with the prompt text as its match; _updateFilterFolder
                    // then replaces it with the typed filter or an empty match.
                    Folders.AddOrUpdate(DynamicFolderNodeTag, navigationContext, virtualFolderTreeNode.Text, true, false, virtualFolderTreeNode, "");
                    node.Nodes.Insert(Math.Min(Math.Max(folderNodeIndex++, 0), node.Nodes.Count), virtualFolderTreeNode);
                }
                // The index only advances when the folder was inserted now; an existing filter
                // folder leaves it unchanged.
                return folderNodeIndex;
            }
            void _updateFilterFolder()
            {
                //update text of dynamic folder prepending and appending %
                //and updating folder list
                var dynamicFilter = _folders.Find(x => x.navigationContext == navigationContext && x.folderName == DynamicFolderNodeTag);
                // A default tuple from Find has a null match, so a filter with no entry for this
                // context is skipped.
                if (node.Nodes.IndexOfKey(DynamicFolderNodeTag) >= 0 && dynamicFilter.match != null)//prepend % at the beginning and end
                {
                    if (node.Nodes[DynamicFolderNodeTag].Text != null)
                    {
                        // Example: a node text of "cust" becomes the match "%cust%", so any name
                        // containing CUST in any case moves into the filter folder; spaces are
                        // dropped, so "my tab" filters on "%mytab%". An untouched prompt leaves
                        // empty text and an empty match, which ContainsLike never matches.
                        var text = node.Nodes[DynamicFolderNodeTag].Text.Replace("(Click here to filter)", "").Replace(" ", "");
                        if (!string.IsNullOrEmpty(text))
                            if ("%" + text + "%" != dynamicFilter.match)
                            {
                                Folders.AddOrUpdate(dynamicFilter.folderName, navigationContext, "%" + text + "%", true, false, dynamicFilter.treeNode, "");
                            }
                        if (string.IsNullOrEmpty(text))
                        {
                            Folders.AddOrUpdate(dynamicFilter.folderName, navigationContext, "", true, false, dynamicFilter.treeNode, "");

                        }
                    }
                }

            }

            int _createCategoryFolders()
            {
                //create SQL agent job category folders
                int _count = 0;

                // The job list is loaded before the jobs are grouped. It is awaited on a pool thread,
                // so its continuation does not wait for this (UI) thread.
                System.Threading.Tasks.Task.Run(() => Folders.retrieveJobsAsync(node)).Wait();


                // The folders are inserted in the order disabled, replication, reporting services,
                // each taking the next index; a turned-off option drops that folder's rule entries
                // in every context.
                string SQLAgentJobName = "sqlagentjobsdisabled";
                //create folder for disabled jobs
                if (Options.ShowSQLAgentJobsDisabled)
                {
                    if (!node.Nodes.ContainsKey(SQLAgentJobName))
                    {
                        VirtualFolderTreeNode sqlAgentJobTreeNode = new VirtualFolderTreeNode(node)
                        {
                            Name = SQLAgentJobName,
                            Text = "Disabled Jobs",
                            Tag = SQLAgentJobNodeTag,
                            ImageKey = "VirtualFolder",
                            SelectedImageKey = "VirtualFolder",
                        };
                        Folders.AddOrUpdate(SQLAgentJobName, navigationContext, "Disabled Jobs", true, false, sqlAgentJobTreeNode, "");
                        node.Nodes.Insert(Math.Min(Math.Max(folderNodeIndex++, 0), node.Nodes.Count), sqlAgentJobTreeNode);
                        _count++;
                    }
                }
                else
                    _folders.RemoveAll(x => x.folderName == SQLAgentJobName);


                SQLAgentJobName = "sqlagentjobsreplication";
                //create folder for replication jobs
                if (Options.ShowSQLAgentJobsReplication)
                {
                    if (!node.Nodes.ContainsKey(SQLAgentJobName))
                    {
                        VirtualFolderTreeNode sqlAgentJobTreeNode = new VirtualFolderTreeNode(node)
                        {
                            Name = SQLAgentJobName,
                            Text = "Replication Jobs",
                            Tag = SQLAgentJobNodeTag,
                            ImageKey = "VirtualFolder",
                            SelectedImageKey = "VirtualFolder",
                        };
                        Folders.AddOrUpdate(SQLAgentJobName, navigationContext, "Replication Jobs", true, false, sqlAgentJobTreeNode, "");

                        node.Nodes.Insert(Math.Min(Math.Max(folderNodeIndex++, 0), node.Nodes.Count), sqlAgentJobTreeNode);
                        _count++;
                    }
                }

                else
                    _folders.RemoveAll(x => x.folderName == SQLAgentJobName);

                SQLAgentJobName = "sqlagentjobsreportserver";
                //create folder for reporting services jobs
                if (Options.ShowSQLAgentJobsReportingServices)
                {
                    if (!node.Nodes.ContainsKey(SQLAgentJobName))
                    {
                        VirtualFolderTreeNode sqlAgentJobTreeNode = new VirtualFolderTreeNode(node)
                        {
                            Name = SQLAgentJobName,
                            Text = "Reporting Services Jobs",
                            Tag = SQLAgentJobNodeTag,
                            ImageKey = "VirtualFolder",
                            SelectedImageKey = "VirtualFolder",
                        };
                        Folders.AddOrUpdate(SQLAgentJobName, navigationContext, "Reporting Services Jobs", true, false, sqlAgentJobTreeNode, "");

                        node.Nodes.Insert(Math.Min(Math.Max(folderNodeIndex++, 0), node.Nodes.Count), sqlAgentJobTreeNode);
                        _count++;
                    }
                }
                else
                    _folders.RemoveAll(x => x.folderName == SQLAgentJobName);

                return _count;
            }

            int _prepareNodesToMove()
            {
                int _count = 0;
                // Collecting into a dictionary first lets the later moves run without changing
                // node.Nodes while it is being enumerated. Children of existing folders are lifted
                // out so every object is classified afresh.
                foreach (TreeNode treeNode in node.Nodes)
                {
                    if (IsDynamicFolder(treeNode) || IsVirtualFolder(treeNode) || IsSQLAgentJobVirtualFolder(treeNode))
                    {
                        foreach (TreeNode child in treeNode.Nodes)
                        {
                            flatNodeList.Add(child, treeNode.Nodes);
                            _count++;
                        }
                        // Folder nodes themselves are not moved; only their names are kept for
                        // cleanup.
                        virtualFolderList.Add(treeNode.Name, navigationContext);
                    }
                    else
                    {
                        flatNodeList.Add(treeNode, node.Nodes);
                        _count++;
                    }
                }
                return _count;
            }

            void _suppressFilterFolder()
            {
                // Removes the filter entries in every context; a filter node already in the tree
                // is left for cleanup.
                _folders.RemoveAll(x => x.folderName == DynamicFolderNodeTag);
            }

            void _suppressCategoryFolders()
            {
                // Only the rule entries go; the folder nodes stay until cleanup asks
                // Folders.IsOrphan.
                _folders.RemoveAll(x => IsSQLAgentJobVirtualFolder(x.folderName));
            }
            int _groupNodesToFolders()
            {
                int _count = 0;
                var foldersRemove = new Dictionary<TreeNode, TreeNodeCollection>();

                try
                {
                    foreach (var kvp in flatNodeList)
                    {

                        var foldername = GetFolderName(kvp.Key, navigationContext);

                        if (!string.IsNullOrEmpty(foldername))
                        {
                            // The folder is looked up by Name but compared with the parent's Text.
                            // Rule folders have equal Name and Text, so their nodes stay put. The
                            // filter and category folders show other text, so their nodes are
                            // removed and re-added to the same folder.
                            if (foldername != kvp.Key.Parent.Text)
                            {
                                // The node's own Remove detaches it from whichever folder holds
                                // it, before it is added to the target folder.
                                kvp.Key.Remove();
                                node.Nodes[foldername].Nodes.Add(kvp.Key);
                                _count++;
                            }
                        }
                        else
                        if (node.Text != kvp.Key.Parent.Text)
                        {
                            kvp.Key.Remove();
                            node.Nodes.Add(kvp.Key);
                            _count++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops grouping for the remaining nodes; only the stack trace
                    // is shown, tagged OE01.
                    MessageBox.Show(ex.StackTrace+":OE01", "Error", MessageBoxButtons.OK);
                }



                return _count;
            }

            int _cleanVirtualFolders()
            {
                int _count = 0;
                // Folders created in this pass are not checked; RemoveByKey drops the first child
                // with that Name together with anything still inside it.
                foreach (var kvp in virtualFolderList)
                {
                    if (Folders.IsOrphan(kvp.Key, kvp.Value))
                    {
                        node.Nodes.RemoveByKey(kvp.Key);
                        _count++;
                    }
                }
                return _count;

            }
        }
    }
}
