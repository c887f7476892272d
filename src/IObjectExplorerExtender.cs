using System.Windows.Forms;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// What the package asks of the Object Explorer extender.
    /// </summary>
    public interface IObjectExplorerExtender
    {
        TreeView GetObjectExplorerTreeView();
        string GetNodeUrnPath(TreeNode node);
        string GetNavigationContext(TreeNode node);
        bool GetNodeExpanding(TreeNode node);
        void ReorganizeNodes(TreeNode node, TreeNode nodeExpand = null, bool expand = false);
        DialogResult AddFolder(TreeNode node);
        DialogResult EditFolder(TreeNode node);
        void DeleteFolder(TreeNode node);
    }
}
