using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Newtonsoft.Json.Linq;
using SsmsStandIn;
using Xunit;

namespace SsmsVirtualFolders.Tests
{
    /// <summary>
    /// SSMS's stand-in with the add-in loaded, as start.sh runs it, on one UI thread that all tests
    /// share. Its helpers do what a user does: expand, right-click, click menu items.
    /// </summary>
    public sealed class Ssms : IDisposable
    {
        private static readonly Control Ui = StartUiThread();
        public readonly Dialogs Dialogs = new Dialogs();
        public readonly ObjectExplorerForm Form;
        public bool MenuItemAddedOffUiThread;

        public Ssms(string settingsFolder, string server = "127.0.0.1,1", Func<Form, bool> answer = null)
        {
            Dialogs.Answer = answer ?? Dialogs.Answer;
            Environment.SetEnvironmentVariable("VS_SETTINGS_DIR", settingsFolder);
            Form = Run(() => new ObjectExplorerForm(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"), server, "sa", "StandIn"));
            Run(() => Form.Show());
            // Each right-click makes a new menu; note any item added to it from another thread.
            Run(() => Tree.ContextMenuStripChanged += (sender, e) => Tree.ContextMenuStrip.ItemAdded += (s, a) => MenuItemAddedOffUiThread |= Tree.InvokeRequired);
            Task load = Run(() => Form.LoadPackageAsync());
            Assert.True(load.Wait(30000), "the package did not load");
        }

        public TreeView Tree => Form.Tree;

        public VirtualFolderOptions Options => SsmsVirtualFoldersPackage.Options;

        public ObjectExplorerExtender Extender => (ObjectExplorerExtender)typeof(SsmsVirtualFoldersPackage)
            .GetField("_objectExplorerExtender", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form.Package);

        public Folders Folders => Extender.Folders;

        /// <summary>A new settings folder, with the options page's values if given.</summary>
        public static string Settings(object options = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "vsf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (options != null)
            {
                File.WriteAllText(Path.Combine(folder, typeof(VirtualFolderOptions).FullName + ".json"), JObject.FromObject(options).ToString());
            }
            return folder;
        }

        public T Run<T>(Func<T> action)
        {
            return (T)Ui.Invoke(action);
        }

        public void Run(Action action)
        {
            Ui.Invoke(action);
        }

        /// <summary>The node at the path of texts below the server, looking inside folders too.</summary>
        public TreeNode Node(string path)
        {
            return Run(() =>
            {
                TreeNode node = Tree.Nodes[0];
                foreach (string text in path.Split('/'))
                {
                    node = Find(node.Nodes, text) ?? throw new ArgumentException(path + ": no " + text);
                }
                return node;
            });
        }

        private static TreeNode Find(TreeNodeCollection nodes, string text)
        {
            return nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text) ??
                nodes.Cast<TreeNode>().Where(n => n.Tag != null).Select(n => Find(n.Nodes, text)).FirstOrDefault(n => n != null);
        }

        /// <summary>Expands each node of the path and waits for the add-in's regrouping.</summary>
        public TreeNode Expand(string path)
        {
            string walked = null;
            foreach (string text in path.Split('/'))
            {
                walked = walked == null ? text : walked + "/" + text;
                TreeNode node = Node(walked);
                Run(() => node.Expand());
                Idle();
            }
            return Node(path);
        }

        /// <summary>Waits until the add-in's regrouping timer has run.</summary>
        public void Idle()
        {
            Until(() => Run(() => Tree.Cursor == Cursors.Default));
        }

        /// <summary>The texts of a node's folders and objects.</summary>
        public string[] Children(TreeNode node)
        {
            return Run(() => node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
        }

        /// <summary>Right-clicks the node and gives the texts of the menu items.</summary>
        public string[] Menu(TreeNode node)
        {
            Run(() =>
            {
                Tree.SelectedNode = node;
                ((INodeWithMenu)node).ShowContextMenu(Tree.PointToScreen(node.Bounds.Location));
            });
            return MenuItems();
        }

        public string[] MenuItems()
        {
            return Run(() => Tree.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
        }

        /// <summary>Right-clicks the node and clicks the menu item that starts with the text.</summary>
        public void Click(TreeNode node, string item)
        {
            Menu(node);
            Run(() =>
            {
                ToolStripItem found = Tree.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item));
                Tree.ContextMenuStrip.Close();
                found.PerformClick();
            });
            Idle();
        }

        /// <summary>Calls one of the tree's protected On... event methods, as a mouse or keyboard would.</summary>
        public void Raise(string method, EventArgs args)
        {
            Run(() => typeof(TreeView).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Tree, new object[] { args }));
        }

        /// <summary>Answers the next folder dialog with these values, or cancels it.</summary>
        public void AnswerFolderDialog(string name, string match, string color = "", bool shared = false, bool universal = false)
        {
            Dialogs.Answer = form =>
            {
                if (!(form is FolderDialog dialog)) return false;
                Control Field(string key) => dialog.Controls.Find(key, true)[0];
                Field("FolderName").Text = name;
                Field("Match").Text = match;
                ((ComboBox)Field("Color")).SelectedItem = color;
                ((CheckBox)Field("Shared")).Checked = shared;
                ((CheckBox)Field("Universal")).Checked = universal;
                ((Button)Field("OK")).PerformClick();
                return true;
            };
        }

        /// <summary>Makes a virtual folder through the container's New Virtual Folder.</summary>
        public void NewFolder(TreeNode container, string name, string match, string color = "", bool universal = false)
        {
            AnswerFolderDialog(name, match, color, universal: universal);
            Click(container, "New Virtual Folder");
        }

        public static void Until(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Dialogs.Dispose();
            Run(() => Form.Close());
        }

        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                IntPtr handle = control.Handle;
                ready.Set();
                Application.Run();
            })
            { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }
    }
}
