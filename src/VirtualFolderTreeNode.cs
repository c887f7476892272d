using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// Tree node that forwards icons, state, menus and services to the wrapped parent object, while
    /// allowing its own label to be edited.
    /// </summary>
    class VirtualFolderTreeNode : HierarchyTreeNode, INodeWithMenu, IServiceProvider, INodeWithEdit
    {
        private object parent;
        private ObjectExplorerExtender _e;

        public VirtualFolderTreeNode(object _parent)
        {
            parent = _parent;
        }


        /// <summary>
        /// _e is needed only by Edit for dynamic folders. The one-argument constructor leaves it
        /// null.
        /// </summary>
        public VirtualFolderTreeNode(object _parent, ObjectExplorerExtender _e)
        {
            parent = _parent;
            this._e = _e;
        }

        public override Icon Icon
        {
            get
            {
                // Without an icon-capable parent, the node has no icon.
                if (!(parent is INodeWithIcon simple))
                    return null;
                return simple.Icon;
            }
        }

        public override Icon SelectedIcon
        {
            get
            {
                if (!(parent is INodeWithIcon simple))
                    return null;
                return simple.SelectedIcon;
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
                // Falls back to 0 when the parent is null or has no icon state.
                return parent == null ? 0 : !(parent is INodeWithIcon) ? 0 : (parent as INodeWithIcon).State;
            }
        }

        bool INodeWithEdit.Editable => true;

        public Object GetService(Type serviceType)
        {
            // The public GetService forwards to the parent. The explicit IServiceProvider
            // implementation below returns this node instead.
            return parent == null ? null : !(parent is IServiceProvider) ? null : (parent as IServiceProvider).GetService(serviceType);
        }

        public void DoDefaultAction()
        {
            if (!(parent is INodeWithMenu simple))
                return;
            simple.DoDefaultAction();
        }

        public void ShowContextMenu(Point screenPos)
        {
            if (!(parent is INodeWithMenu simple))
                return;
            simple.ShowContextMenu(screenPos);
        }

        void INodeWithEdit.Edit(string newLabel)
        {
            // If the label is unchanged, neither the text nor the node order is touched.
            if (Text == newLabel) return;
            // Only nodes named "dynamicfolder" accept a rename. Other labels are left as they
            // were.
            if (Name == "dynamicfolder")
            {
                // The suffix is added back so that the renamed node still reads as a filter entry,
                // and siblings are then reordered around it.
                Text = newLabel + " (Click here to filter)";
                _e.ReorganizeNodes(Parent, this, true);
            }

        }

        #region IServiceProvider Members

        object IServiceProvider.GetService(Type serviceType)
        {
            return this;
        }

        #endregion
    }
}
