// Stand-in for the Visual Studio shell (Microsoft.VisualStudio.Shell.15.0 and its interop types),
// which cannot run under Mono. It holds only what the add-in and the SSMS stand-in use: packages
// that a host sites and initializes, option pages kept in a settings file, and the registration
// attributes, which nothing reads here except ProvideOptionPage.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface IVsPackage
    {
        int GetAutomationObject(string pszPropName, out object ppDisp);
    }

    public interface SVsActivityLog
    {
    }

    public interface IVsActivityLog
    {
        int LogEntryGuid(uint actType, string pszSource, string pszDescription, Guid guid);
    }

    public enum __ACTIVITYLOG_ENTRYTYPE
    {
        ALE_ERROR = 1,
        ALE_WARNING = 2,
        ALE_INFORMATION = 3
    }
}

namespace Microsoft.VisualStudio.Shell
{
    public struct ServiceProgressData
    {
    }

    [Flags]
    public enum PackageAutoLoadFlags
    {
        None = 0,
        BackgroundLoad = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        /// <summary>
        /// Ignores its arguments, while the Visual Studio attribute keeps them for the
        /// installed-products registration.
        /// </summary>
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }

        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideOptionPageAttribute : Attribute
    {
        /// <summary>
        /// The resource IDs and the supportsAutomation flag are dropped here; only the page type
        /// and names are kept, for GetAutomationObject to match.
        /// </summary>
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
            CategoryName = categoryName;
            PageName = pageName;
        }

        public Type PageType { get; }
        public string CategoryName { get; }
        public string PageName { get; }
    }

    /// <summary>
    /// An options page. Its public read/write properties are kept in a JSON file per page type,
    /// in the folder that VS_SETTINGS_DIR names (default: the user's application data folder).
    /// </summary>
    public class DialogPage
    {
        private static string SettingsFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("VS_SETTINGS_DIR") ??
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SsmsStandIn");
            }
        }

        private string SettingsFile
        {
            get { return Path.Combine(SettingsFolder, GetType().FullName + ".json"); }
        }

        private System.Reflection.PropertyInfo[] StoredProperties
        {
            get { return GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0).ToArray(); }
        }

        /// <summary>
        /// Loads from a JSON file keyed by property name, where Visual Studio's DialogPage reads
        /// its settings store; a missing file leaves every property unchanged.
        /// </summary>
        public virtual void LoadSettingsFromStorage()
        {
            if (!File.Exists(SettingsFile)) return;
            var settings = JObject.Parse(File.ReadAllText(SettingsFile));
            foreach (var property in StoredProperties)
            {
                if (settings.TryGetValue(property.Name, out JToken value))
                {
                    property.SetValue(this, value.ToObject(property.PropertyType));
                }
            }
        }

        public virtual void SaveSettingsToStorage()
        {
            var settings = new JObject();
            foreach (var property in StoredProperties)
            {
                object value = property.GetValue(this);
                settings[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(SettingsFile, settings.ToString(Formatting.Indented));
        }
    }

    /// <summary>
    /// A package as the shell sees it: the host sites it (SetSite), asks it for services through
    /// IServiceProvider, and opens its option pages.
    /// </summary>
    public abstract class Package : IVsPackage, IServiceProvider
    {
        private IServiceProvider _site;
        private readonly System.Collections.Generic.Dictionary<Type, DialogPage> _pages = new System.Collections.Generic.Dictionary<Type, DialogPage>();

        public void SetSite(IServiceProvider site)
        {
            _site = site;
        }

        protected virtual void Initialize()
        {
        }

        protected object GetService(Type serviceType)
        {
            return _site?.GetService(serviceType);
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            return GetService(serviceType);
        }

        protected DialogPage GetDialogPage(Type dialogPageType)
        {
            if (!_pages.TryGetValue(dialogPageType, out DialogPage page))
            {
                page = (DialogPage)Activator.CreateInstance(dialogPageType);
                page.LoadSettingsFromStorage();
                _pages[dialogPageType] = page;
            }
            return page;
        }

        int IVsPackage.GetAutomationObject(string pszPropName, out object ppDisp)
        {
            // The name is "Category.Page" as given in ProvideOptionPage.
            var registration = GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true).Cast<ProvideOptionPageAttribute>()
                .FirstOrDefault(a => a.CategoryName + "." + a.PageName == pszPropName);
            ppDisp = registration == null ? null : GetDialogPage(registration.PageType);
            return ppDisp == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        /// <summary>Opens the page in the Options dialog; OK saves it.</summary>
        public void ShowOptionPage(Type optionsPageType)
        {
            DialogPage page = GetDialogPage(optionsPageType);
            // A plain form with a property grid stands in for Visual Studio's Tools > Options
            // dialog, and only OK saves the page.
            using (var dialog = new Form { Text = "Options", Width = 520, Height = 560, StartPosition = FormStartPosition.CenterParent })
            {
                var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = page };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                dialog.Controls.Add(grid);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    page.SaveSettingsToStorage();
                }
            }
        }
    }

    public abstract class AsyncPackage : Package
    {
        public JoinableTaskFactory JoinableTaskFactory { get; private set; }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// What the shell does when it loads the package: site it and run its initialization. Call
        /// it on the UI thread, which becomes the package's main thread.
        /// </summary>
        public Task LoadAsync(IServiceProvider site)
        {
            SetSite(site);
            // A new JoinableTaskContext takes the calling thread as its main thread, instead of
            // the shell's shared context.
            JoinableTaskFactory = new JoinableTaskContext().Factory;
            return InitializeAsync(CancellationToken.None, new Progress<ServiceProgressData>());
        }
    }
}
