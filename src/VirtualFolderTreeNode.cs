/*
 * Provides an Object Explorer folder node that takes its icons, state, services, default action
 * and context menu from a wrapped parent object whenever that object supports the matching
 * interface, and otherwise returns null or zero or does nothing. Every label can be edited in the
 * tree, but a rename only takes effect on the dynamic filter folder, where the label gains a
 * suffix and the extender reorganizes the nodes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SsmsVirtualFolders
{
    class VirtualFolderTreeNode : HierarchyTreeNode, INodeWithMenu, IServiceProvider, INodeWithEdit
    {
        /// <summary>
        /// The object most members forward to; it may be null and need not be a tree node.
        /// </summary>
        private object _parent;
        private ObjectExplorerExtender _objectExplorerExtender;

        public VirtualFolderTreeNode(object parent)
        {
            _parent = parent;
        }


        /// <summary>
        /// The extender is needed only by Edit for dynamic folders. The one-argument constructor
        /// leaves it null.
        /// </summary>
        public VirtualFolderTreeNode(object parent, ObjectExplorerExtender objectExplorerExtender)
        {
            _parent = parent;
            _objectExplorerExtender = objectExplorerExtender;
        }

        public override Icon Icon
        {
            get
            {
                if (!(_parent is INodeWithIcon iconNode))
                    return null;
                return iconNode.Icon;
            }
        }

        public override Icon SelectedIcon
        {
            get
            {
                if (!(_parent is INodeWithIcon iconNode))
                    return null;
                return iconNode.SelectedIcon;
            }
        }

        public override bool ShowPolicyHealthState
        {
            get { return false; }
            set { }
        }

        public override int State
        {
            get
            {
                // Zero whenever the parent is null or does not implement INodeWithIcon.
                return _parent == null ? 0 : !(_parent is INodeWithIcon) ? 0 : (_parent as INodeWithIcon).State;
            }
        }

        /// <summary>
        /// Reporting editable lets the tree start a label edit on any folder, and Edit then decides
        /// whether the new label is kept.
        /// </summary>
        bool INodeWithEdit.Editable => true;

        public Object GetService(Type serviceType)
        {
            return _parent == null ? null : !(_parent is IServiceProvider) ? null : (_parent as IServiceProvider).GetService(serviceType);
        }

        public void DoDefaultAction()
        {
            if (!(_parent is INodeWithMenu menuNode))
                return;
            menuNode.DoDefaultAction();
        }

        public void ShowContextMenu(Point screenPos)
        {
            if (!(_parent is INodeWithMenu menuNode))
                return;
            menuNode.ShowContextMenu(screenPos);
        }

        void INodeWithEdit.Edit(string newLabel)
        {
            if (Text == newLabel) return;
            // Only the filter folder accepts a rename. Other labels are left as they were.
            if (Name == ObjectExplorerExtender.DynamicFolderNodeTag)
            {
                // Example: entering Tables shows "Tables (Click here to filter)", so Text no
                // longer equals the entered label and entering Tables again is applied once more.
                Text = newLabel + " (Click here to filter)";
                // Needs the extender from the two-argument constructor; Parent is the tree node
                // this folder sits under.
                _objectExplorerExtender.ReorganizeNodes(Parent, this, true);
            }

        }

        #region IServiceProvider Members

        /// <summary>
        /// Calls made through an IServiceProvider reference reach this explicit version, which
        /// returns the node itself for any type, unlike the public GetService, which forwards to
        /// the parent.
        /// </summary>
        object IServiceProvider.GetService(Type serviceType)
        {
            return this;
        }

        #endregion
    }
}
