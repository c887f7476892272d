// Stand-in for SSMS 21: the start. It opens Object Explorer for the catalogue and SQL Server
// that App.config names and loads the add-in once the window shows.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace SsmsStandIn
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            Application.EnableVisualStyles();
            var form = new ObjectExplorerForm(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["Catalogue"]),
                settings["SqlServer"], settings["SqlUser"], settings["SqlPassword"]);
            form.Shown += async (sender, e) => await form.LoadPackageAsync();
            Application.Run(form);
        }
    }
}
