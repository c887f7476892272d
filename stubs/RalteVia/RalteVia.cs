// Stand-in for the maker's web service client (licence activation and usage log). The service
// can't be reached from here: the licence call always refuses, and the usage log is written to
// standard error.
using System;
using System.Data;

namespace SsmsVirtualFolders.com.fenrozo.ws
{
    public class RalteVia : IDisposable
    {
        /// <summary>Runs the named procedure with name/value pairs as its parameters.</summary>
        public DataSet ExecuteGenericSP(string procedureName, string[] nameValuePairs)
        {
            var result = new DataSet();
            switch (procedureName)
            {
                case "usp_raltevia_license_find_activation":
                    // Error code 3 would mean a valid activation; this stand-in never gives it.
                    DataTable activation = result.Tables.Add("activation");
                    activation.Columns.Add("message");
                    activation.Columns.Add("errorcode");
                    activation.Columns.Add("status");
                    activation.Columns.Add("expirationdate");
                    activation.Rows.Add("License key not found", "1", "0", DateTime.Today.ToString());
                    break;
                case "usp_ssmsaddin_update_addlog":
                    Console.Error.WriteLine("usage log: " + string.Join(" ", nameValuePairs));
                    break;
                default:
                    throw new ArgumentException("Unknown procedure " + procedureName, nameof(procedureName));
            }
            return result;
        }

        public void Dispose()
        {
        }
    }
}
