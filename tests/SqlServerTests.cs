/*
 * Drives the add-in against a local TDS server that serves catalog.json, started before each test
 * and stopped after it. The Ssms helper expands nodes and clicks menus as a user would, while Sql
 * reads and writes the folder table directly, posing as other machines through Workstation ID.
 * Storage tests open two sessions on one settings folder: the first saves folders, and the second
 * shows what comes back from the table.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace SsmsVirtualFolders.Tests
{
    /// <summary>The jobs that need SQL Server: folder storage, agent job folders and statistics.</summary>
    public sealed class SqlServerTests : IDisposable
    {
        private const string Table = "dbo.SsmsVirtualFolders_Folders";
        /// <summary>
        /// Port 0 asks the system for a free port; Address takes the port from the server after
        /// Start.
        /// </summary>
        private readonly TdsServer _server = new TdsServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"), 0);

        public SqlServerTests()
        {
            _server.Start();
        }

        private string Address => "127.0.0.1," + _server.Port;

        private string Storage => "Server=" + Address + ";Database=DBA;User Id=sa;Password=StandIn;Encrypt=False";

        // Starts SSMS and waits until the add-in has loaded the stored folders, when storage is set.
        private Ssms Start(string settings)
        {
            var ssms = new Ssms(settings, Address);
            if (ssms.Options.FolderStorageConnectionString != "")
            {
                // Polls the Folders instance's private _foldersDS field through reflection until
                // it holds a value.
                Ssms.Until(() => typeof(Folders).GetField("_foldersDS", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ssms.Folders) != null);
            }
            return ssms;
        }

        // Runs SQL of the test's own, as another machine would.
        private string[] Sql(string sql, string host = null)
        {
            // Workstation ID sets the host name that the connection reports, so rows written with
            // OTHERHOST look as though they came from another machine.
            using (var connection = new SqlConnection(Storage + (host == null ? "" : ";Workstation ID=" + host)))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    while (reader.Read())
                    {
                        // Each row becomes its values joined by spaces, for example "Staging
                        // stage.%" followed by the machine name.
                        rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                    return rows.ToArray();
                }
            }
        }

        private string[] StoredFolders()
        {
            return Sql("SELECT foldername, match, hostname FROM " + Table);
        }

        [Fact]
        public void FoldersAreStoredAndComeBackSharedOrForTheirOwnHost()
        {
            string settings = Ssms.Settings(new { Enabled = true, FolderStorageConnectionString = Storage });
            using (var ssms = Start(settings))
            {
                ssms.NewFolder(ssms.Expand("Databases/Sales/Tables"), "Staging", "stage.%", "Green");
                Ssms.Until(() => StoredFolders().Length == 1);
                Assert.Equal("Staging stage.% " + Environment.MachineName, StoredFolders()[0]);
                // The context is read from the real node, so the inserted rows belong under
                // Tables.
                string context = ssms.Extender.GetNavigationContext(ssms.Node("Databases/Sales/Tables"));
                foreach (var (name, match, shared) in new[] { ("Elsewhere shared", "hr.%", 1), ("Elsewhere only", "dbo.P%", 0) })
                {
                    // Quotes in the context are doubled for the SQL literal, so 'Sales' is written
                    // as ''Sales''; the shared flag is 1 for one row and 0 for the other.
                    Sql("INSERT INTO " + Table + "(foldername, navigationcontext, match, shared, universal, color) VALUES('" + name + "', '" + context.Replace("'", "''") + "', '" + match + "', " + shared + ", 0, 'Red')", "OTHERHOST");
                }
            }
            using (var ssms = Start(settings))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                // The second session rebuilds Staging from the table, and it takes the other
                // host's row only where that row is shared.
                Assert.Equal(new[] { "stage.ImportCustomers", "stage.ImportOrders" }, ssms.Children(ssms.Node("Databases/Sales/Tables/Staging")));
                Assert.Equal(new[] { "hr.Employees" }, ssms.Children(ssms.Node("Databases/Sales/Tables/Elsewhere shared")));
                Assert.DoesNotContain("Elsewhere only", ssms.Children(tables));
                // Because the unshared folder is absent, dbo.Products, which dbo.P% would have
                // taken, stays directly under Tables.
                Assert.Contains("dbo.Products", ssms.Children(tables));
            }
        }

        [Fact]
        public void EachSaveComparesWithWhatThePreviousSaveWrote()
        {
            string settings = Ssms.Settings(new { Enabled = true, FolderStorageConnectionString = Storage });
            using (var ssms = Start(settings))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                ssms.NewFolder(tables, "Staging", "stage.%");
                ssms.NewFolder(tables, "Temporary", "hr.%");
                Ssms.Until(() => StoredFolders().Length == 2);
                ssms.Click(ssms.Node("Databases/Sales/Tables/Temporary"), "Delete Virtual Folder");
                Ssms.Until(() => StoredFolders().Length == 1);

                TreeNode staging = ssms.Node("Databases/Sales/Tables/Staging");
                ssms.AnswerFolderDialog("Staging", "hr.%");
                ssms.Click(staging, "Edit Virtual Folder");
                Ssms.Until(() => StoredFolders()[0].Contains("hr.%"));
                // Going back to stage.% repeats a value that an earlier save stored, so the row
                // changes only if the save is compared with hr.%, which is what the last save
                // wrote.
                ssms.AnswerFolderDialog("Staging", "stage.%");
                ssms.Click(staging, "Edit Virtual Folder");
                Ssms.Until(() => StoredFolders()[0].Contains("stage.%"));
            }
            using (var ssms = Start(settings))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                Assert.DoesNotContain("Temporary", ssms.Children(tables));
                Assert.Equal(new[] { "stage.ImportCustomers", "stage.ImportOrders" }, ssms.Children(ssms.Node("Databases/Sales/Tables/Staging")));
            }
        }

        [Fact]
        public void JobsGoToTheirCategoryFoldersOnTheFirstExpand()
        {
            using (var ssms = Start(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode jobs = ssms.Expand("SQL Server Agent/Jobs");
                // Regrouping after a new folder loads the job list again, over the connection the first load gave back.
                ssms.NewFolder(jobs, "Backups", "%Backup%");
                // Counts established TCP connections to this server's port; exactly one means the
                // reload left no extra connection open.
                Assert.Equal(1, System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                    .Count(c => c.RemoteEndPoint.Port == _server.Port && c.State == System.Net.NetworkInformation.TcpState.Established));
                // Disabled, replication and Reporting Services jobs get their own folders on the
                // first expand, though the test made none of them.
                Assert.Equal(new[] { "Index Maintenance" }, ssms.Children(ssms.Node("SQL Server Agent/Jobs/Disabled Jobs")));
                Assert.Equal(new[] { "Sales-Distribution-Cleanup", "Sales-Publication-1" }, ssms.Children(ssms.Node("SQL Server Agent/Jobs/Replication Jobs")));
                Assert.Equal(new[] { "4F1C-Subscription-Report" }, ssms.Children(ssms.Node("SQL Server Agent/Jobs/Reporting Services Jobs")));
                Assert.Equal(new[] { "Nightly Backup" }, ssms.Children(ssms.Node("SQL Server Agent/Jobs/Backups")));
                // Drops the category folders, Backups and any text containing filter, which leaves
                // the jobs that no folder took: only ETL Load Orders.
                Assert.Equal(new[] { "ETL Load Orders" }, ssms.Children(jobs).Where(t => !t.Contains("Jobs") && !t.Contains("filter") && t != "Backups"));
            }
        }

        [Fact]
        public void DatabaseMenuShowsItsFiles()
        {
            using (var ssms = Start(Ssms.Settings()))
            {
                ssms.Menu(ssms.Expand("Databases/Sales"));
                // The file lines arrive after the menu opens, so the test waits for more than four
                // items; Skip(2) passes over the first two, which are not checked.
                Ssms.Until(() => ssms.MenuItems().Length > 4);
                Assert.Equal(new[] { Constants.Product + " - Click here to Configure - DEMO LICENSE", "LOG : Sales_log, 8 MB, Free: 6 MB", "ROWS: Sales, 1.95 GB, Free: 1.46 GB" }, ssms.MenuItems().Skip(2));
                // Each item must be added on the UI thread, and the handler set in Ssms notes any
                // item that is not.
                Assert.False(ssms.MenuItemAddedOffUiThread);
            }
        }

        [Fact]
        public void TableMenuShowsItsRowsAndSpace()
        {
            using (var ssms = Start(Ssms.Settings()))
            {
                ssms.Menu(ssms.Expand("Databases/Sales/Tables/dbo.Orders"));
                Ssms.Until(() => ssms.MenuItems().Length > 3);
                Assert.Equal("rowcount: 184000, TotalSpaceMB: 100, UsedSpaceMB: 98", ssms.MenuItems().Last());
                Assert.False(ssms.MenuItemAddedOffUiThread);
            }
        }

        [Fact]
        public void ServerThatCannotBeReachedLeavesFoldersInMemoryAndJobsUngrouped()
        {
            // Port 1 on the local host has no server, and Connect Timeout=2 keeps the failure
            // short; Ssms is built directly because Start would poll for stored folders.
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true, FolderStorageConnectionString = "Server=127.0.0.1,1;Database=DBA;User Id=sa;Password=x;Encrypt=False;Connect Timeout=2" })))
            {
                Assert.DoesNotContain("connected", ssms.Options.FolderStorageConnectionResult);
                ssms.NewFolder(ssms.Expand("Databases/Sales/Tables"), "Staging", "stage.%");
                // The folder still works in memory and takes both stage tables.
                Assert.Equal(2, ssms.Children(ssms.Node("Databases/Sales/Tables/Staging")).Length);

                TreeNode jobs = ssms.Expand("SQL Server Agent/Jobs");
                // Expanding Jobs needs the unreachable server and opens an F04 dialog; the
                // category folders then stay empty and the jobs stay at the top.
                Assert.Contains(ssms.Dialogs.Seen, s => s.EndsWith(":F04"));
                Assert.Empty(ssms.Children(ssms.Node("SQL Server Agent/Jobs/Disabled Jobs")));
                Assert.Contains("Index Maintenance", ssms.Children(jobs));
            }
        }

        [Fact]
        public void TableTheServerRefusesIsReported()
        {
            // A table with only a foldername column makes the add-in's queries on its other
            // columns fail.
            Sql("create table " + Table + "( foldername sysname )");
            using (var ssms = Start(Ssms.Settings(new { Enabled = true, FolderStorageConnectionString = Storage })))
            {
                // The server's invalid column error must reach the user in a dialog ending with
                // :F03.
                Ssms.Until(() => ssms.Dialogs.Seen.Any(s => s.Contains("Invalid column name") && s.EndsWith(":F03")));
            }
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
