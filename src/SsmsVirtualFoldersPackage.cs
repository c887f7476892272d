/*
 * Extends the SQL Server Management Studio Object Explorer with user-defined virtual folders that
 * group a container's child nodes by name patterns. InitializeAsync loads the options page and
 * builds an ObjectExplorerExtender only when SqlWorkbench.Interfaces.dll reports major version 21.
 * It then hooks tree view events and registers folder icons in the tree's image list. Expanding a
 * supported container, or confirming an add, edit or delete, calls ReorganizeFolders, which hands
 * the container to the extender. Dropping a table, view or similar node onto a virtual folder
 * appends its text to that folder's patterns, saves them and regroups; opening a context menu adds
 * configuration, folder commands or live statistics. The static Options and the single extender
 * are shared by every handler, and failures are reported through LogUsage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ProjectItems;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SsmsVirtualFolders.com.fenrozo.ws;
using Task = System.Threading.Tasks.Task;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// The package loads in the background when the UI context named in ProvideAutoLoad becomes
    /// active. VirtualFolderOptions is registered under the category "SQL Server Object Explorer"
    /// and page "Virtual Folders". InitializeAsync fetches the automation object by joining those
    /// two names with a dot, so renaming either one here means changing that string as well.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [Guid(PackageGuidString)]
    [ProvideAutoLoad("{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideOptionPage(typeof(VirtualFolderOptions), "SQL Server Object Explorer", "Virtual Folders", 114, 116, true)]
    public sealed class SsmsVirtualFoldersPackage : AsyncPackage
    {
        /// <summary>
        /// The same string feeds both the Guid attribute and PackageGuid, so the package identity
        /// and the GUID stamped on activity log entries always agree.
        /// </summary>
        public const string PackageGuidString = "11AAA4B1-5220-451E-92E2-771DBB7C441E";
        /// <summary>
        /// This stays null until GetObjectExplorerExtender reads the DLL version. LogUsage sends
        /// whatever value it holds at the time of the call.
        /// </summary>
        public static string ssmsversion;
        /// <summary>
        /// This is null when the version check fails. In that case no tree view handlers are
        /// attached, so the handlers below can use it without a null check.
        /// </summary>
        private ObjectExplorerExtender _objectExplorerExtender;
        
        /// <summary>
        /// This is the Tag value that marks a node as a virtual folder. IsVirtualFolder compares it
        /// against node.Tag.ToString().
        /// </summary>
        public const string SchemaFolderNodeTag = "SchemaFolder";
        /// <summary>
        /// Dynamic folders are recognised by the node's Name, not its Tag, so a node can be tested
        /// for both kinds independently.
        /// </summary>
        public const string DynamicFolderNodeTag = "dynamicfolder";
        public static readonly Guid PackageGuid = new Guid(PackageGuidString);
        /// <summary>
        /// The host name is resolved once, when the type is initialised, and is sent with every
        /// LogUsage call.
        /// </summary>
        public static readonly string hostname = System.Net.Dns.GetHostName();
        /// <summary>
        /// This is static so the static LogUsage can read the licence key. It is null until
        /// InitializeAsync assigns it.
        /// </summary>
        public static VirtualFolderOptions Options;

        /// <summary>
        /// A plain text tree. Children starts as an empty list, so children can be added without a
        /// null check.
        /// </summary>
        public class TreeNodeData
        {
            public string Text { get; set; }
            public List<TreeNodeData> Children { get; set; } = new List<TreeNodeData>();
        }

        /// <summary>
        /// This is null-safe on both the node and its Tag. Any Tag object whose ToString() equals
        /// SchemaFolderNodeTag counts as a virtual folder.
        /// </summary>
        private bool IsVirtualFolder(TreeNode node)
        {
            return node != null && node.Tag != null && node.Tag.ToString() == SchemaFolderNodeTag;
        }

        /// <summary>
        /// The match is an exact, case-sensitive comparison of node.Name against
        /// DynamicFolderNodeTag.
        /// </summary>
        private bool IsDynamicFolder(TreeNode node)
        {
            return node != null && node.Name != null && node.Name == DynamicFolderNodeTag;
        }

        /// <summary>
        /// This is checked when a drag starts in TreeView_ItemDrag and again on drop in
        /// TreeView_DragDrop. It only returns true for nodes whose URN path is one of the listed
        /// object types.
        /// </summary>
        private bool IsDraggableNode(TreeNode node)
        {
            if (node == null) return false;

            // Don't allow dragging virtual folders or dynamic folders
            if (IsVirtualFolder(node) || IsDynamicFolder(node))
                return false;

            // Check the URN path to determine if this is a draggable object type
            string urnPath = _objectExplorerExtender.GetNodeUrnPath(node);

            // A node with no URN path cannot be matched to an object type, so it is never
            // draggable.
            if (string.IsNullOrEmpty(urnPath)) return false;

            // Allow dragging of these object types
            return urnPath == "Server/Database/Table" ||
                   urnPath == "Server/Database/View" ||
                   urnPath == "Server/Database/Synonym" ||
                   urnPath == "Server/Database/StoredProcedure" ||
                   urnPath == "Server/Database/UserDefinedFunction" ||
                   urnPath == "Server/JobServer/Job" ||
                   urnPath == "Server/Login" ||
                   (urnPath == "Server/Database"); // For database-level virtual folders
        }

        /// <summary>
        /// Adds the dragged node's text to the drop folder's semicolon-separated match patterns,
        /// persists them and regroups the container. For example, a folder with match
        /// "Sales*;Orders" that receives "dbo.Customers" becomes "Sales*;Orders;dbo.Customers" when
        /// ContainsLike reports no match. If ContainsLike already matches the text, the method
        /// returns before saving, regrouping or logging. A folder name with no stored definition in
        /// this navigation context gets a new entry instead: shared, not universal, coloured
        /// "Green".
        /// </summary>
        private void MoveNodeToVirtualFolder(TreeNode draggedNode, TreeNode virtualFolderNode)
        {
            try
            {
                // Get navigation context and current data
                string navigationcontext = _objectExplorerExtender.GetNavigationContext(virtualFolderNode);
                string folder = virtualFolderNode.Text;
                string current = draggedNode.Text;

                // getFolder is keyed by folder name plus navigation context, so folders with the
                // same name in different databases stay separate. An empty foldername means no
                // stored definition was found.
                var (foldername, _, match, shared, universal, _, color) =
                    _objectExplorerExtender.Folders.getFolder(folder, navigationcontext);

                if (!string.IsNullOrEmpty(foldername))
                {
                    // Update existing virtual folder
                    string patterns = match;

                    // With no existing patterns, the dragged text becomes the only pattern and
                    // needs no leading separator.
                    if (string.IsNullOrEmpty(patterns))
                    {
                        patterns = (current ?? "");
                    }
                    else if (!_objectExplorerExtender.ContainsLike(current, patterns))
                    {
                        // This appends the text with the ";" separator used between patterns.
                        patterns = patterns + ";" + current;
                    }
                    else
                    {
                        // Already exists, no need to update
                        return;
                    }

                    // The existing shared, universal and color values are passed back unchanged,
                    // so only the pattern list changes.
                    _objectExplorerExtender.Folders.AddOrUpdate(folder, navigationcontext, patterns,
                        shared, universal, virtualFolderNode, color);
                }
                else
                {
                    // Create new virtual folder entry, with the exact object text as its pattern
                    _objectExplorerExtender.Folders.AddOrUpdate(folder, navigationcontext, current ?? "",
                        true, false, virtualFolderNode, "Green");
                }

                // Save to database
                _objectExplorerExtender.Folders.SaveToDB();

                // Refresh the view to show the change
                ReorganizeFolders(virtualFolderNode.Parent);

                // This is reached only after the save and the regroup have both finished. Any
                // exception from the lookup, save or regroup goes to the catch, which logs it and
                // shows a warning rather than letting it escape the drop event.
                LogUsage($"Successfully moved '{current}' to virtual folder '{folder}'",
                        nameof(MoveNodeToVirtualFolder), "DragDrop");
            }
            catch (Exception ex)
            {
                LogUsage($"Error moving node to virtual folder: {ex.Message}",
                        nameof(MoveNodeToVirtualFolder), "DragDrop");

                MessageBox.Show($"Error moving item to virtual folder: {ex.Message}",
                              "Drag and Drop Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The handler is registered on the whole AppDomain, so unhandled exceptions from any code
        /// in the process are logged, not only this package's.
        /// </summary>
        public SsmsVirtualFoldersPackage()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the exception message is logged. The stack trace and the IsTerminating flag are
            // not passed on.
            Exception ex = (Exception)e.ExceptionObject;
            LogUsage(ex.Message, nameof(UnhandledExceptionHandler), "");
        }
        /// <summary>
        /// The order matters. Options must be assigned before GetObjectExplorerExtender, because
        /// the extender's constructor receives it. The extender must exist before
        /// AttachTreeViewEvents and ValidateLicense use it.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Everything below touches shell services and WinForms controls, so it runs on the
            // main thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            try
            {
                Initialize();

                // This also sends Debug output to the console, and AutoFlush writes each message
                // immediately.
                System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Console.Out));
                System.Diagnostics.Debug.AutoFlush = true;
                ((IVsPackage)this).GetAutomationObject("SQL Server Object Explorer.Virtual Folders", out var obj);
                // The cast relies on the page registered by ProvideOptionPage. A name mismatch
                // leaves obj unusable, and the resulting exception reaches the catch below.
                Options = (VirtualFolderOptions)obj;
                Options.EndInitialize();
                Constants.SetOptions(Options);
                // A null result means the DLL is missing, the major version is not 21, or
                // construction failed. No events are attached in any of these cases.
                _objectExplorerExtender = GetObjectExplorerExtender();
                if (_objectExplorerExtender != null)
                {
                    AttachTreeViewEvents();
                    // This can show a dialog during package load when a demo licence is created.
                    ValidateLicense();
                    // Create a JsonSerializerSettings instance
                    var settings = new JsonSerializerSettings
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore // Ignore circular references
                    };

                    // Serialize using the settings
                    string jsonString = JsonConvert.SerializeObject(Options, settings);

                    // Log or process the JSON string
                    LogUsage(jsonString, nameof(InitializeAsync), "");
                } else
                {
                    // Logged so installs that could not attach to Object Explorer can be told
                    // apart.
                    LogUsage("ObjectExplorer==null", nameof(InitializeAsync), "");
                }

            }
            catch (Exception ex)
            {
                // The package stays loaded after this. Any steps that ran before the exception,
                // such as attached handlers, remain in place.
                LogUsage(ex.Message, nameof(InitializeAsync), "VFP00x");
                MessageBox.Show(ex.Message, "Error:Initialize:VFP00x", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }
        /// <summary>
        /// Reads the file version of SqlWorkbench.Interfaces.dll from the application base
        /// directory. Major part 21 builds the extender. Any other major part shows and logs a
        /// message, for example "Your version is v20.2", and returns null.
        /// </summary>
        private ObjectExplorerExtender GetObjectExplorerExtender()
        {
            try
            {
                
                string appPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlWorkbench.Interfaces.dll");
                if (File.Exists(appPath))
                {
                    FileVersionInfo fileversion = FileVersionInfo.GetVersionInfo(appPath);
                    // This is recorded before the switch, so log entries carry the version even
                    // when it is rejected.
                    ssmsversion = fileversion.FileVersion;
                    switch (fileversion.FileMajorPart)
                    {
                        case 21:
                            // Constructor exceptions go to the catch below, which logs, shows the
                            // message and returns null.
                            ObjectExplorerExtender extender = new ObjectExplorerExtender(this, Options);
                            if (extender == null) { LogUsage("ObjectExplorerExtender extender = new ObjectExplorerExtender(this, Options) returns null", nameof(GetObjectExplorerExtender), "VFP01a");}
                            return extender;
                        default:
                            MessageBox.Show(String.Format("This version of {0} only works for SSMS v21.x. Your version is v{1}.{2}", Constants.Product, fileversion.FileMajorPart, fileversion.FileMinorPart), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            LogUsage(String.Format("This version of {0} only works for SSMS v21.x. Your version is v{1}.{2}", Constants.Product, fileversion.FileMajorPart, fileversion.FileMinorPart), nameof(GetObjectExplorerExtender), "VFP01b");
                            break;
                    }
                }
                else
                {
                    // A missing DLL is only logged. The user sees no message box in this case.
                    LogUsage(appPath + " does not exists.", nameof(GetObjectExplorerExtender), "VFP01c");

                }
                return null;
            }
            catch (Exception ex) 
            {
                LogUsage(ex.Message, nameof(GetObjectExplorerExtender), "VFP01x");
                MessageBox.Show(ex.Message,"Error:GetObjectExplorerExtender:VFP01x", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>
        /// Each call adds another subscription to every event. InitializeAsync calls it once, after
        /// the extender exists. The colour keys added to the image list are the same strings
        /// MoveNodeToVirtualFolder stores as a folder colour, such as "Green".
        /// </summary>
        private void AttachTreeViewEvents()
        {
            try
            {
                TreeView treeView = _objectExplorerExtender.GetObjectExplorerTreeView();
                if (treeView != null)
                {
                    treeView.AfterExpand += ObjectExplorerTreeViewAfterExpandCallback;
                    treeView.ContextMenuStripChanged += this.TreeView_ContextMenuStripChanged;
                    treeView.NodeMouseClick += TreeView_NodeMouseClick;
                    treeView.BeforeLabelEdit += BeforeLabelEdit;

                    // AllowDrop must be true, or the DragEnter, DragOver and DragDrop handlers
                    // below never fire.
                    treeView.AllowDrop = true;
                    treeView.ItemDrag += TreeView_ItemDrag;
                    treeView.DragEnter += TreeView_DragEnter;
                    treeView.DragOver += TreeView_DragOver;
                    treeView.DragDrop += TreeView_DragDrop;

                    // A resource image that is null is skipped, so its key is left out of the
                    // image list.
                    Image image = Constants.DynamicVirtualFolder;
                    if (image!=null)
                    {
                        treeView.ImageList.Images.Add("DynamicVirtualFolder", image);
                    }
                    image = Constants.VirtualFolder;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("VirtualFolder", image);
                    }
                    image = Resources.Resources.VirtualFolder_Green;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("Green", image);
                    }
                    image = Resources.Resources.VirtualFolder_Blue;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("Blue", image);
                    }
                    image = Resources.Resources.VirtualFolder_Red;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("Red", image);
                    }
                    image = Resources.Resources.VirtualFolder_Orange;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("Orange", image);
                    }
                    image = Resources.Resources.VirtualFolder_Yellow;
                    if (image != null)
                    {
                        treeView.ImageList.Images.Add("Yellow", image);
                    }
                }
                else
                {
                    LogUsage("_objectExplorerExtender is null", nameof(AttachTreeViewEvents), "");
                }
            }
            catch (Exception ex)
            {
                LogUsage(ex.Message, nameof(AttachTreeViewEvents), "VFP01x");
                MessageBox.Show(ex.Message, "Error:AttachTreeViewEvents:VFP01x", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }
        /// <summary>
        /// Renaming a virtual folder in place is cancelled and the edit dialog opens instead. That
        /// dialog works on the tree's SelectedNode.
        /// </summary>
        void BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            if (IsVirtualFolder(e.Node))
            {
                e.CancelEdit = true;
                OnClickEditFolder(sender, e);
            }
        }
        
        /// <summary>
        /// A single click on a dynamic folder starts label editing. BeforeLabelEdit lets that edit
        /// proceed unless the node's Tag also marks it as a virtual folder.
        /// </summary>
        void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (IsDynamicFolder(e.Node))
            {
                e.Node.BeginEdit();
            }
            
        }

        /// <summary>
        /// The TreeNode itself is the drag payload, and only Move is offered. Nodes rejected by
        /// IsDraggableNode never start a drag.
        /// </summary>
        void TreeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            TreeNode draggedNode = e.Item as TreeNode;

            // Only allow dragging of non-system nodes (like tables, views, etc.)
            if (draggedNode != null && IsDraggableNode(draggedNode))
            {
                TreeView treeView = sender as TreeView;
                if (treeView != null)
                {
                    treeView.DoDragDrop(draggedNode, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// This accepts Move on entry. DragOver then narrows the effect as the cursor moves over
        /// each node.
        /// </summary>
        void TreeView_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// e.X and e.Y are screen coordinates, so they are converted to client coordinates before
        /// hit-testing. Hovering over a virtual folder also changes SelectedNode, so the tree's
        /// selection follows the drag.
        /// </summary>
        void TreeView_DragOver(object sender, DragEventArgs e)
        {
            TreeView treeView = sender as TreeView;
            if (treeView != null)
            {
                Point dropPoint = treeView.PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = treeView.GetNodeAt(dropPoint);

                // Only allow dropping on virtual folders
                if (targetNode != null && IsVirtualFolder(targetNode))
                {
                    e.Effect = DragDropEffects.Move;

                    // Visual feedback - highlight the target folder
                    if (treeView.SelectedNode != targetNode)
                    {
                        treeView.SelectedNode = targetNode;
                    }
                }
                else
                {
                    e.Effect = DragDropEffects.None;
                }
            }
        }

        /// <summary>
        /// The payload is read under the full type name of Object Explorer's node class. Data
        /// stored under any other format leaves draggedNode null, and the drop does nothing.
        /// </summary>
        void TreeView_DragDrop(object sender, DragEventArgs e)
        {
            TreeView treeView = sender as TreeView;
            TreeNode draggedNode = null;
            if (e.Data.GetDataPresent("Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.ExplorerHierarchyNode"))
            {
                draggedNode = (TreeNode)e.Data.GetData("Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.ExplorerHierarchyNode");
            }
            if (treeView != null && draggedNode != null)
            {
                Point dropPoint = treeView.PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = treeView.GetNodeAt(dropPoint);

                // The draggable check is repeated here because the drop may carry a node that did
                // not come through TreeView_ItemDrag.
                if (targetNode != null && IsVirtualFolder(targetNode) && IsDraggableNode(draggedNode))
                {
                    // Check if we're dropping within the same database/context
                    if (IsValidDragDropContext(draggedNode, targetNode))
                    {
                        MoveNodeToVirtualFolder(draggedNode, targetNode);
                    }
                    else
                    {
                        MessageBox.Show("Objects can only be moved to virtual folders in the same database/context.",
                                      "Invalid Drop Target", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }
        /// <summary>
        /// Both nodes must have the very same Parent node object. A table and a virtual folder
        /// under the same tables container pass. A table already shown inside another virtual
        /// folder has that folder as its parent, so it is refused.
        /// </summary>
        private bool IsValidDragDropContext(TreeNode draggedNode, TreeNode targetVirtualFolder)
        {
            // Ensure both nodes are in the same parent context (e.g., same database)
            if (draggedNode.Parent == null || targetVirtualFolder.Parent == null) return false;

            // Check if they share the same parent (could be database node)
            // This ensures objects only move within their database context
            return draggedNode.Parent == targetVirtualFolder.Parent;
        }
        /// <summary>
        /// Whenever Object Explorer assigns a new context menu strip, this subscribes the Opening
        /// handler on that strip.
        /// </summary>
        void TreeView_ContextMenuStripChanged(object sender, EventArgs e)
        {
            TreeView treeView = (TreeView)sender;
            if (treeView == null) return;
            if (treeView.ContextMenuStrip != null)
            {
                treeView.ContextMenuStrip.Opening += TreeViewContextMenuStripOpening;
            }
        }
        /// <summary>
        /// Each time the menu opens, extra items are chosen by the selected node's URN path.
        /// Container folders get folder commands, tables and databases get statistics when the
        /// options allow, and the listed leaf and system types get nothing. A node with no URN path
        /// gets folder commands only when it is a non-dynamic virtual folder.
        /// </summary>
        void TreeViewContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            // Get selected node
            TreeView treeView = _objectExplorerExtender.GetObjectExplorerTreeView();
            if (treeView == null) return;
            TreeNode selectedNode = treeView.SelectedNode;
            if (selectedNode == null)
            {
                return;
            }
            string urnPath = _objectExplorerExtender.GetNodeUrnPath(selectedNode);
            if (!string.IsNullOrEmpty(urnPath))
            {
                switch (urnPath)
                {
                    case "Server/JobServer/AlertsFolder":
                    case "Server/LoginsFolder":
                    case "Server/DatabasesFolder":
                    case "Server/JobServer/JobsFolder":
                    case "Server/Database/UserTablesFolder":
                    case "Server/Database/ViewsFolder":
                    case "Server/Database/SynonymsFolder":
                    case "Server/Database/StoredProceduresFolder":
                    case "Server/Database/Table-valuedFunctionsFolder":
                    case "Server/Database/Scalar-valuedFunctionsFolder":
                        AddContextMenuFolder(treeView.ContextMenuStrip.Items, selectedNode);
                        break;
                    case "Server/Database/Table":
                        // The statistics task is not awaited. Opening returns first, and the items
                        // are added later on the main thread.
                        if (Options.ShowTableStatistics) { 
                            AddContextMenuTableStatisticsAsync(selectedNode, treeView.ContextMenuStrip.Items);
                        }
                        break;
                    case "Server/Database/View":
                    case "Server/Database/Synonym":
                    case "Server/Database/StoredProcedure":
                    case "Server/Database/UserDefinedFunction":
                    case "Server/Database/SystemTablesFolder":
                    case "Server/Database/SystemViewsFolder":
                    case "Server/Database/SystemStoredProceduresFolder":
                        break;
                    case "Server/Database":
					// Add statistics of database + all files (mdf, ndf, ldf)
					    if (Options.ShowDatabaseStatistics)
					    {
						    AddContextMenuDatabaseStatisticsAsync(selectedNode, treeView.ContextMenuStrip.Items);
					    }
					    break;
                    // These three paths share the SQL Agent menu, which only adds the
                    // configuration entry.
                    case "sqlagentjobsreportserver":
                    case "sqlagentjobsdisabled":
                    case "sqlagentjobsreplication":
                        AddContextMenuSQLAgentFolder(treeView.ContextMenuStrip.Items, selectedNode);
                        break;
                }
            }
            else
            {
                // Virtual folder nodes have no URN path, so they are handled in this branch rather
                // than by the switch above.
                if (!IsDynamicFolder(selectedNode) && IsVirtualFolder(selectedNode))
                {
                    AddContextMenuFolder(treeView.ContextMenuStrip.Items, selectedNode);
                }
            }

        }
        /// <summary>
        /// This appends a separator and an entry that opens the options page. A valid licence that
        /// is not self-generated shows the text as is on a fixed green background. Otherwise the
        /// text is used as a format string filled with Options.AddInStarted, with colours from
        /// Constants.
        /// </summary>
        void AddContextItemConfiguration(ToolStripItemCollection Items)
        {
            Items.Add(new ToolStripSeparator());
            string text = Options.GetToolStripItemText();
            if (Options.LicenseValid && !Options.SelfGeneratedLicense)
            {
                var item = Items.Add(text, Constants.Logo, OnClickShowOptions);
                item.BackColor = ColorTranslator.FromHtml("#29b24b");
            }
            else
            {
                var item = Items.Add(string.Format(text, Options.AddInStarted), Constants.Logo, OnClickShowOptions);
                item.BackColor = Constants.GetToolStripBackColor();
                item.ForeColor = Constants.GetToolStripForeColor();
            }
        }
        /// <summary>
        /// Nothing is added while the add-in is disabled in Options.
        /// </summary>
        void AddContextMenuSQLAgentFolder(ToolStripItemCollection Items, TreeNode node)
        {
            if (!Options.Enabled) return;
            AddContextItemConfiguration(Items);
        }
        /// <summary>
        /// A virtual folder gets Edit and Delete. A container that is not a dynamic folder gets
        /// New. A dynamic folder gets only the configuration entry, and a disabled add-in gets
        /// nothing.
        /// </summary>
        void AddContextMenuFolder(ToolStripItemCollection Items, TreeNode node)
        {
            if (!Options.Enabled) return;
            AddContextItemConfiguration(Items);
            if (IsVirtualFolder(node))
            {
                Items.Add("Edit Virtual Folder", null, OnClickEditFolder);
                Items.Add("Delete Virtual Folder", null, OnClickDeleteFolder);
            }
            else if (!IsDynamicFolder(node)) 
            {
                Items.Add("New Virtual Folder", null, OnClickAddFolder);
            }
        }
        /// <summary>
        /// This lists the data and log file sizes of the database named by node.Name. The node's
        /// Name is used as the catalog, not its Text.
        /// </summary>
        async Task AddContextMenuDatabaseStatisticsAsync(TreeNode node, ToolStripItemCollection Items)
        {
			// The query runs on a pool thread while the menu opens, so the items are added on the
			// main thread after the Opening event has returned and may arrive once the menu is shown.
			await Task.Run(async () =>
			{
                // Any failure while connecting or querying ends in the empty catch, so the menu
                // simply opens without statistics.
                try
                {
                    using (SqlConnection conn = _objectExplorerExtender.GetSqlConnection(node))
                    {
                        // The query reports data and log files only (type 0 and 1), largest type
                        // first. Sizes are in 8 KB pages, so size/128.0 gives MB; for example
                        // 256000 pages is 2000 MB and prints as 1.95 GB. Free space is shown the same way.
                        string query = "SELECT type, name, concat(cast(type_desc as char(4)), ': ',name collate database_default,', ', case when ceiling(size/128.0) > 1000 then concat(cast(ceiling(size/128.0)/1024 as numeric(15,2)),' GB') else concat(ceiling(size/128.0),' MB')end,', Free: ',case when ceiling(size/128.0 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128.0) > 1000 then concat(cast(ceiling(size/128.0 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128.0)/1024 as numeric(15,2)),' GB') else concat(ceiling(size/128.0 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128.0) ,' MB') end)  as capacity FROM sys.database_files WHERE type IN (0,1) ORDER BY 1 DESC, 2; ";
                        using (var command = new SqlCommand(query, conn))
                        {
                            // The catalog is switched before Open because a connection string can
                            // only be changed while the connection is closed.
                            SqlConnectionStringBuilder connb = new SqlConnectionStringBuilder(conn.ConnectionString);
                            connb.InitialCatalog = node.Name;
                            conn.ConnectionString = connb.ConnectionString;
                            conn.Open();
                            if (conn.State == ConnectionState.Open)
                            {
                                using (SqlDataReader reader = command.ExecuteReader())
                                {
                                    // The switch to the main thread happens while the reader is
                                    // still open, so the menu items are added on the UI thread as
                                    // rows are read.
                                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                                    AddContextItemConfiguration(Items);
                                    while (reader.Read())
                                    {
                                        // Only the preformatted capacity column is shown, one menu
                                        // line per file.
                                        Items.Add(reader[2].ToString());
                                    }
                                }
                                conn.Close();

                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }
        /// <summary>
        /// This adds row count and space figures for the selected table. The node's Text is
        /// compared with schema.table, for example "dbo.Orders". index_id 0 or 1 limits the join to
        /// the heap or clustered index. Pages are 8 KB, and the MB figures use integer division, so
        /// 1000 pages gives 8000 KB / 1024 = 7 MB.
        /// </summary>
        async Task AddContextMenuTableStatisticsAsync(TreeNode node, ToolStripItemCollection Items)
        {
			await Task.Run(async () =>
			{
                using (SqlConnection conn = _objectExplorerExtender.GetSqlConnection(node))
                {
                    string query = "SELECT CONCAT('rowcount: ',sum(p.rows)) as [RowCount],CONCAT('TotalSpaceMB: ',(sum(a.total_pages) * 8) / 1024) as TotalSpaceMB, CONCAT('UsedSpaceMB: ',(sum(a.used_pages) * 8) / 1024) as UsedSpaceMB FROM sys.objects t INNER JOIN sys.schemas s ON t.SCHEMA_ID = s.SCHEMA_ID INNER JOIN sys.indexes i ON t.OBJECT_ID = i.object_id INNER JOIN sys.partitions p ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id INNER JOIN sys.allocation_units a ON p.partition_id = a.container_id WHERE s.name+'.'+t.NAME = @tablename AND i.OBJECT_ID > 255 AND i.index_id <= 1  GROUP BY s.NAME, t.NAME, t.type_desc, i.object_id, i.index_id, i.name ";
                    using (var command = new SqlCommand(query, conn))
                    {
                        // The table name is passed as a parameter, not concatenated into the query
                        // text.
                        command.Parameters.AddWithValue("@tablename", node.Text ?? "");
                        try
                        {
                            // A table node needs a parent and a grandparent. Otherwise no
                            // connection is opened and nothing is added.
                            if (node.Parent != null && node.Parent.Parent != null)
                            {
                                // The catalog comes from the navigation context, because the table
                                // node's own Name does not identify its database.
                                string databaseName = getDatabaseName(node);
                                SqlConnectionStringBuilder connb = new SqlConnectionStringBuilder(conn.ConnectionString);
                                connb.InitialCatalog = databaseName;
                                conn.ConnectionString = connb.ConnectionString;
                                conn.Open();
                                using (SqlDataReader reader = command.ExecuteReader())
                                {
                                    // Rows are added on the UI thread after the configuration
                                    // entry.
                                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                                    AddContextItemConfiguration(Items);
                                    while (reader.Read())
                                    {
                                        // One line per row, for example "rowcount: 42,
                                        // TotalSpaceMB: 7, UsedSpaceMB: 5".
                                        Items.Add(string.Format("{0}, {1}, {2}", reader[0].ToString(), reader[1].ToString(), reader[2].ToString()));
                                    }
                                }
                                conn.Close();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
        }
        /// <summary>
        /// This acts on the tree's SelectedNode, not on the menu item. The container is regrouped
        /// only when the add dialog returns OK.
        /// </summary>
        void OnClickAddFolder(object sender, EventArgs e)
        {
            TreeView treeView = _objectExplorerExtender.GetObjectExplorerTreeView();
            if (treeView == null) return;
            TreeNode selectedNode = treeView.SelectedNode;
            if (selectedNode == null)
            {
                return;
            }
            if (_objectExplorerExtender.AddFolder(selectedNode) == DialogResult.OK)
            {
                ReorganizeFolders(selectedNode);
            }
        }
        /// <summary>
        /// After an edit, the folder's parent container is regrouped, because the changed patterns
        /// decide which siblings move into the folder.
        /// </summary>
        void OnClickEditFolder(object sender, EventArgs e)
        {
            TreeView treeView = _objectExplorerExtender.GetObjectExplorerTreeView();
            if (treeView == null) return;
            TreeNode selectedNode = treeView.SelectedNode;
            if (selectedNode == null)
            {
                return;
            }
            if (_objectExplorerExtender.EditFolder(selectedNode) == DialogResult.OK)
            {
                ReorganizeFolders(selectedNode.Parent);
            }
        }
        /// <summary>
        /// DeleteFolder returns no result that is checked here, so the parent is always regrouped
        /// afterwards.
        /// </summary>
        void OnClickDeleteFolder(object sender, EventArgs e)
        {
            TreeView treeView = _objectExplorerExtender.GetObjectExplorerTreeView();
            if (treeView == null) return;
            TreeNode selectedNode = treeView.SelectedNode;
            if (selectedNode == null)
            {
                return;
            }
            _objectExplorerExtender.DeleteFolder(selectedNode);
            ReorganizeFolders(selectedNode.Parent);
        }
        string getDatabaseName(TreeNode node)
        {
            string[] items = _objectExplorerExtender.GetNavigationContext(node).Split(new char[] { '/' });
            string DatabaseName = "";
            if (items != null && items.Length >= 2 && items[1].Contains("Database[@Name="))
            {
                string[] nameParts = items[1].Split(new Char[] { '\'' });
                if (nameParts.Length >= 3) { DatabaseName = nameParts[1]; }
            }
            return DatabaseName;
        }
        /// <summary>
        /// A failure to open the options page is only logged.
        /// </summary>
        void OnClickShowOptions(object sender, EventArgs e)
        {
            try
            {
                ShowOptionPage(typeof(VirtualFolderOptions));
            }
            catch (Exception ex)
            {
                LogUsage(ex.Message, nameof(OnClickShowOptions), "");
            }
        }
        /// <summary>
        /// This regroups only nodes that are not virtual folders and whose URN path is one of the
        /// ten container types. That is the same list that gets the New Virtual Folder command.
        /// When a node's parent is itself a virtual folder, nothing happens.
        /// </summary>
        void ReorganizeFolders(TreeNode node)
        {
            try
            {
                if (!IsVirtualFolder(node))
                {
                    // Get URN path
                    string urnPath = _objectExplorerExtender.GetNodeUrnPath(node);
                    // Reorganize tree nodes
                    if (!string.IsNullOrEmpty(urnPath))
                    {

                        switch (urnPath)
                        {
                            case "Server/JobServer/AlertsFolder":
                            case "Server/LoginsFolder":
                            case "Server/DatabasesFolder":
                            case "Server/JobServer/JobsFolder":
                            case "Server/Database/UserTablesFolder":
                            case "Server/Database/ViewsFolder":
                            case "Server/Database/SynonymsFolder":
                            case "Server/Database/StoredProceduresFolder":
                            case "Server/Database/Table-valuedFunctionsFolder":
                            case "Server/Database/Scalar-valuedFunctionsFolder":
                                _objectExplorerExtender.ReorganizeNodes(node, null, false);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUsage(ex.Message, nameof(ReorganizeFolders), "VFP04");
                MessageBox.Show(ex.Message+":VFP04", "Error", MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// After any expand, the container is regrouped only when the extender reports this node as
        /// being expanded.
        /// </summary>
        void ObjectExplorerTreeViewAfterExpandCallback(object sender, TreeViewEventArgs e)
        {
            try
            {
                if (!Options.Enabled) return;
                if (_objectExplorerExtender.GetNodeExpanding(e.Node))
                {
                    ReorganizeFolders(e.Node);
                }
            }
            catch (Exception ex)
            {
                LogUsage(ex.Message, nameof(ObjectExplorerTreeViewAfterExpandCallback), "VFP05");
                MessageBox.Show(ex.Message + ":VFP05", "Error", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Every path returns without changing e, so expansion is never cancelled here.
        /// </summary>
        void ObjectExplorerTreeViewBeforeExpandCallback(object sender, TreeViewCancelEventArgs e)
        {
            try
            {
                if (!Options.Enabled) return;

                if (e.Node.GetNodeCount(false) == 1)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                LogUsage(ex.Message, nameof(ObjectExplorerTreeViewBeforeExpandCallback), "VFP06");
                MessageBox.Show(ex.Message + ":VFP06", "Error", MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// The extensions directory is found by replacing "\IDE\BIN" in the current directory. For
        /// example, "X:\SSMS\IDE\BIN" becomes "X:\SSMS\extensions"; the replacement is
        /// case-sensitive. Each of the two DLLs adds "name(file version) " only if the file exists
        /// there.
        /// </summary>
        static string GetLogInfo()
        {
            string assemblypath = Environment.CurrentDirectory;
            FileVersionInfo ssms19Version = null;
            FileVersionInfo addInVersion = null;
            assemblypath = assemblypath.Replace(@"\IDE\BIN", @"\extensions");
            if (File.Exists(assemblypath + "\\SsmsVirtualFolders.Ssms19.dll"))
            {
                ssms19Version = FileVersionInfo.GetVersionInfo(assemblypath + @"\SsmsVirtualFolders.Ssms19.dll");
            }
            if (File.Exists(assemblypath + "\\SsmsVirtualFolders.dll"))
            {
                addInVersion = FileVersionInfo.GetVersionInfo(assemblypath + @"\SsmsVirtualFolders.dll");
            }
            string info = "";
            if (ssms19Version != null)
            {
                info += String.Format("SsmsVirtualFolders.Ssms19.dll({0}) ", ssms19Version.FileVersion);
            }
            if (addInVersion != null)
            {
                info += String.Format("SsmsVirtualFolders.dll({0}) ", addInVersion.FileVersion);
            }
            return String.Format("Product {0}, Versions {1}", Constants.ActiveProduct, info);
        }

        /// <summary>
        /// The arguments go to the web service as one flat array of alternating names and values.
        /// Callers that omit Functionname get their own member name through CallerMemberName. For
        /// example, LogUsage("License is valid") inside ValidateLicense sends "ValidateLicense". A
        /// failed service call shows a message box tagged VFP07 instead of throwing.
        /// </summary>
        static void LogUsage(string Message, [System.Runtime.CompilerServices.CallerMemberName] string Functionname="", string submodule = "")
        {
            using (RalteVia ws = new RalteVia())
            {
                // A call made before InitializeAsync assigns Options sends no licence key.
                string[] args = new string[] { "functionname", Functionname, "message", Message, "licensekey", Options?.LicenseKey, "hostname", hostname, "ssms", ssmsversion, "app", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() };
                if (ws != null)
                {
                    try
                    {
                        ws.ExecuteGenericSP("usp_ssmsaddin_update_addlog", args);
                    }
                    catch (Exception ex)
                    { MessageBox.Show(ex.Message+":VFP07", "Error", MessageBoxButtons.OK); }
                }
            }
        }
        private void test()
        {
            IVsActivityLog log = (this.GetService(typeof(SVsActivityLog)) as IVsActivityLog);

            if (log == null)
            { 
            }

        }
        /// <summary>
        /// This writes an activity log entry under this package's name and GUID. It returns quietly
        /// if the activity log service is unavailable.
        /// </summary>
        private void ActivityLogEntry(__ACTIVITYLOG_ENTRYTYPE entryType, string message)
        {
            IVsActivityLog log = (this.GetService(typeof(SVsActivityLog)) as IVsActivityLog);
            if (log == null)
            { return; }
            log.LogEntryGuid((UInt32)entryType, this.ToString(), message, PackageGuid);
        }

        /// <summary>
        /// An empty licence key triggers creation of a demo licence, and on success the user is
        /// offered the options page. A non-empty key is checked, and the result is only logged;
        /// nothing here disables the add-in.
        /// </summary>
        private void ValidateLicense()
        { 
            if (string.IsNullOrEmpty(Options.LicenseKey))
            {
                // When InitializeDemoLicense returns false, nothing is logged or shown.
                if (Options.InitializeDemoLicense())
                {
                    LogUsage("Initialized demo license");

                    if (MessageBox.Show(Constants.DescriptionInitializeDemoLicense, Constants.TitleDemoLicense, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        ShowOptionPage(typeof(VirtualFolderOptions));
                    }
                }
            }
            else {
                if (Options.IsLicenseValid())
                {
                    LogUsage("License is valid");
                } else { 
                    LogUsage("License is NOT VALID");
                }
            }
        }
    }
}
