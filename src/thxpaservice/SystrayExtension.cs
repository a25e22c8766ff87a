/*
 * Puts an icon in the notification area whose menu either launches the packaged app or sends
 * commands to an app service in the same package. Every command goes through SendMessageAsync,
 * which first calls ConnectAppService to open the connection on demand. The connection field is
 * set back to null when opening fails or the service closes, so the next send tries to reconnect.
 * The five preset items act as a radio group, with the checked item tracked in
 * currentSelectedContentPresetItem.
 */
using System;
using System.Linq;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.UI.StartScreen;
using System.Windows.Forms;

namespace SolriLin
{
    partial class SystrayExtension : ApplicationContext
    {
        public SystrayExtension()
        {
            // The default item is shown in bold, but it is only a menu entry, so double-clicking
            // the icon is wired to OpenApp separately below.
            MenuItem ConfigApp = new MenuItem("DORVETRO Spatial Audio for PCs", new EventHandler(OpenApp));
            ConfigApp.DefaultItem = true;
            MenuItem ToggleSpatial = new MenuItem("Toggle Spatial", new EventHandler(ToggleSpatialAudio));
            MenuItem Preset1 = new MenuItem("Music", new EventHandler(SelectContentPreset));
            MenuItem Preset2 = new MenuItem("Game", new EventHandler(SelectContentPreset));
            MenuItem Preset3 = new MenuItem("Cinema", new EventHandler(SelectContentPreset));
            MenuItem Preset4 = new MenuItem("Voice", new EventHandler(SelectContentPreset));
            MenuItem Preset5 = new MenuItem("Custom", new EventHandler(SelectContentPreset));
            MenuItem Exit = new MenuItem("Quit", new EventHandler(ExitAppAsync));

            notifyIcon = new NotifyIcon();
            
            notifyIcon.DoubleClick += new EventHandler(OpenApp);
            notifyIcon.Icon = torratra.Properties.Resources.dorvetro_logo;

            // Each "-" entry is drawn as a separator line.
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] {
                ConfigApp,
                new MenuItem("-"),
                ToggleSpatial,
                new MenuItem("-"),
                Preset1,
                Preset2,
                Preset3,
                Preset4,
                Preset5,
                new MenuItem("-"),
                Exit });

            notifyIcon.Visible = true;
        }

        private AppServiceConnection connection;
        private NotifyIcon notifyIcon;
        private MenuItem currentSelectedContentPresetItem;

        private async Task ConnectAppService()
        {
            // An existing connection is reused, so only the first send, or the first send after a
            // drop, opens a new one.
            if (connection == null)
            {
                connection = new AppServiceConnection();
                connection.PackageFamilyName = Package.Current.Id.FamilyName;
                connection.AppServiceName = "THXSASystemTrayService";
                connection.ServiceClosed += Connection_ServiceClosed;

                if (await connection.OpenAsync() != AppServiceConnectionStatus.Success)
                {
                    // Setting this back to null makes the next SendMessageAsync call try to open
                    // the connection again.
                    connection = null;
                }
            }
        }

        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            // Clearing the field here makes the next command reopen the service instead of using a
            // closed connection.
            connection = null;
        }

        private async void OpenApp(object sender, EventArgs e)
        {         
            var appEntries = await Package.Current.GetAppListEntriesAsync();
            // Launches the first app list entry declared by the current package.
            await appEntries.First().LaunchAsync();
        }

        private async void ToggleSpatialAudio(object sender, EventArgs e)
        {
            var message = new ValueSet();
            message.Add("toggle_spatial", "");
            await SendMessageAsync(message);
        }

        private async void SelectContentPreset(object sender, EventArgs e)
        {
            // The handler does nothing unless it was raised by a MenuItem.
            var item = sender as MenuItem;
            if (item != null)
            {
                if (currentSelectedContentPresetItem != null)
                {
                    currentSelectedContentPresetItem.Checked = false;
                }

                var message = new ValueSet();
                // The value is the lowercased menu text, so clicking "Cinema" sends select_preset
                // = "cinema".
                message.Add("select_preset", item.Text.ToLower());
                await SendMessageAsync(message);

                // The checkmark moves even when no connection could be opened, because
                // SendMessageAsync does not report whether the message was delivered.
                item.Checked = true;
                currentSelectedContentPresetItem = item;
            }
        }

        private async void ExitAppAsync(object sender, EventArgs e)
        {
            var message = new ValueSet();
            message.Add("exit", "");
            // The exit message is awaited before the icon is hidden and the loop ends, so the
            // service hears it first.
            await SendMessageAsync(message);

            notifyIcon.Visible = false;
            Application.Exit();
        }
        
        /// <summary>
        /// If no connection can be opened, the message is dropped without any error.
        /// </summary>
        private async Task SendMessageAsync(ValueSet message)
        {
            await ConnectAppService();
            if (connection != null)
            {
                await connection.SendMessageAsync(message);
            }
        }
    }
}
