/*
 * Keeps the virtual folders for the Object Explorer tree in an in-memory list, mirrors that list
 * to a SQL Server table, and reads SQL Agent jobs from msdb. The constructor starts a background
 * load that creates the table if it is missing, adds the color column, and reads rows that are
 * shared or were written from this host into both a DataSet baseline and the tuple list. Add and
 * Edit show a dialog, change the tuple list through AddOrUpdate and Remove, then call SaveToDB.
 * SaveToDB waits for the load, copies the list and writes only the differences from the baseline,
 * holding a lock while it does. Failures are shown in message boxes tagged with a code naming the
 * failing step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

namespace SsmsVirtualFolders
{
    public class Folders
    {
        private readonly DataTable _jobsDT = new DataTable();
        /// <summary>
        /// Baseline of the stored rows: filled by the load and rewritten at the end of each save.
        /// SaveToDB reads Tables[0] and throws if the load never assigned it.
        /// </summary>
        private DataSet _foldersDS;
        private VirtualFolderOptions _options;
        /// <summary>
        /// Live folder list. It is a public field, and the load replaces it as a whole. Its
        /// elements are value tuples, so a change means replacing the element, as AddOrUpdate does.
        /// </summary>
        public List<(string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode treeNode, string color)> _folderList = new List<(string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode treeNode, string color)>();
        /// <summary>
        /// Replaced as a whole by retrieveJobsAsync, and only after a successful fill. Enabled
        /// holds the job's tinyint flag widened to int.
        /// </summary>
        public List<(string name, int enabled, string category)> _joblist = new List<(string name, int enabled, string category)>();
        private static string _errorDialogTitle;
        /// <summary>
        /// Serializes the worker bodies of overlapping SaveToDB calls.
        /// </summary>
        private readonly object _saveLock = new object();
        private ObjectExplorerExtender _objectExplorerExtender;
        /// <summary>
        /// Load task that SaveToDB awaits before it reads the baseline.
        /// </summary>
        private Task _loading;

        /// <summary>
        /// The table name is inserted as-is into every statement's text through string.Format, not
        /// passed as a parameter.
        /// </summary>
        private string FolderStorageTable
        {
            get
            {
                return _options.FolderStorageTable;
            }
        }

        public Folders(ObjectExplorerExtender objectExplorerExtender, VirtualFolderOptions options)
        {
            _objectExplorerExtender = objectExplorerExtender;
            _options = options;
            // The title is static, so every instance uses the product name of the most recently
            // constructed one.
            _errorDialogTitle = _options.ProductName + " Database Error";

            // Loading is started without awaiting it. Calls to FindIndex or AddOrUpdate made right
            // after construction can therefore see an empty list; SaveToDB waits for the load.
            _loading = retrieveFoldersAsync();
        }

        /// <summary>
        /// Returns a new, unopened connection on each call; the caller owns it and disposes it.
        /// </summary>
        private SqlConnection retrieveFolderConnection()
        {
            return new SqlConnection(_options.FolderStorageConnectionString);
        }

        private async Task retrieveFoldersAsync()
        {
            await Task.Run(() =>
            {
                SqlConnection conn = retrieveFolderConnection();

                try
                {
                    // A failed open only records its message in the options and does not throw.
                    // The State check below then skips everything, and _foldersDS stays null.
                    try
                    {
                        conn.Open();
                        _options.FolderStorageConnectionResult = DateTime.UtcNow + "(UTC) " + "connected";
                    }
                    catch (Exception ex)
                    {
                        _options.FolderStorageConnectionResult = DateTime.UtcNow + "(UTC) " + ex.Message;
                    }
                    if (conn.State == ConnectionState.Open)
                    {
                        // The hostname column defaults to HOST_NAME(). SaveToDB's INSERT leaves it
                        // out, so each row is stamped with the machine that wrote it.
                        SqlCommand cmd = new SqlCommand(
                            string.Format("IF(OBJECT_ID('{0}') IS NULL) create table {0}( foldername sysname, navigationcontext sysname, match varchar(512), shared bit, universal bit, color varchar(50), hostname sysname DEFAULT HOST_NAME() )", FolderStorageTable), conn)
                        {
                            CommandType = CommandType.Text
                        };
                        cmd.ExecuteNonQuery();

                        // COLUMNPROPERTY returns NULL when the column is absent, so color is added
                        // only to tables created without it.
                        cmd = new SqlCommand(
                        string.Format("IF(COLUMNPROPERTY(OBJECT_ID('{0}', 'U'), 'Color', 'ColumnId') IS NULL) ALTER TABLE {0} ADD color varchar(50)", FolderStorageTable), conn)
                        {
                            CommandType = CommandType.Text
                        };
                        cmd.ExecuteNonQuery();

                        SqlDataAdapter da = new SqlDataAdapter();
                        // DISTINCT drops only rows that are identical in all six columns. Two rows
                        // with the same name and context but a different match both load.
                        SqlCommand selectCommand = new SqlCommand(
                            string.Format("SELECT DISTINCT foldername, navigationContext, match, shared, universal, color from {0} WHERE shared=1 OR hostname=HOST_NAME()", _options.FolderStorageTable), conn)
                        {
                            CommandTimeout = 30
                        };
                        da.SelectCommand = selectCommand;

                        _foldersDS = new DataSet();
                        da.Fill(_foldersDS, "folders");

                        conn.Close();
                        selectCommand.Dispose();
                        cmd.Dispose();

                        // Each loaded row gets a fresh TreeNode named and labelled with the folder
                        // name. Tuples added before this runs on the worker thread are kept after
                        // the loaded ones. Casting shared and universal to Boolean throws on a NULL
                        // in either column, and the outer catch then reports it as F03.
                        _folderList = _foldersDS.Tables[0].Select().AsEnumerable().Select(p =>
                            (p["foldername"].ToString(),
                            p["navigationContext"].ToString(),
                            p["match"].ToString(),
                             (Boolean)p["shared"],
                            (Boolean)p["universal"],
                            new TreeNode() { Name = p["foldername"].ToString(), Text = p["foldername"].ToString() }, p["color"].ToString())).Concat(_folderList).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // F03 reports failures of the DDL, the fill or the tuple conversion; a failed
                    // open is only recorded, not shown.
                    MessageBox.Show(getErrorMessage(ex) + ":F03", _errorDialogTitle, MessageBoxButtons.OK);
                }
                finally
                {
                    conn.Dispose();
                }
            });
       }

        public async Task retrieveJobsAsync(TreeNode node)
        {
            await Task.Run(() =>
            {
                // Uses the connection of the server behind the given tree node, switched to msdb
                // with a 3-second connect timeout.
                SqlConnection conn = _objectExplorerExtender.GetSqlConnection(node);
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(conn.ConnectionString);

                sb.InitialCatalog = "msdb";
                sb.ConnectTimeout = 3;
                conn.ConnectionString = sb.ConnectionString;

                try
                {
                    conn.Open();
                    _options.FolderStorageConnectionResult = (DateTime.UtcNow) + "(UTC) " + "connected";
                }
                catch (Exception ex)
                {
                    _options.FolderStorageConnectionResult = (DateTime.UtcNow) + "(UTC) " + ex.Message;
                    // After F04 the State check fails, so no query runs and _joblist keeps its
                    // previous contents.
                    MessageBox.Show(getErrorMessage(ex) + ":F04", _errorDialogTitle, MessageBoxButtons.OK);
                }

                if (conn.State == ConnectionState.Open)
                {
                    SqlDataAdapter da = new SqlDataAdapter();
                    SqlCommand selectCommand = new SqlCommand("EXEC sp_help_job", conn)
                    {
                        CommandTimeout = 30
                    };
                    da.SelectCommand = selectCommand;

                    try
                    {
                        DataSet ds = new DataSet();
                        da.Fill(ds, "jobs");

                        // The enabled column is unboxed as byte and then widened to int. The unbox
                        // throws for any other column type, and F05 is shown.
                        _joblist = ds.Tables[0].Select().AsEnumerable().Select(p => (p["name"].ToString(), (int)(byte)p["enabled"], p["category"].ToString())).ToList();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(getErrorMessage(ex) + ":F05", _errorDialogTitle, MessageBoxButtons.OK);
                    }
                }
                conn.Dispose();
            });
        }

        /// <summary>
        /// Being async void, the method returns to its caller at the first await, so Add and Edit
        /// cannot wait for the save or see its errors. The resumed part runs on the caller's
        /// context, which lets the list be copied there.
        /// </summary>
        public async void SaveToDB()
        {
            await _loading;
            // The list is copied on the caller's (UI) thread, which goes on changing it while this saves.
            var folderList = _folderList.ToList();
            await Task.Run(() =>
            {
                SqlConnection conn = retrieveFolderConnection();
                // Saves run one at a time, so each compares with the baseline the previous one left.
                System.Threading.Monitor.Enter(_saveLock);

                try
                {
                    try
                    {
                        conn.Open();
                        _options.FolderStorageConnectionResult = (DateTime.UtcNow) + "(UTC) " + "connected";

                    }
                    catch (Exception ex)
                    {
                        _options.FolderStorageConnectionResult = (DateTime.UtcNow) + "(UTC) " + ex.Message;
                    }

                    if (conn.State == ConnectionState.Open)
                    {
                        // The baseline is what was loaded, renewed by each save below, not the
                        // table's current contents. A folder changed elsewhere after loading is
                        // compared against the old values. This also throws if the initial load
                        // never filled _foldersDS.
                        List<(string folderName, string navigationContext, string match, bool shared, bool universal, string color)> folderListDatabase = _foldersDS.Tables[0].Select().AsEnumerable().Select(
                                        p => (p["foldername"].ToString(),
                                    p["navigationContext"].ToString(),
                                    p["match"].ToString(),
                                     (Boolean)p["shared"],
                                     (Boolean)p["universal"],
                                     p["color"].ToString())).ToList();
                        // folderListDatabase stays fixed for comparison; baseline is the copy that
                        // records what this save actually wrote.
                        var baseline = folderListDatabase.ToList();


                        // These four names are skipped, so entries under them in the list are
                        // never written. They are still counted as present when deleteRows is
                        // computed, so matching rows in the table survive.
                        foreach (var folder in folderList.Where(p => p.folderName != ObjectExplorerExtender.DynamicFolderNodeTag &&
                            p.folderName != "sqlagentjobsdisabled" &&
                            p.folderName != "sqlagentjobsreplication" &&
                            p.folderName != "sqlagentjobsreportserver"))
                        {
                            SqlCommand cmd = null;

                            // Matches name and context exactly and case-sensitively. With no
                            // match, FirstOrDefault yields a default tuple whose folderName is
                            // null, which the next test relies on.
                            var fld = folderListDatabase.FindAll(x => x.folderName == folder.folderName && x.navigationContext == folder.navigationContext).FirstOrDefault();

                            // An entry missing from the baseline is written as delete-then-insert
                            // in one batch. Any row already in the table under that name and
                            // context, whatever its hostname, is replaced rather than duplicated.
                            if (fld.folderName == null)
                            {
                                cmd = new SqlCommand(
                                    string.Format("DELETE FROM {0} WHERE folderName=@folderName and navigationContext=@navigationContext;INSERT INTO {0}(folderName, navigationContext, Match, Shared, Universal, color ) VALUES( @folderName, @navigationContext, @match, @shared, @universal, @color )",
                                    _options.FolderStorageTable), conn);

                            }
                            else
                            {
                                // An entry that is unchanged in all four fields leaves cmd null
                                // and sends nothing. A NULL color loads as "" through ToString, so
                                // an entry whose color is null counts as changed against it.
                                if (folder.match != fld.match || folder.shared != fld.shared || folder.universal != fld.universal || folder.color != fld.color)
                                {
                                    // The WHERE clause ignores hostname, so every row with this
                                    // name and context is updated.
                                    cmd = new SqlCommand(
                                      string.Format("UPDATE {0} SET match=@match, shared=@shared, universal=@universal, color=@color WHERE folderName=@folderName and navigationContext=@navigationContext",
                                      _options.FolderStorageTable), conn);
                                }
                            }

                            if (cmd != null)
                            {
                                cmd.Parameters.AddWithValue("@folderName", folder.folderName);
                                cmd.Parameters.AddWithValue("@navigationContext", folder.navigationContext);
                                cmd.Parameters.AddWithValue("@match", folder.match);
                                cmd.Parameters.AddWithValue("@shared", folder.shared);
                                cmd.Parameters.AddWithValue("@universal", folder.universal);
                                // A null color is stored as an empty string, which is also what
                                // the baseline records below.
                                cmd.Parameters.AddWithValue("@color", folder.color ?? "");
                                cmd.CommandTimeout = 5;
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                    // The baseline changes only after the command succeeds. After
                                    // a failed insert, the next save finds the entry missing again
                                    // and retries it.
                                    baseline.RemoveAll(x => x.folderName == folder.folderName && x.navigationContext == folder.navigationContext);
                                    baseline.Add((folder.folderName, folder.navigationContext, folder.match, folder.shared, folder.universal, folder.color ?? ""));
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(getErrorMessage(ex) + ":F06", _errorDialogTitle, MessageBoxButtons.OK);
                                }
                            }
                        }

                        // Rows in the baseline with no entry of the same name and context in the
                        // copied list, compared case-sensitively. The query is lazy and runs for
                        // both Count and foreach, but its inputs do not change in between, so both
                        // see the same rows.
                        var deleteRows = folderListDatabase.Where(x => !folderList.Any(x2 => x2.folderName == x.folderName && x2.navigationContext == x.navigationContext));
                        if (deleteRows.Count() > 0)
                        {
                            foreach (var row in deleteRows)
                            {

                                SqlCommand cmd = new SqlCommand(
                                        string.Format("DELETE FROM {0} WHERE folderName=@folderName and navigationContext=@navigationContext",
                                        _options.FolderStorageTable), conn);
                                cmd.Parameters.AddWithValue("@folderName", row.folderName);
                                cmd.Parameters.AddWithValue("@navigationContext", row.navigationContext);
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                    // Tuples compare by value, so this removes the first baseline
                                    // entry equal to the deleted row.
                                    baseline.Remove(row);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(getErrorMessage(ex) + ":F07", _errorDialogTitle, MessageBoxButtons.OK);
                                }
                            }
                        }

                        // The baseline follows what this save wrote, so the next save compares with it.
                        _foldersDS.Tables[0].Rows.Clear();
                        foreach (var row in baseline)
                        {
                            // Values are added by position and follow the SELECT's column order:
                            // foldername, navigationContext, match, shared, universal, color.
                            _foldersDS.Tables[0].Rows.Add(row.folderName, row.navigationContext, row.match, row.shared, row.universal, row.color);
                        }
                    }

                    // The connection is closed here on the normal path, and disposed below on any.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    // F08 reports anything not caught per command, such as a null baseline or a
                    // NULL in shared or universal.
                    MessageBox.Show(getErrorMessage(ex) + ":F08", _errorDialogTitle, MessageBoxButtons.OK);
                }
                finally
                {
                    conn.Dispose();
                    // Exit runs in the same synchronous lambda and thread as Enter, as Monitor
                    // requires, and the finally releases the lock even after an error.
                    System.Threading.Monitor.Exit(_saveLock);
                }
            });
        }

        /// <summary>
        /// Returns the first index, or -1. Names compare case-insensitively through ToUpper, and a
        /// universal entry matches any context: a universal "Sales" stored under context A is found
        /// by FindIndex("SALES", B).
        /// </summary>
        public int FindIndex(string folderName, string navigationContext)
        {
            return _folderList.FindIndex(x => x.folderName.ToUpper() == folderName.ToUpper() && (x.navigationContext == navigationContext || x.universal));
        }

        /// <summary>
        /// On a miss this returns a placeholder with empty strings and a new, unattached TreeNode;
        /// the placeholder is not added to the list.
        /// </summary>
        public (string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode treeNode, string color) getFolder(string folderName, string navigationContext)
        {
            var fldIndex = FindIndex(folderName, navigationContext);
            if (fldIndex >= 0)
                return _folderList[fldIndex];
            else
                return ("", "", "", false, false, new TreeNode(), "");
        }

        /// <summary>
        /// A universal entry keeps its stored context. Editing universal "Sales" (stored under A)
        /// from context B still saves under the key (Sales, A) and issues an UPDATE; taking B would
        /// make the save insert (Sales, B) and delete (Sales, A).
        /// </summary>
        public void AddOrUpdate(string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode folderNode, string color)
        {
            var fldIndex = FindIndex(folderName, navigationContext);
            if (fldIndex >= 0)
            {
                if (_folderList[fldIndex].universal)
                {
                    _folderList[fldIndex] = (folderName, _folderList[fldIndex].navigationContext, match, shared, universal, folderNode, color);
                }
                else
                {
                    _folderList[fldIndex] = (folderName, navigationContext, match, shared, universal, folderNode, color);
                }
            }
            else
            {
                _folderList.Add((folderName, navigationContext, match, shared, universal, folderNode, color));
            }
        }

        public DialogResult Add(ObjectExplorerExtender objectExplorerExtender, TreeNode node)
        {
            // A node without its own context borrows its parent's; a root node with none passes
            // null on to the dialog and to the list.
            string navigationContext = objectExplorerExtender.GetNavigationContext(node);
            if (navigationContext == null && node.Parent != null)
            {
                navigationContext = objectExplorerExtender.GetNavigationContext(node.Parent);
            }

            var dialog = new FolderDialog(navigationContext, node, this, objectExplorerExtender.IsDemoLicense());
            var result =  dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                AddOrUpdate(dialog.FolderName, navigationContext, dialog.Match, dialog.Shared, dialog.Universal, node, dialog.Color);

                // The save is started without being awaited; see SaveToDB.
                SaveToDB();
            }
            return result;
        }

        public DialogResult Edit(ObjectExplorerExtender objectExplorerExtender, TreeNode node)
        {
            string navigationContext = objectExplorerExtender.GetNavigationContext(node);
            if (navigationContext == null && node.Parent != null)
            {
                navigationContext = objectExplorerExtender.GetNavigationContext(node.Parent);
            }

            // Captured before the dialog because the node is renamed below, and Remove must look
            // up the old name.
            string nodeName = node.Name;
            var dialog = new FolderDialog(navigationContext, node, this, objectExplorerExtender.IsDemoLicense());
            var result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                // A changed folder is removed and then re-added by AddOrUpdate under the current
                // context, even if it was universal elsewhere. The save then deletes the old key
                // and inserts the new one.
                if (dialog.HasChanged)
                {
                    Remove(nodeName, navigationContext);

                    node.Text = dialog.FolderName;
                    node.Name = dialog.FolderName;
                    // The color string also serves as the node's image-list key.
                    node.ImageKey = dialog.Color;
                    node.SelectedImageKey = dialog.Color;

                }
                AddOrUpdate(dialog.FolderName, navigationContext, dialog.Match, dialog.Shared, dialog.Universal, node, dialog.Color);

                SaveToDB();
            }

            return result;
        }

        /// <summary>
        /// True when no entry matches. The name test here is case-sensitive, unlike FindIndex.
        /// </summary>
        public bool IsOrphan(string folderName, string navigationContext)
        {
            return !_folderList.Exists(x => x.folderName == folderName && (x.navigationContext == navigationContext || x.universal));
        }

        /// <summary>
        /// Removes every match, which includes each universal entry with this name whatever context
        /// it was stored under. The name test is case-sensitive.
        /// </summary>
        public void Remove(string folderName, string navigationContext)
        {
            _folderList.RemoveAll(x => (x.navigationContext == navigationContext || x.universal) && x.folderName == folderName);
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's changes reach the next save.
        /// </summary>
        public List<(string folderName, string navigationContext, string match, bool shared, bool universal, TreeNode treeNode, string color)> getFolderList()
        {
            return _folderList;
        }

        /// <summary>
        /// Each caller appends a code such as ":F06" to this text to show which step failed.
        /// </summary>
        private string getErrorMessage(Exception ex)
        {
            return
                "Unable to initialize due to below error." + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine +
                "* will work .";
        }
    }
}
