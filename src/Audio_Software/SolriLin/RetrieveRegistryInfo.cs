/*
 * Opens an app service connection to its own package and answers each incoming request by reading
 * one registry value, chosen by the request's "intention" entry. The constructor starts the
 * connection, and Connection_RequestReceived passes the reply ValueSet to a Read helper that fills
 * it. The reply is sent after the try/catch in every case. When the service closes, the connection
 * field is cleared, so a request handled after that gets an empty reply.
 */
using System;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using Microsoft.Win32;
using Windows.Foundation.Collections;
using Windows.ApplicationModel.Core;
using System.Reflection;
using System.IO;

namespace SolriLin
{
    partial class RetrieveRegistryInfo : ApplicationContext
    {
        /// <summary>
        /// Null until ConnectAppService runs and again after the service closes; the request
        /// handler reads the registry only while it is set.
        /// </summary>
        private AppServiceConnection connection = null;
        public RetrieveRegistryInfo()
        {
            ConnectAppService();
        }

        /// <summary>
        /// Because this is async void, the constructor does not wait for OpenAsync, and the status
        /// OpenAsync returns is never checked; the null check makes a call while already connected
        /// do nothing.
        /// </summary>
        async void ConnectAppService()
        {
            if (connection == null)
            {
                connection = new AppServiceConnection();
                // Targets the package this process belongs to, so the named service has to be
                // provided by that same package.
                connection.PackageFamilyName = Windows.ApplicationModel.Package.Current.Id.FamilyName;
                connection.AppServiceName = "THXSARegistryService";
                connection.RequestReceived += Connection_RequestReceived;
                connection.ServiceClosed += Connection_ServiceClosed;
                await connection.OpenAsync();
            }
        }
        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            connection = null;
        }
        private void CreateProfileIDRegistry()
        {
            // The script path is the folder of the executing assembly's first module plus
            // External; PowerShell runs it hidden, and WaitForExit blocks the caller until the
            // script ends.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\External\\";
            var fileName = path + "\\CreateProfileID.ps1";

            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                UseShellExecute = true,
                CreateNoWindow = true,

                FileName = "powershell.exe",
                Arguments = "-ExecutionPolicy Bypass -File \"" + fileName + "\"",
            });

            process.WaitForExit();
        }
        private string ReadProfileIDRegistry()
        {
            // Registry.GetValue returns the given default when the key exists but ProfileID is
            // absent, and null when the key itself is missing.
            var retval = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\DORVETRO\\DORVETROSpatialAudio", "ProfileID", "");
            return retval;
        }

        private void ReadVersionRegistry(ValueSet inputs)
        {
            var value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\DORVETRO\\DORVETROSpatialAudio", "Version", "");
            // String replies use a single str_val entry, the same key the DRC feature read uses,
            // so the caller tells them apart only by the intention it sent.
            inputs.Add("str_val", value);
        }
        private void ReadDRCFeatureRegistry(ValueSet inputs)
        {
            // MaxAudio comes back when the key exists but has no DRCFeature value.
            var value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\DORVETRO\\DORVETROSpatialAudio", "DRCFeature", "MaxAudio");
            inputs.Add("str_val", value);
        }

        private void ReadHOBRegistry(ValueSet inputs)
        {
            // -1 marks an absent value: HO_B = 1 gives dword_val 1 and isDWORDValid true, while an
            // absent HO_B gives -1 and false. A missing key makes GetValue return null, the int
            // cast throws, and the handler turns that into an error reply.
            var value = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\DORVETRO\\DORVETROSpatialAudio", "HO_B", -1);
            var isValid = value != -1 ? true : false;

            inputs.Add("dword_val", value);
            inputs.Add("isDWORDValid", isValid);
        }

        private void ReadDRAPORegistry(ValueSet inputs)
        {
            // Same reply layout and -1 marker as ReadHOBRegistry, for DRAPO_B.
            var value = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\DORVETRO\\DORVETROSpatialAudio", "DRAPO_B", -1);
            var isValid = value != -1 ? true : false;

            inputs.Add("dword_val", value);
            inputs.Add("isDWORDValid", isValid);
        }
        private void ReadPHRegistry(ValueSet inputs)
        {
            // Same reply layout and -1 marker as ReadHOBRegistry, for PH_B.
            var value = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\DORVETRO\\DORVETROSpatialAudio", "PH_B", -1);
            var isValid = value != -1 ? true : false;

            inputs.Add("dword_val", value);
            inputs.Add("isDWORDValid", isValid);
        }

        private async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        { 
            // One reply set per request; an intention that matches no case leaves it empty, and it
            // is still sent.
            var valueSet = new ValueSet();
            try
            {
                if (connection != null)
                {
                    // A non-string intention becomes null through the as cast and matches no case.
                    switch (args.Request.Message["intention"] as string)
                    {
                        case ("read_profile_id"):
                            valueSet.Add("profile_id", ReadProfileIDRegistry());
                            break;
                        case ("read_hob"):
                            ReadHOBRegistry(valueSet);
                            break;
                        case ("read_drapo"):
                            ReadDRAPORegistry(valueSet);
                            break;
                        case ("read_ph"):
                            ReadPHRegistry(valueSet);
                            break;
                        case ("read_drc_feature"):
                            ReadDRCFeatureRegistry(valueSet);
                            break;
                        case ("read_apo_version"):
                            ReadVersionRegistry(valueSet);
                            break;
                    }
                }
            }
            catch
            {
                // Any exception thrown by a read ends up here, so the reply carries only this
                // error entry.
                valueSet.Add("error", "was unable to reach service");
            }
            // Sent outside the try, so the caller always gets a reply; the returned status is not
            // examined.
            var response = await args.Request.SendResponseAsync(valueSet);
        }
    }
}
