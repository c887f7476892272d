/*
 * Tests the add-in's rules without a server: LIKE-style name matching, folder lookup and update by
 * name and navigation context, the demo licence, and the Status check on enabling. The constructor
 * gives each test its own settings directory, which the licence tests use to save and reload
 * options.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SsmsVirtualFolders.Tests
{
    /// <summary>The rules the jobs rest on: patterns, the folder list and the licence.</summary>
    public class RulesTests
    {
        private const string Tables = "Server[@Name='SQLDEV01']/Database[@Name='Sales']/Folder[@Name='Tables']";
        private const string Views = "Server[@Name='SQLDEV01']/Database[@Name='Sales']/Folder[@Name='Views']";

        public RulesTests()
        {
            // xUnit builds a new instance per test, so each test starts with an empty settings
            // directory.
            Environment.SetEnvironmentVariable("VS_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "vsf-rules-" + Guid.NewGuid().ToString("N")));
        }

        private static ObjectExplorerExtender NewExtender()
        {
            return new ObjectExplorerExtender(null, new VirtualFolderOptions());
        }

        [Fact]
        public void PatternsAreLikePatternsSeparatedBySemicolons()
        {
            var extender = NewExtender();
            // "_" needs exactly one character, so USR1A matches and USR does not; case is ignored,
            // and a semicolon list matches when any of its patterns does.
            Assert.True(extender.ContainsLike("USR1A", "USR_%"));
            Assert.False(extender.ContainsLike("USR", "USR_%"));
            Assert.True(extender.ContainsLike("dbo.orders", "DBO.O%"));
            Assert.True(extender.ContainsLike("stage.ImportOrders", "hr.%;stage.%"));
            // The dot is literal, and an empty pattern or an empty name never matches.
            Assert.False(extender.ContainsLike("dboXOrders", "dbo.Orders"));
            Assert.False(extender.ContainsLike("dbo.Orders", ""));
            Assert.False(extender.ContainsLike("", "%"));
        }

        [Fact]
        public void FolderListFindsByNameIgnoringCaseAndUniversalFoldersInEveryContext()
        {
            var folders = NewExtender().Folders;
            folders.AddOrUpdate("Staging", Tables, "stage.%", false, false, null, "Green");
            folders.AddOrUpdate("Everywhere", Tables, "%Orders%", true, true, null, "Blue");

            // Names ignore case, but a folder that is not universal is found only in its own
            // context; the universal one is found from Views too.
            Assert.Equal(0, folders.FindIndex("staging", Tables));
            Assert.Equal(-1, folders.FindIndex("Staging", Views));
            Assert.Equal(1, folders.FindIndex("Everywhere", Views));
            // A missing folder gives an entry with an empty name and a non-null tree node, not
            // null.
            Assert.Equal("", folders.getFolder("Missing", Tables).folderName);
            Assert.NotNull(folders.getFolder("Missing", Tables).treeNode);
            Assert.True(folders.IsOrphan("staging", Tables));
            Assert.False(folders.IsOrphan("Everywhere", Views));

            // An update through another context keeps the universal entry's stored context.
            folders.AddOrUpdate("Everywhere", Views, "%Order%", true, true, null, "Red");
            var everywhere = folders.getFolder("Everywhere", Views);
            // There are still two entries, because the update replaced match and colour in place.
            Assert.Equal(2, folders.getFolderList().Count);
            Assert.Equal(Tables, everywhere.navigationContext);
            Assert.Equal(("%Order%", "Red"), (everywhere.match, everywhere.color));

            // Staging belongs to Tables, so removing it through Views leaves it.
            folders.Remove("Staging", Views);
            folders.Remove("Everywhere", Views);
            Assert.Equal(new[] { "Staging" }, folders.getFolderList().Select(f => f.folderName));
        }

        [Fact]
        public void DemoLicenseLastsNinetyDaysAndSurvivesARestart()
        {
            var options = new VirtualFolderOptions();
            Assert.True(options.InitializeDemoLicense());
            Assert.True(Guid.TryParse(options.LicenseKey, out _));
            // The end date is ninety days from when the key was made, allowing one minute.
            Assert.InRange(options.LicenseEndDate, DateTime.Now.AddDays(90).AddMinutes(-1), DateTime.Now.AddDays(90));
            Assert.True(options.IsDemoLicense());
            Assert.True(options.IsLicenseValid());
            Assert.EndsWith(" - Click here to Configure - DEMO LICENSE", options.GetToolStripItemText());

            var restarted = new VirtualFolderOptions();
            restarted.LoadSettingsFromStorage();
            restarted.EndInitialize();
            Assert.Equal(options.LicenseKey, restarted.LicenseKey);
            Assert.True(restarted.IsValidCheckSum());
            Assert.True(restarted.IsLicenseValid());
        }

        [Fact]
        public void ExpiredOrAlteredDemoLicenseIsNotValid()
        {
            var options = new VirtualFolderOptions();
            options.InitializeDemoLicense();
            // Moving the end date after the checksum was made makes the checksum fail, and the
            // validity text then says so instead of giving a date.
            options.LicenseEndDate = DateTime.Now.AddDays(-1);
            Assert.False(options.IsLicenseValid());
            Assert.False(options.IsValidCheckSum());
            Assert.Equal("Checksum failed", options.LicenseValidTillString);
        }

        [Fact]
        public void EnablingIsRefusedWithStatusTwo()
        {
            var options = new VirtualFolderOptions();
            options.EndInitialize();
            // With Status 2 the assignment to Enabled is dropped; with Status 0 it takes effect.
            options.Status = 2;
            options.Enabled = true;
            Assert.False(options.Enabled);
            options.Status = 0;
            options.Enabled = true;
            Assert.True(options.Enabled);
        }
    }
}
