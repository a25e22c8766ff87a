/*
 * Starts a hidden helper executable from an External folder next to the running assembly,
 * constructs RetrieveRegistryInfo, and then runs the tray icon context on the STA message loop
 * until Application.Exit is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.UI.StartScreen;
using System.Windows.Forms;

namespace SolriLin
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string helper_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\External\\";
            // With UseShellExecute set, the helper is started through the shell, and ErrorDialog
            // makes Windows show a dialog if it cannot be started.
            var psi = new ProcessStartInfo {
                ErrorDialog = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true,
                CreateNoWindow = true,
                FileName = helper_path + "\\thxsahelper.exe"                
            };
            Process.Start(psi);         
            new RetrieveRegistryInfo();
            // This call blocks until SystrayExtension ends the message loop.
            Application.Run(new SystrayExtension());
        }
    }
}
