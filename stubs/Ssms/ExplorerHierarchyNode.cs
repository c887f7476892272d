// Stand-in for SSMS 21: Object Explorer's node class. The add-in reads nodes through the
// interfaces they implement, and its drop handler names this type's full name as the data format.
using System;
using System.Drawing;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    /// <summary>A node that is its own INodeInformation; TreeNode.Name serves as its Name.</summary>
    public class ExplorerHierarchyNode : HierarchyTreeNode, IServiceProvider, ILazyLoadingNode, INodeWithMenu, INodeInformation
    {
        private Action<ExplorerHierarchyNode> _loadChildren;

        /// <summary>A node; with a loader it shows a placeholder child until first expanded.</summary>
        public ExplorerHierarchyNode(string text, string name, string urnPath, string navigationContext,
            SqlOlapConnectionInfoBase connection, int image, Action<ExplorerHierarchyNode> loadChildren)
        {
            Text = text;
            Name = name;
            ImageIndex = SelectedImageIndex = image;
            UrnPath = urnPath;
            NavigationContext = navigationContext;
            InvariantName = text;
            Connection = connection;
            _loadChildren = loadChildren;
            if (loadChildren != null)
            {
                Nodes.Add(new System.Windows.Forms.TreeNode("Expanding..."));
            }
        }

        public string UrnPath { get; }
        public string NavigationContext { get; }
        public string InvariantName { get; }
        public SqlOlapConnectionInfoBase Connection { get; }

        public override Icon Icon
        {
            get { return null; }
        }

        public override Icon SelectedIcon
        {
            get { return null; }
        }

        public override bool ShowPolicyHealthState { get; set; }

        public override int State
        {
            get { return 0; }
        }

        /// <summary>True while the node's first expand is under way.</summary>
        public bool Expanding { get; set; }

        /// <summary>Replaces the placeholder with the real children on the first expand.</summary>
        public void LoadChildren()
        {
            if (_loadChildren == null)
            {
                return;
            }
            Action<ExplorerHierarchyNode> load = _loadChildren;
            _loadChildren = null;
            Nodes.Clear();
            load(this);
            Expanding = true;
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(INodeInformation) ? this : null;
        }

        public void DoDefaultAction()
        {
        }

        public void ShowContextMenu(Point screenPos)
        {
            ((SsmsStandIn.ObjectExplorerTree)TreeView).ShowMenu(screenPos);
        }
    }
}
