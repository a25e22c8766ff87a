using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using Xunit;

namespace SolriLin.Tests
{
    public class SystrayExtensionTests
    {
        [Fact]
        public void MenuItemsSendTheirMessages()
        {
            // The packaged app's side stays open, with nothing to say.
            Console.SetIn(new StreamReader(new AnonymousPipeServerStream(PipeDirection.In)));
            var output = new StringWriter();
            Console.SetOut(output);

            var tray = new SystrayExtension();
            var notifyIcon = (NotifyIcon)typeof(SystrayExtension).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            var items = notifyIcon.ContextMenu.MenuItems;
            // OnDoubleClick isn't public, so it is invoked by reflection. Together with items[0],
            // it should produce the two expected launch lines.
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(notifyIcon, new object[] { EventArgs.Empty });
            items[0].PerformClick();
            // The first toggle finds the app unavailable and sends nothing; the second opens the connection again.
            AppServiceConnection.AppAvailable = false;
            items[2].PerformClick();
            AppServiceConnection.AppAvailable = true;
            items[2].PerformClick();
            items[4].PerformClick();
            items[5].PerformClick();
            // The checked items are read before items[10] sends exit, which is the last expected
            // line.
            var checkedPresets = items.Cast<MenuItem>().Where(item => item.Checked).Select(item => item.Text).ToArray();
            items[10].PerformClick();

            Assert.Equal(new[] { "Game" }, checkedPresets);
            Assert.Equal(new[] {
                "launch DORVETROSpatialAudio_standin",
                "launch DORVETROSpatialAudio_standin",
                "THXSASystemTrayService: toggle_spatial=",
                "THXSASystemTrayService: select_preset=music",
                "THXSASystemTrayService: select_preset=game",
                "THXSASystemTrayService: exit=" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
