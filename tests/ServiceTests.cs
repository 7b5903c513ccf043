/*
 * Runs against the one EvvaNo process that the StartedProgram fixture starts for this class. It
 * checks the HTTP and WebSocket answers, CORS headers and rejection of other origins, and the
 * print and drawer jobs. With EVVANO_SPOOL set, those jobs land as .prn files in the fixture's
 * spool folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvvaNo.Tests
{
    // Every test that listens on port 65500 is in this one collection, so they run one at a time.
    [Collection("port 65500")]
    public class ServiceTests : IClassFixture<StartedProgram>
    {
        private readonly StartedProgram program;

        public ServiceTests(StartedProgram program)
        {
            this.program = program;
        }

        [Fact]
        public async Task HttpGetsAnswerStatusInfoMacPrintersAndNotFound()
        {
            // a page that keeps its WebSocket open must not hold up other clients
            using var open = Client.Connect();
            var status = Client.Get("/");
            Assert.StartsWith("HTTP/1.1 200", status);
            Assert.Contains("Access-Control-Allow-Origin: https://pos.example", status);
            Assert.EndsWith("\r\n\r\n{\"status\":\"EvvaNo is running\",\"version\":\"2.0\"}", status);
            Assert.Contains("{\"app\":\"EvvaNo\",\"version\":\"2.0\",\"mac\":\"", Client.Get("/info"));
            // The address is either empty or hex pairs joined by colons.
            Assert.Matches("\\{\"mac\":\"([0-9A-F]{2}(:[0-9A-F]{2})*)?\"\\}$", Client.Get("/getmac/"));
            Assert.EndsWith("{\"printers\":[\"PDF\"]}", Client.Get("/printers"));

            var other = Client.Get("/print");
            Assert.StartsWith("HTTP/1.1 404", other);
            Assert.EndsWith("{\"error\":\"Invalid command\"}", other);
            // another site's page may neither read the answers nor open a socket
            Assert.DoesNotContain("Access-Control-Allow-Origin", Client.Get("/info", "https://other.example"));
            // Connect throws with the response head as its message when the upgrade is not
            // accepted, so the message starts with the status line.
            Assert.StartsWith("HTTP/1.1 403", Assert.Throws<InvalidOperationException>(() => Client.Connect("https://other.example")).Message);
            await open.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        [Fact]
        public async Task WebSocketCommandsAnswerOnOneConnection()
        {
            // The action is matched after trimming and ignoring case. Neither an unknown action
            // nor text that is not JSON ends the connection, as the last getprinters reply shows.
            var replies = await Client.AskAsync("{\"action\":\"getmac\"}", "{\"action\":\" INFO \"}", "{\"action\":\"getprinters\"}",
                "{\"action\":\"reboot\"}", "not json", "{\"action\":\"getprinters\"}");
            Assert.Matches("^\\{\"mac\":\"[0-9A-F:]*\"\\}$", replies[0]);
            Assert.StartsWith("{\"app\":\"EvvaNo\",\"version\":\"2.0\",\"mac\":", replies[1]);
            Assert.EndsWith("\"port\":65500}", replies[1]);
            Assert.Equal("{\"printers\":[\"PDF\"]}", replies[2]);
            Assert.Equal("{\"error\":\"Invalid command\"}", replies[3]);
            Assert.Equal("{\"error\":\"Invalid command\"}", replies[4]);
            Assert.Equal("{\"printers\":[\"PDF\"]}", replies[5]);
        }

        [Fact]
        public async Task PrintReceiptSpoolsEscPosText()
        {
            var html = "<center><b>Corner Shop</b></center><table>" +
                "<tr><td>Coffee</td><td style=\"text-align:right\">3.50</td></tr>" +
                "<tr><td>Bagel &amp; cream</td><td align=\"right\">12.25</td></tr>" +
                "</table><center><img src=\"logo.png\" alt=\"INV0042INV\"></center>";
            var command = "{\"action\":\"print\",\"printer\":\"Receipt\",\"html\":\"" + html.Replace("\"", "\\\"") + "\"}";
            Assert.Equal(new[] { "{\"status\":\"Printed\"}" }, await Client.AskAsync(command));

            // Each spooled job lands in a file named after the printer plus .prn.
            var bytes = File.ReadAllBytes(Path.Combine(program.Spool, "Receipt.prn"));
            // Code page 28591 maps each byte to one character, so control bytes compare as
            // written.
            var text = Encoding.GetEncoding(28591).GetString(bytes);
            Assert.StartsWith("\u001b@", text);
            // Corner Shop is 11 characters, and (48 − 11) / 2 rounded down gives 18 spaces.
            Assert.Contains("\u001b3*" + new string(' ', 18) + "Corner Shop\n", text);
            Assert.Contains("\nCoffee" + new string(' ', 38) + "3.50\n", text);
            Assert.Contains("\nBagel & cream" + new string(' ', 30) + "12.25\n", text);
            // The image's alt text becomes a barcode command whose length byte, 12, counts the two
            // characters {B before the ten of INV0042INV.
            Assert.Contains("\u001dk\u0049\u000c{BINV0042INV\n", text);
            Assert.EndsWith("\u001dV\0", text);
        }

        [Fact]
        public async Task PrintDocumentMakesAPdf()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf").Length : 0;
            var replies = await Client.AskAsync("{\"action\":\"print\",\"mode\":\"Document\",\"html\":\"<p>Quote&nbsp;17</p>\"}");
            Assert.Equal("{\"status\":\"Printed\"}", replies[0]);
            // Polls up to 100 times at 300 ms, about 30 seconds, for the new PDF to appear.
            for (var i = 0; i < 100 && (!Directory.Exists(folder) || Directory.GetFiles(folder, "*.pdf").Length == before); i++)
            {
                Thread.Sleep(300);
            }
            Assert.Equal(before + 1, Directory.GetFiles(folder, "*.pdf").Length);
        }

        [Fact]
        public async Task OpenDrawerSpoolsTheCodeBytes()
        {
            var replies = await Client.AskAsync("{\"action\":\"opendrawer\",\"printer\":\"Drawer\",\"drawerCode\":\"\\u001bp\\u0000\\u0019\\u00fa\"}");
            Assert.Equal("{\"status\":\"DrawerOpened\"}", replies[0]);
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, File.ReadAllBytes(Path.Combine(program.Spool, "Drawer.prn")));
        }

        [Fact]
        public async Task PrintWithoutHtmlAndDrawerWithoutCodeAreInvalid()
        {
            var replies = await Client.AskAsync("{\"action\":\"print\",\"printer\":\"Receipt2\",\"html\":\"\"}", "{\"action\":\"opendrawer\",\"printer\":\"Drawer2\"}");
            Assert.All(replies, r => Assert.Equal("{\"error\":\"Invalid command\"}", r));
            // No file ending in 2.prn shows that neither invalid command reached the spool.
            Assert.Empty(Directory.GetFiles(program.Spool, "*2.prn"));
        }
    }
}
