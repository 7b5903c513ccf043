/*
 * Sets up the tray icon and the listener inside the test process, then checks the menu's three
 * items and that Exit closes port 65500.
 */
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace EvvaNo.Tests
{
    [Collection("port 65500")]
    public class TrayTests
    {
        [Fact]
        public void TrayMenuHoldsItsItemsAndExitStopsTheService()
        {
            Client.Call("InitTray");
            Client.Call("InitWebSocketServer");
            // A connection that opens proves the port is listening before Exit.
            using (new TcpClient("localhost", 65500)) { }

            var menu = ((NotifyIcon)Client.Field("trayIcon")!).ContextMenuStrip;
            var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
            Assert.Equal(new[] { "Copy MAC Address", "Show MAC Address", "Exit" }, items.Select(i => i.Text));

            items[2].PerformClick();
            Assert.Throws<SocketException>(() => new TcpClient("localhost", 65500));
        }
    }
}
