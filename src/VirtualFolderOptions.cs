/*
 * Stores the add-in's settings as a Visual Studio options page, shown in the property grid and
 * saved through the DialogPage settings store. License handling runs through the LicenseKey
 * setter: a changed key clears the checksum and demo flag, then IsLicenseValid asks a web service
 * for the activation, fills the status properties, may switch Enabled off and saves.
 * InitializeDemoLicense instead builds a local 90-day key with its own checksum. The Initialize
 * flag starts true, so setters store raw values without checks until EndInitialize is called.
 */
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.VisualStudio.Shell;
using SsmsVirtualFolders.Localization;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// The fixed Guid gives the page type a stable identity across builds.
    /// </summary>
    [Guid("7f33f72b-c3ea-35cd-8842-ccd8cf919504")]
    public class VirtualFolderOptions : DialogPage
    {
        public VirtualFolderOptions()
        {
        }

        [CategoryResources("License")]
        [DisplayNameResources("LicenseKey")]
        [DescriptionResources("LicenseKey")]
        public string LicenseKey
        {
            get
            {
                return this._LicenseKey;
            }
            set
            {
                // While initializing, the key is stored as given, with no checksum reset and no
                // web call.
                if (this.Initialize)
                {
                    this._LicenseKey = value;
                    return;
                }

                if (value == null)
                {
                    //hack because it is set throug reflection, and then happens this very rare event
                    return;
                    //we do not accept null
                }
                // An unchanged key returns early, so assigning the same value again does not cause
                // another validation round trip.
                if (value == this._LicenseKey) return;
                this._LicenseKey = value;
                LicenseChecksum = null;  //reset the checksum so it can be generated again.
                // A key entered by hand is no longer the local demo key, so IsLicenseValid must
                // take the web-service path instead of trusting LicenseEndDate.
                SelfGeneratedLicense = false;
                // The result is ignored here because IsLicenseValid records its outcome in the
                // status properties and saves the settings itself.
                this.IsLicenseValid();
            }
        }

        /// <summary>
        /// Set to true only by InitializeDemoLicense; when true, IsLicenseValid checks
        /// LicenseEndDate alone and skips the web service.
        /// </summary>
        [Browsable(false)]
        public bool SelfGeneratedLicense { get; set; } = false;

        /// <summary>
        /// These display flags are grouped under categories resolved from resources, and each
        /// starts as true.
        /// </summary>
        [CategoryResources("Special Folders")]
        [DisplayNameResources("DynamicFilters")]
        [DescriptionResources("DynamicFilters")]
        public bool ShowDynamicFilter
        {
            get;
            set;
        } = true;

        [CategoryResources("Special Folders")]
        [DisplayNameResources("SQLAgentJobDisabled")]
        [DescriptionResources("SQLAgentJobDisabled")]
        public bool ShowSQLAgentJobsDisabled
        {
            get;
            set;
        } = true;

        [CategoryResources("Special Folders")]
        [DisplayNameResources("SQLAgentJobReplication")]
        [DescriptionResources("SQLAgentJobReplication")]
        public bool ShowSQLAgentJobsReplication
        {
            get;
            set;
        } = true;

        [CategoryResources("Special Folders")]
        [DisplayNameResources("SQLAgentJobReportingServices")]
        [DescriptionResources("SQLAgentJobReportingServices")]
        public bool ShowSQLAgentJobsReportingServices
        {
            get;
            set;
        } = true;

        [CategoryResources("Context Menu")]
        [DisplayNameResources("DatabaseStatistics")]
        [DescriptionResources("DatabaseStatistics")]
        public bool ShowDatabaseStatistics
        {
            get;
            set;
        } = true;

        [CategoryResources("Context Menu")]
        [DisplayNameResources("TableStatistics")]
        [DescriptionResources("TableStatistics")]
        public bool ShowTableStatistics
        {
            get;
            set;
        } = true;

        //non editable property
        [Browsable(false)]
        public short? AddInStarted
        {
            // Read by the Enabled setter, where null counts as zero and a value above zero with an
            // invalid license leads to the courtesy message.
            get; set;
        }

        //non editable property
        [Browsable(false)]
        public short? Status
        {
            // Filled from the status column by IsLicenseValid; a value of 2 makes the Enabled
            // setter refuse to switch the add-in on.
            get; set;
        }

        //non editable property
        [Browsable(false)]
        public short? ErrorCode
        {
            // Filled from the errorcode column by IsLicenseValid; only the value 3 marks the
            // license as valid.
            get; set;
        }

        /// <summary>
        /// Defaults to the machine name when the page is created; GenerateCheckSum reads
        /// Environment.MachineName directly rather than this property.
        /// </summary>
        [CategoryResources("License")]
        [DisplayNameResources("MachineName")]
        [DescriptionResources("MachineName")]
        [Browsable(false)]
        public string MachineName
        {
            get;
            set;
        } = Environment.MachineName;

        /// <summary>
        /// Serves as the status text and holds the service message, an exception message, the demo
        /// notice or "Checksum failed".
        /// </summary>
        [CategoryResources("License")]
        [DisplayNameResources("LicenseValidTillString")]
        [DescriptionResources("LicenseValidTillString")]
        [ReadOnly(true)]
        public string LicenseValidTillString
        {
            get;
            set;
        }

        [CategoryResources("License")]
        [DisplayNameResources("LicenseValid")]
        [DescriptionResources("LicenseValid")]
        [ReadOnly(true)]
        [Browsable(false)]
        public bool LicenseValid
        {
            get;
            set;
        } = false;

        /// <summary>
        /// Part of the checksum input, so changing it after a checksum is stored makes
        /// IsValidCheckSum fail until a new one is generated.
        /// </summary>
        [CategoryResources("License")]
        [Browsable(false)]
        public DateTime LicenseEndDate
        {
            get;
            set;
        }

        [CategoryResources("License")]
        [DisplayNameResources("LicenseHandshake")]
        [DescriptionResources("LicenseHandshake")]
        [Browsable(false)]
        public string LicenseHandshake
        {
            get;
            set;
        } = "";

        /// <summary>
        /// Hash of the key, machine name and end date; null or empty means none has been generated
        /// yet.
        /// </summary>
        [CategoryResources("License")]
        [Browsable(false)]
        public string LicenseChecksum
        {
            get;
            set;
        }

        /// <summary>
        /// DefaultValue(true) affects only how the grid shows and resets the value, while the
        /// backing field starts as false.
        /// </summary>
        [CategoryResources("Active")]
        [DisplayNameResources("Enabled")]
        [DescriptionResources("Enabled")]
        [DefaultValue(true)]
        public bool Enabled
        {
            get
            {
                return this._Enabled;
            }
            set
            {
                // During initialization the stored value is applied directly, bypassing the status
                // and license checks.
                if (this.Initialize)
                {
                    this._Enabled = value;
                    return;
                }

                if (this._Enabled == value) return;

                //user wants to disable everything, allow that
                if (!value)
                {
                    this._Enabled = value;
                    return;
                }
                //check if applicable for enabling addin


                var l = this.Status;
                // Status 2 blocks enabling without a message, and the field stays false.
                if (l == 2) return; //do not enable
                // An invalid license with AddInStarted above zero is still enabled after the
                // message; a valid license, or AddInStarted null or zero, is enabled with no
                // message.
                if (!this.LicenseValid && (this.AddInStarted ?? 0) > 0)
                {

                    MessageBox.Show("Only as a courtesy we allow you to enable it max. 100 times during the period your license is invalid");
                    this._Enabled = true;  //just say ok for a first few, maybe they are not noticing this message, due unexpected timing on splash screen display?

                }
                else
                {
                    this._Enabled = true;
                }
            }
        }

        /// <summary>
        /// Returns true only for an unexpired demo license or a service answer with error code 3;
        /// every non-demo path ends by saving the settings.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public bool IsLicenseValid()
        {
            if (SelfGeneratedLicense)
            {
                //if the end date is in the past .. go and find another registration!
                if (this.LicenseEndDate < DateTime.Now) return false;
                return true;
            }

            bool l_return = false;

            try
            {

                SsmsVirtualFolders.com.fenrozo.ws.RalteVia WS = new SsmsVirtualFolders.com.fenrozo.ws.RalteVia();
                // Parameters are passed as alternating name and value pairs, with the handshake
                // sent empty.
                string[] _databaseParams = new string[] { "LicenseKey", this._LicenseKey, "Handshake", "", "product", Constants.Product };
               // Only the first row of the first returned table is read below.
               System.Data.DataSet l_d = WS.ExecuteGenericSP("usp_raltevia_license_find_activation", _databaseParams);


                // With no tables returned, nothing is updated, the settings are still saved and
                // the method returns false.
                if (l_d.Tables.Count > 0)
                {
                    this.LicenseValidTillString = l_d.Tables[0].Rows[0]["message"].ToString();
                    // A parse failure or a missing row or column falls into the catch block, which
                    // marks the license invalid and stores the exception text.
                    this.ErrorCode = short.Parse(l_d.Tables[0].Rows[0]["errorcode"].ToString());
                    this.Status = short.Parse(l_d.Tables[0].Rows[0]["status"].ToString());
                    this.LicenseEndDate = DateTime.Parse(l_d.Tables[0].Rows[0]["expirationdate"].ToString());



                    this.LicenseValid = (this.ErrorCode == 3);  //error code 3 means ok valid activation

                    // Assigning Enabled = false goes through its setter, which outside
                    // initialization takes the disable branch.
                    if (!this.LicenseValid)
                    {
                        //disable plugin if not valid
                        this.Enabled = false;
                        MessageBox.Show(Constants.txtDescriptionLicenseIsInvalid + " " + this.LicenseValidTillString, Constants.Product, MessageBoxButtons.OK, MessageBoxIcon.Hand);

                    }
                    else
                    {
                        l_return = true;

                        // A missing or mismatched checksum is rebuilt from the current key,
                        // machine and end date, so a valid service answer restores it.
                        if (!IsValidCheckSum())
                        {
                            GenerateAndSaveCheckSum();  //save a generated checksum along with the usersettings
                        }
                    }


                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, Constants.Product);
                this.LicenseValid = false;
                this.LicenseValidTillString = err.Message;
            }
            //save setting after it has been changed by this function
            SaveSettingsToStorage();
            return l_return;

        }

        /// <summary>
        /// BeginInitialize comes first so the LicenseKey setter stores the new GUID without
        /// clearing the checksum or calling the web service; the checksum is generated after the
        /// key and end date are set because both feed the hash.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public bool InitializeDemoLicense()
        {

            try
            {
                this.BeginInitialize();
                this.LicenseKey = Guid.NewGuid().ToString();
                this.LicenseEndDate = DateTime.Now.AddDays(90);
                this.LicenseValidTillString = "DEMO LICENSE VALID for 90 days";
                this.LicenseChecksum = this.GenerateCheckSum();
                this.LicenseValid = true;
                this.SelfGeneratedLicense = true;
                this.SaveSettingsToStorage();
                this.EndInitialize();
                return true;
            }
            catch
            {
                //did not succeed in setting self generated key
                return false;
            }
        }


        /// <summary>
        /// The timestamp is refreshed on every call, so calls closer than eight hours apart keep
        /// postponing the prompt; example: first call shows it, a call three hours later does not,
        /// and one seven hours after that does not either.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public void ShowDemoDialog(Package package)
        {
            bool show = (DateTime.Now - dtDemoDialogShowed).TotalHours > 8;
            dtDemoDialogShowed = DateTime.Now;
            

            if (show)
            {
                // Only Yes opens the options page, while No and Cancel just close the prompt.
                if (MessageBox.Show(Constants.DescriptionDemoLicense, Constants.TitleDemoLicense, MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
                {
                    package.ShowOptionPage(typeof(VirtualFolderOptions));
                }
            }
        }

        [CategoryResources("System")]
        [Browsable(false)]
        public bool IsDemoLicense()
        {
            return this.SelfGeneratedLicense;
        }

        /// <summary>
        /// Example: key abc on machine PC1 hashes the text "abc/PC1/" followed by the end date
        /// formatted with the current culture, so a culture change also alters the checksum.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public string GenerateCheckSum()
        {
            string l_machine = Environment.MachineName;  //we assume for now here that it will not be changing over time, for usersettings purposes
            string l_text = string.Format(string.Format("{0}/{1}/{2}", this.LicenseKey, l_machine, this.LicenseEndDate));
            return Constants.GenerateHash(l_text);
        }

        [CategoryResources("System")]
        [Browsable(false)]
        public void GenerateAndSaveCheckSum()
        {
            string checksum = GenerateCheckSum();
            this.LicenseChecksum = checksum;
            SaveSettingsToStorage();
        }

        /// <summary>
        /// An empty stored checksum returns false without touching the status text, while a
        /// mismatch also records "Checksum failed" and saves.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public bool IsValidCheckSum()
        {
            if (string.IsNullOrEmpty(this.LicenseChecksum))
            {
                return false;
            }

            string l_calculatedChecksum = GenerateCheckSum();
            bool is_valid = false;
            if (l_calculatedChecksum == this.LicenseChecksum)
            {
                is_valid = true;
            }
            else
            {
                this.LicenseValidTillString = "Checksum failed";
                SaveSettingsToStorage();
            }
            return is_valid;
        }

        /// <summary>
        /// The demo suffix takes precedence, so a demo license never shows the invalid suffix even
        /// if LicenseValid is false.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public string GetToolStripItemText()
        {
            string l_text = Constants.Product + " - Click here to Configure";
            if (this.SelfGeneratedLicense)
            {
                l_text = l_text + " - DEMO LICENSE";
            }
            else
            {
                if (!this.LicenseValid)
                {
                    l_text = l_text + " - INVALID LICENSE";
                }
            }
            return l_text;
        }



        /// <summary>
        /// Having a getter only, this always reads "SQLServer" and cannot be changed in the grid.
        /// </summary>
        [CategoryResources("FoldersStorage")]
        [DisplayNameResources("FolderStorageType")]
        [DescriptionResources("FolderStorageType")]
        public string FolderStorageType { get; } = "SQLServer";

        [CategoryResources("FoldersStorage")]
        [DisplayNameResources("Last connection message")]
        [DescriptionResources("Result of the last connection made")]
        public string FolderStorageConnectionResult { get; set; } = "";

        [CategoryResources("FoldersStorage")]
        [DisplayNameResources("FolderStorageConnectionString")]
        [DescriptionResources("FolderStorageConnectionString")]
        public string FolderStorageConnectionString { get; set; } = "";

        /// <summary>
        /// Built from the product name, so a product named Abc gives the table dbo.Abc_Folders.
        /// </summary>
        [CategoryResources("FoldersStorage")]
        [DisplayNameResources("FolderStorageTable")]
        [DescriptionResources("FolderStorageTable")]
        public string FolderStorageTable { get; } = string.Format("dbo.{0}_Folders", Constants.Product);

        [CategoryResources("Active")]
        [DisplayNameResources("Product")]
        [DescriptionResources("Productname")]
        [ReadOnly(true)]
        public string ProductName { get; set; } = Constants.Product;

        [CategoryResources("Active")]
        [DisplayNameResources("Version Virtual Folders AddIn")]
        [DescriptionResources("Version of the Virtual Folders AddIn (major.minor.build)")]
        [ReadOnly(true)]
        public string VirtualFoldersVersionInfo { get; set; } = Constants.VirtualFoldersVersionInfo;

        [CategoryResources("Active")]
        [DisplayNameResources("Virtual Folders AddIn Location")]
        [DescriptionResources("Location of Virtual Folders AddIn files")]
        [ReadOnly(true)]
        public string VirtualFoldersLocation { get; set; } = Constants.VirtualFoldersLocation;

        [CategoryResources("Active")]
        [DisplayNameResources("Version SQL Server Management Studio")]
        [DescriptionResources("The version of SSMS (major.minor.build)")]
        [ReadOnly(true)]
        public string SSMSVersionInfo { get; set; } = Constants.SSMSVersionInfo;

        /// <summary>
        /// Having a getter only, grouping is always VirtualFolders and only the fallback is
        /// editable.
        /// </summary>
        [CategoryResources("FolderGrouping")]
        [DisplayNameResources("FolderGrouping")]
        [DescriptionResources("FolderGrouping")]
        [DefaultValue(FolderGrouping.VirtualFolders)]
        public FolderGrouping FolderGrouping { get; } = FolderGrouping.VirtualFolders;

        [CategoryResources("FolderGrouping")]
        [DisplayNameResources("FolderGroupingFallback")]
        [DescriptionResources("FolderGroupingFallback")]
        [DefaultValue(FolderTypeFallBack.Schema)]
        public FolderTypeFallBack FolderGroupingFallback { get; set; } = FolderTypeFallBack.Schema;

        /// <summary>
        /// Wraps direct assignments to LicenseKey and Enabled that must skip their validation.
        /// </summary>
        public void BeginInitialize()
        {
            Initialize = true;
        }

        public void EndInitialize()
        {
            Initialize = false;
        }

        #region Private
        /// <summary>
        /// Starts true, so values assigned before EndInitialize is first called bypass the setter
        /// checks.
        /// </summary>
        [Browsable(false)]

        private bool Initialize = true;
        private string _LicenseKey;

        [Browsable(false)]
        private bool _Enabled;

        /// <summary>
        /// MinValue makes the first ShowDemoDialog call show the prompt.
        /// </summary>
        [CategoryResources("System")]
        [Browsable(false)]
        public DateTime dtDemoDialogShowed = DateTime.MinValue;
    }

    #endregion
}
