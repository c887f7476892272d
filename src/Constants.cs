/*
 * Holds the add-in's shared product texts and works out facts at run time: its own assembly
 * version and folder, the version of the host's SqlWorkbench.Interfaces.dll, embedded images, and
 * SHA-256 hex digests. The two tool-strip colour methods read the options that SetOptions keeps in
 * a static field. Until SetOptions has been given options whose SelfGeneratedLicense is true, they
 * return the invalid-licence colours.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// Names, texts, images and colours shared by the package and its options page.
    /// </summary>
    public static class Constants
    {
        private static VirtualFolderOptions _options;

        // Also names the storage table dbo.{Product}_Folders, so it must stay an identifier.
        public const string Product = "SsmsVirtualFolders";
        public const string ActiveProduct = Product + " for SSMS 21";

        public const string txtDescriptionLicenseIsInvalid = "The license key is not valid, so " + Product + " has been disabled.";
        public const string TitleDemoLicense = Product + " - Demo License";
        public const string DescriptionDemoLicense = "You are using a demo license of " + Product + ". Do you want to open the options to enter a license key?";
        public const string DescriptionInitializeDemoLicense = "A demo license of " + Product + " has been started. It is valid for 90 days. Do you want to open the options now?";

        public static string VirtualFoldersVersionInfo
        {
            get { return typeof(Constants).Assembly.GetName().Version.ToString(3); }
        }

        public static string VirtualFoldersLocation
        {
            // The directory of the loaded add-in DLL, not that of the host process.
            get { return Path.GetDirectoryName(typeof(Constants).Assembly.Location); }
        }

        /// <summary>The version of the host's SqlWorkbench.Interfaces.dll, or empty outside SSMS.</summary>
        public static string SSMSVersionInfo
        {
            get
            {
                // Looked up only in the host application's base folder; a copy anywhere else
                // counts as absent.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlWorkbench.Interfaces.dll");
                if (!File.Exists(path)) return "";
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                return string.Format("{0}.{1}.{2}", version.FileMajorPart, version.FileMinorPart, version.FileBuildPart);
            }
        }

        /// <summary>
        /// Each read decodes a new bitmap from the embedded resources, so each caller gets its own
        /// copy.
        /// </summary>
        public static Image DynamicVirtualFolder => Resources.Resources.GetBitmap("DynamicVirtualFolder");
        public static Image VirtualFolder => Resources.Resources.GetBitmap("VirtualFolder");
        public static Image Logo => Resources.Resources.GetBitmap("Logo");

        public static void SetOptions(VirtualFolderOptions options)
        {
            _options = options;
        }

        /// <summary>SHA-256 of the text as lower-case hex.</summary>
        public static string GenerateHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // BitConverter writes "AB-01-..."; dropping the dashes and lowering the case gives
                // 64 hex digits, so bytes AB 01 become "ab01".
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // The configuration item is amber for a demo licence and red for an invalid one.
        public static Color GetToolStripBackColor()
        {
            return _options != null && _options.SelfGeneratedLicense ? Color.Orange : Color.Firebrick;
        }

        public static Color GetToolStripForeColor()
        {
            // Paired with the back colour for contrast: black text on orange, white on firebrick.
            return _options != null && _options.SelfGeneratedLicense ? Color.Black : Color.White;
        }
    }
}
