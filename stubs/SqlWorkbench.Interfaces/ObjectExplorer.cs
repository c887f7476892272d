// Stand-in for SSMS 21's Object Explorer API (SqlWorkbench.Interfaces.dll), which ships only with
// SSMS. It declares the members that the add-in and the SSMS stand-in use, nothing more.
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;

// The add-in names these namespaces in using directives but takes nothing from them.
namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ProjectItems
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    /// <summary>Object Explorer's service; SSMS keeps its TreeView in a non-public Tree property.</summary>
    public interface IObjectExplorerService
    {
    }

    public interface INodeInformation
    {
        string UrnPath { get; }
        string NavigationContext { get; }
        string InvariantName { get; }
        string Name { get; }
        SqlOlapConnectionInfoBase Connection { get; }
    }

    public interface INodeWithIcon
    {
        Icon Icon { get; }
        Icon SelectedIcon { get; }
        int State { get; }
    }

    public interface INodeWithMenu
    {
        void DoDefaultAction();
        void ShowContextMenu(Point screenPos);
    }

    public interface INodeWithEdit
    {
        bool Editable { get; }
        void Edit(string newLabel);
    }

    public interface ILazyLoadingNode
    {
        bool Expanding { get; }
    }

    public abstract class HierarchyTreeNode : TreeNode, INodeWithIcon
    {
        public abstract Icon Icon { get; }
        public abstract Icon SelectedIcon { get; }
        public abstract bool ShowPolicyHealthState { get; set; }
        public abstract int State { get; }
    }
}
