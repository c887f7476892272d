using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SsmsVirtualFolders.Tests
{
    /// <summary>The jobs done in Object Explorer, with no folder storage: folders live in memory.</summary>
    public class ObjectExplorerTests
    {
        [Fact]
        public void LoadingStartsADemoLicenseAndOffersTheOptions()
        {
            using (var ssms = new Ssms(Ssms.Settings()))
            {
                Assert.Contains(Constants.TitleDemoLicense + ": " + Constants.DescriptionInitializeDemoLicense, ssms.Dialogs.Seen);
                Assert.True(ssms.Options.IsDemoLicense());
                Assert.False(ssms.Options.Enabled);
                // Run hands back the lambda's value, so this checks that all four keys were added
                // to the tree's ImageList.
                Assert.True(ssms.Run(() => new[] { "DynamicVirtualFolder", "VirtualFolder", "Green", "Yellow" }.All(ssms.Tree.ImageList.Images.ContainsKey)));
            }
            // Options that can't be read are reported at the first start, before the package holds any.
            string unreadable = Ssms.Settings();
            // A lone "{" is truncated JSON, written where the options file for
            // VirtualFolderOptions is read from this folder.
            System.IO.File.WriteAllText(System.IO.Path.Combine(unreadable, typeof(VirtualFolderOptions).FullName + ".json"), "{");
            // Options is static and still holds what the first Ssms above loaded; nulling it makes
            // this start count as the first one.
            SsmsVirtualFoldersPackage.Options = null;
            using (var ssms = new Ssms(unreadable))
            {
                Assert.Contains(ssms.Dialogs.Seen, s => s.StartsWith("Error:Initialize:VFP00x: "));
            }
        }

        [Fact]
        public void OptionsPageEnablesTheAddInKeepsItAndRefusesAKey()
        {
            string settings = Ssms.Settings();
            // The demo-license dialog is answered Yes; any other form goes to EditOptions, which
            // handles only forms that contain a PropertyGrid.
            using (var ssms = new Ssms(settings, answer: form => form.Text == Constants.TitleDemoLicense ? Answer(form, DialogResult.Yes) : EditOptions(form, "Enabled", true)))
            {
                Assert.True(ssms.Options.Enabled);
            }
            using (var ssms = new Ssms(settings))
            {
                // The same settings folder as above, so the earlier answer was kept and no
                // demo-license prompt comes back.
                Assert.DoesNotContain(ssms.Dialogs.Seen, s => s.StartsWith(Constants.TitleDemoLicense));
                Assert.True(ssms.Options.Enabled);
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                Assert.Contains("New Virtual Folder", ssms.Menu(tables));
                // Replaces the answer callback so that the options dialog opened by the next click
                // sets the key.
                ssms.Dialogs.Answer = form => EditOptions(form, "LicenseKey", "AAAA-BBBB-CCCC-DDDD");
                ssms.Click(tables, Constants.Product + " - Click here to Configure - DEMO LICENSE");
                Assert.Contains(ssms.Dialogs.Seen, s => s.StartsWith(Constants.Product + ": " + Constants.txtDescriptionLicenseIsInvalid));
                // A refused key also turns the add-in off, and the next start below shows that
                // both the key and the off state were saved.
                Assert.False(ssms.Options.Enabled);
            }
            using (var ssms = new Ssms(settings))
            {
                Assert.False(ssms.Options.Enabled);
                Assert.Equal("AAAA-BBBB-CCCC-DDDD", ssms.Options.LicenseKey);
                Assert.EndsWith(" - INVALID LICENSE", ssms.Options.GetToolStripItemText());
            }
        }

        /// <summary>
        /// Returning true reports the form as handled once its result is set.
        /// </summary>
        private static bool Answer(Form form, DialogResult result)
        {
            form.DialogResult = result;
            return true;
        }

        // Sets one property in the options dialog's grid and clicks OK.
        private static bool EditOptions(Form form, string property, object value)
        {
            var grid = form.Controls.OfType<PropertyGrid>().FirstOrDefault();
            if (grid == null) return false;
            // GetProperties(...)[property] is null for a name the object lacks, so a misspelt
            // property fails here with a NullReferenceException.
            System.ComponentModel.TypeDescriptor.GetProperties(grid.SelectedObject)[property].SetValue(grid.SelectedObject, value);
            // Setting DialogResult on a modal form closes it with that result.
            form.DialogResult = DialogResult.OK;
            return true;
        }

        [Fact]
        public void ExpandingGroupsObjectsIntoTheirFoldersAndUniversalOnes()
        {
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                ssms.NewFolder(tables, "Staging", "stage.%", "Green");
                // Semicolons separate patterns and % is a wildcard. Universal folders also appear
                // in other containers, as the Views and Logins checks below show.
                ssms.NewFolder(tables, "Order data", "%Order%;%.Customers", "Blue", universal: true);

                Assert.Equal(new[] { "System Tables", "FileTables", "External Tables", "Order data", "Staging", "(Click here to filter)", "Graph Tables", "dbo.Products", "hr.Employees" }, ssms.Children(tables));
                // An object that fits several folders goes to the first by name.
                Assert.Equal(new[] { "stage.ImportCustomers" }, ssms.Children(ssms.Node("Databases/Sales/Tables/Staging")));
                // stage.ImportOrders fits both stage.% and %Order%; "Order data" sorts before
                // "Staging", so it lands here. OrderBy is used because the order inside the folder
                // is not part of the check.
                Assert.Equal(new[] { "dbo.Customers", "dbo.OrderLines", "dbo.Orders", "stage.ImportOrders" }, ssms.Children(ssms.Node("Databases/Sales/Tables/Order data")).OrderBy(t => t));
                // A folder's image key is the colour name given to NewFolder.
                Assert.Equal("Green", ssms.Node("Databases/Sales/Tables/Staging").ImageKey);

                // The universal folder comes with every container expanded later, Logins' too.
                TreeNode views = ssms.Expand("Databases/Sales/Views");
                Assert.Equal(new[] { "dbo.vCustomerOrders", "dbo.vOpenOrders" }, ssms.Children(ssms.Node("Databases/Sales/Views/Order data")));
                // Staging was not made universal, so it stays under Tables only.
                Assert.DoesNotContain("Staging", ssms.Children(views));
                TreeNode logins = ssms.Expand("Security/Logins");
                // app_reader does not fit %Order% or %.Customers, so it stays outside the folder.
                Assert.Equal(new[] { "Order data", "(Click here to filter)", "app_reader" }, ssms.Children(logins).Take(3));
            }
        }

        [Fact]
        public void EditingAFolderRenamesRecoloursAndRegroupsIt()
        {
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                ssms.NewFolder(tables, "Staging", "stage.%", "Green");
                TreeNode staging = ssms.Node("Databases/Sales/Tables/Staging");
                // Skip(3) passes over the menu's first entries, so only the folder's own two
                // commands are compared.
                Assert.Equal(new[] { "Edit Virtual Folder", "Delete Virtual Folder" }, ssms.Menu(staging).Skip(3));

                string opened = null;
                // The callback only records what the dialog was opened with and returns false, so
                // it does not answer the dialog.
                ssms.Dialogs.Answer = form => { opened = ((FolderDialog)form).FolderName + " " + ((FolderDialog)form).Match; return false; };
                ssms.Run(() => staging.BeginEdit());
                // The rename reaches the dialog asynchronously, so the test waits until the
                // callback has run.
                Ssms.Until(() => opened != null);
                Assert.Equal("Staging stage.%", opened);

                ssms.AnswerFolderDialog("Load and HR", "stage.%;hr.%", "Red");
                ssms.Click(staging, "Edit Virtual Folder");
                Assert.Equal("Load and HR", staging.Text);
                Assert.Equal("Red", staging.ImageKey);
                // With hr.% added to the patterns, hr.Employees now joins the two stage tables. No
                // other folder exists in this test, so stage.ImportOrders stays here.
                Assert.Equal(new[] { "hr.Employees", "stage.ImportCustomers", "stage.ImportOrders" }, ssms.Children(staging).OrderBy(t => t));
                Assert.DoesNotContain("Staging", ssms.Children(tables));
            }
        }

        [Fact]
        public void DeletingAFolderPutsItsObjectsBack()
        {
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                ssms.NewFolder(tables, "Staging", "stage.%");
                ssms.Click(ssms.Node("Databases/Sales/Tables/Staging"), "Delete Virtual Folder");
                Assert.DoesNotContain("Staging", ssms.Children(tables));
                Assert.Contains("stage.ImportOrders", ssms.Children(tables));
                // -1 shows the folder is gone from storage as well, looked up by name and by the
                // container's navigation context.
                Assert.Equal(-1, ssms.Folders.FindIndex("Staging", ssms.Extender.GetNavigationContext(tables)));
            }
        }

        [Fact]
        public void FilterFolderGathersWhatTheTypedTextMatches()
        {
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                TreeNode filter = ssms.Node("Databases/Sales/Tables/(Click here to filter)");
                // A left click on the filter node opens its label editor, whose TextBox is found
                // below.
                ssms.Raise("OnNodeMouseClick", new TreeNodeMouseClickEventArgs(filter, MouseButtons.Left, 1, 0, 0));
                ssms.Run(() =>
                {
                    ssms.Tree.Controls.OfType<TextBox>().Single(t => t.Visible).Text = "customer";
                    // EndEdit(false) commits the typed text rather than cancelling it.
                    filter.EndEdit(false);
                });
                ssms.Idle();
                Assert.Equal("customer (Click here to filter)", filter.Text);
                // "customer" matches Customers in any case, so both tables whose names contain it
                // are gathered.
                Assert.Equal(new[] { "dbo.Customers", "stage.ImportCustomers" }, ssms.Children(filter));
                Assert.True(ssms.Run(() => filter.IsExpanded));
            }
        }

        [Fact]
        public void DroppingATableOnAFolderAddsItToTheFolder()
        {
            using (var ssms = new Ssms(Ssms.Settings(new { Enabled = true })))
            {
                TreeNode tables = ssms.Expand("Databases/Sales/Tables");
                ssms.NewFolder(tables, "Staging", "stage.%");
                TreeNode staging = ssms.Node("Databases/Sales/Tables/Staging");
                TreeNode products = ssms.Node("Databases/Sales/Tables/dbo.Products");
                // DragEventArgs takes screen coordinates, so a point 5 pixels inside Staging's
                // bounds is converted from client to screen.
                Point drop = ssms.Run(() => ssms.Tree.PointToScreen(new Point(staging.Bounds.X + 5, staging.Bounds.Y + 5)));
                // DataObject(products) stores the node under its type's full name, the format the
                // drop handler reads.
                ssms.Raise("OnDragDrop", new DragEventArgs(new DataObject(products), 0, drop.X, drop.Y, DragDropEffects.Move, DragDropEffects.Move));
                ssms.Idle();
                Assert.Contains("dbo.Products", ssms.Children(staging));
                // The dropped table is appended to the folder's match as one more
                // semicolon-separated pattern.
                Assert.Equal("stage.%;dbo.Products", ssms.Folders.getFolder("Staging", ssms.Extender.GetNavigationContext(tables)).match);
            }
        }
    }
}
