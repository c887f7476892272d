// Stand-in for SSMS 21: the Object Explorer window. It shows the server that a catalogue file
// describes, shaped as SSMS 21 shows it, and loads the add-in package as SSMS does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Newtonsoft.Json.Linq;
using SsmsVirtualFolders;

namespace SsmsStandIn
{
    public class ObjectExplorerForm : Form
    {
        private readonly ObjectExplorerTree _tree = new ObjectExplorerTree();
        private readonly SqlConnectionInfo _connection;

        public ObjectExplorerForm(string cataloguePath, string serverAddress, string user, string password)
        {
            JObject catalogue = JObject.Parse(File.ReadAllText(cataloguePath));
            string server = (string)catalogue["server"];
            _connection = new SqlConnectionInfo(serverAddress, user, password);
            Text = "Object Explorer — " + server + " (SSMS stand-in)";
            Size = new Size(400, 700);
            Controls.Add(_tree);
            var root = new ExplorerHierarchyNode(server, server, "Server", "Server[@Name='" + server + "']",
                _connection, ObjectExplorerTree.Server, node => LoadServer(node, catalogue));
            _tree.Nodes.Add(root);
            root.Expand();
        }

        public TreeView Tree
        {
            get { return _tree; }
        }

        public SsmsVirtualFoldersPackage Package { get; private set; }

        /// <summary>Creates the package and runs its initialization; call on the UI thread.</summary>
        public async Task LoadPackageAsync()
        {
            var package = new SsmsVirtualFoldersPackage();
            await package.LoadAsync(new ObjectExplorerService(_tree));
            Package = package;
        }

        private void LoadServer(ExplorerHierarchyNode server, JObject catalogue)
        {
            AddFolder(server, "Databases", "Server/DatabasesFolder", folder =>
            {
                AddFolder(folder, "System Databases", "Server/DatabasesFolder/SystemDatabasesFolder", null);
                AddFolder(folder, "Database Snapshots", "Server/DatabasesFolder/DatabaseSnapshotsFolder", null);
                foreach (JToken database in catalogue["databases"].OrderBy(d => (string)d["name"], StringComparer.OrdinalIgnoreCase))
                {
                    string name = (string)database["name"];
                    Add(folder, name, name, "Server/Database", server.NavigationContext + "/Database[@Name='" + name + "']",
                        ObjectExplorerTree.Database, node => LoadDatabase(node, database));
                }
            });
            AddFolder(server, "Security", "Server/SecurityFolder", security =>
                AddFolder(security, "Logins", "Server/LoginsFolder", folder => AddItems(folder, catalogue["logins"].Values<string>(), "Server/Login", "Login")));
            AddFolder(server, "SQL Server Agent", "Server/JobServer", agent =>
            {
                AddFolder(agent, "Jobs", "Server/JobServer/JobsFolder", folder => AddItems(folder, catalogue["jobs"].Select(j => (string)j["name"]), "Server/JobServer/Job", "Job"));
                AddFolder(agent, "Alerts", "Server/JobServer/AlertsFolder", folder => AddItems(folder, catalogue["alerts"].Values<string>(), "Server/JobServer/Alert", "Alert"));
            });
        }

        private void LoadDatabase(ExplorerHierarchyNode database, JToken catalogue)
        {
            const string urn = "Server/Database/";
            AddFolder(database, "Tables", urn + "UserTablesFolder", folder =>
            {
                AddFolder(folder, "System Tables", urn + "SystemTablesFolder", null);
                AddFolder(folder, "FileTables", urn + "FileTablesFolder", null);
                AddFolder(folder, "External Tables", urn + "ExternalTablesFolder", null);
                AddFolder(folder, "Graph Tables", urn + "GraphTablesFolder", null);
                AddObjects(folder, catalogue["tables"].Select(t => (string)t["schema"] + "." + (string)t["name"]), "Table", ObjectExplorerTree.Table);
            });
            AddFolder(database, "Views", urn + "ViewsFolder", folder =>
            {
                AddFolder(folder, "System Views", urn + "SystemViewsFolder", null);
                AddObjects(folder, catalogue["views"].Values<string>(), "View", ObjectExplorerTree.Table);
            });
            AddFolder(database, "Synonyms", urn + "SynonymsFolder", folder =>
                AddObjects(folder, catalogue["synonyms"].Values<string>(), "Synonym", ObjectExplorerTree.Programmable));
            AddFolder(database, "Programmability", urn + "ProgrammabilityFolder", programmability =>
            {
                AddFolder(programmability, "Stored Procedures", urn + "StoredProceduresFolder", folder =>
                {
                    AddFolder(folder, "System Stored Procedures", urn + "SystemStoredProceduresFolder", null);
                    AddObjects(folder, catalogue["procedures"].Values<string>(), "StoredProcedure", ObjectExplorerTree.Programmable);
                });
                AddFolder(programmability, "Functions", urn + "FunctionsFolder", functions =>
                {
                    AddFolder(functions, "Table-valued Functions", urn + "Table-valuedFunctionsFolder", folder =>
                        AddObjects(folder, catalogue["tableFunctions"].Values<string>(), "UserDefinedFunction", ObjectExplorerTree.Programmable));
                    AddFolder(functions, "Scalar-valued Functions", urn + "Scalar-valuedFunctionsFolder", folder =>
                        AddObjects(folder, catalogue["scalarFunctions"].Values<string>(), "UserDefinedFunction", ObjectExplorerTree.Programmable));
                });
            });
        }

        private void Add(TreeNode parent, string text, string name, string urnPath, string navigationContext,
            int image, Action<ExplorerHierarchyNode> loadChildren)
        {
            parent.Nodes.Add(new ExplorerHierarchyNode(text, name, urnPath, navigationContext, _connection, image, loadChildren));
        }

        // A folder; without a loader it stays empty.
        private void AddFolder(ExplorerHierarchyNode parent, string text, string urnPath, Action<ExplorerHierarchyNode> loadChildren)
        {
            Add(parent, text, text, urnPath, parent.NavigationContext + "/Folder[@Name='" + text + "']",
                ObjectExplorerTree.Folder, loadChildren);
        }

        // Server-level objects (logins, jobs, alerts), sorted by name.
        private void AddItems(ExplorerHierarchyNode folder, IEnumerable<string> names, string urnPath, string type)
        {
            foreach (string name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                Add(folder, name, name, urnPath, folder.NavigationContext + "/" + type + "[@Name='" + name + "']",
                    ObjectExplorerTree.Item, null);
            }
        }

        // Schema objects given as "schema.name", shown as such and sorted.
        private void AddObjects(ExplorerHierarchyNode folder, IEnumerable<string> fullNames, string type, int image)
        {
            foreach (string fullName in fullNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                int dot = fullName.IndexOf('.');
                string schema = fullName.Substring(0, dot), name = fullName.Substring(dot + 1);
                Add(folder, fullName, name, "Server/Database/" + type,
                    folder.NavigationContext + "/" + type + "[@Name='" + name + "' and @Schema='" + schema + "']", image, null);
            }
        }

        /// <summary>Object Explorer's service; the add-in reads the non-public Tree by reflection.</summary>
        private class ObjectExplorerService : IObjectExplorerService, IServiceProvider
        {
            private readonly TreeView _tree;

            public ObjectExplorerService(TreeView tree)
            {
                _tree = tree;
            }

            private TreeView Tree
            {
                get { return _tree; }
            }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IObjectExplorerService) ? this : null;
            }
        }
    }
}
