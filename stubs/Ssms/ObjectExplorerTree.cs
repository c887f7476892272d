// Stand-in for SSMS 21: Object Explorer's tree control. It loads children on first expand,
// shows a fresh context menu on each right-click and lets only editable nodes be renamed.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SsmsStandIn
{
    public class ObjectExplorerTree : TreeView
    {
        // Image indexes.
        public const int Folder = 0, Server = 1, Database = 2, Table = 3, Programmable = 4, Item = 5;
        private const int WM_CONTEXTMENU = 0x007B;

        public ObjectExplorerTree()
        {
            Dock = DockStyle.Fill;
            LabelEdit = true;
            ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
            foreach (Color color in new[] { Color.Goldenrod, Color.DimGray, Color.SteelBlue, Color.SeaGreen, Color.MediumPurple, Color.IndianRed })
            {
                var bitmap = new Bitmap(16, 16);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(color))
                {
                    graphics.FillRectangle(brush, 1, 3, 14, 11);
                    graphics.DrawRectangle(Pens.Black, 1, 3, 13, 10);
                    if (ImageList.Images.Count == Folder)
                    {
                        // Folder tab.
                        graphics.FillRectangle(brush, 1, 1, 6, 2);
                    }
                }
                ImageList.Images.Add(bitmap);
            }
        }

        /// <summary>Shows a new menu at the point, as SSMS builds one per right-click.</summary>
        public void ShowMenu(Point screenPos)
        {
            ContextMenuStrip previous = ContextMenuStrip;
            var menu = new ContextMenuStrip();
            menu.Items.Add("Refresh");
            // Items may arrive once the menu is open (the add-in reads statistics in the background):
            // lay it out again, as Mono doesn't resize an open menu by itself.
            menu.ItemAdded += (sender, e) =>
            {
                if (menu.IsHandleCreated)
                {
                    menu.BeginInvoke(new System.Action(() =>
                    {
                        menu.PerformLayout();
                        menu.Size = menu.GetPreferredSize(Size.Empty);
                    }));
                }
            };
            ContextMenuStrip = menu;
            previous?.Dispose();
            menu.Show(screenPos);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg != WM_CONTEXTMENU)
            {
                base.WndProc(ref m);
                return;
            }
            // Right-click: select the node under the mouse and let it show its menu.
            int position = m.LParam.ToInt32();
            var screenPos = new Point((short)(position & 0xFFFF), (short)(position >> 16));
            TreeNode node = GetNodeAt(PointToClient(screenPos));
            if (node != null)
            {
                SelectedNode = node;
                (node as INodeWithMenu)?.ShowContextMenu(screenPos);
            }
        }

        protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
        {
            (e.Node as ExplorerHierarchyNode)?.LoadChildren();
            base.OnBeforeExpand(e);
        }

        protected override void OnAfterExpand(TreeViewEventArgs e)
        {
            // Expanding stays true for the AfterExpand handlers, the add-in's among them.
            base.OnAfterExpand(e);
            if (e.Node is ExplorerHierarchyNode node)
            {
                node.Expanding = false;
            }
        }

        protected override void OnBeforeLabelEdit(NodeLabelEditEventArgs e)
        {
            if (!(e.Node is INodeWithEdit node && node.Editable))
            {
                e.CancelEdit = true;
            }
            base.OnBeforeLabelEdit(e);
        }

        protected override void OnAfterLabelEdit(NodeLabelEditEventArgs e)
        {
            // The node sets its own text; the tree must not overwrite it.
            if (e.Node is INodeWithEdit node && node.Editable && e.Label != null)
            {
                e.CancelEdit = true;
                node.Edit(e.Label);
            }
            base.OnAfterLabelEdit(e);
        }
    }
}
