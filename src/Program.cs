/*
 * Runs a single-instance tray process that serves a local HTTPS endpoint on one fixed port. Pages
 * can query host details with plain requests, or open a WebSocket and send JSON commands. Each
 * WebSocket message is reassembled, deserialized and dispatched to a MAC lookup, a printer
 * listing, printing or cash-drawer handling, and each handled command gets a JSON reply on the
 * same socket. Receipt printing first rasterizes the HTML in an off-screen WebView2 on the UI
 * thread, one render at a time, into ESC/POS raster blocks. When that yields nothing, it falls
 * back to a text layout built from table rows and loose content. Main creates the tray icon before
 * the listener, which reports start failures through it, and the tray menu and commands share one
 * cached MAC string.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvvaNo
{
    internal static class Program
    {
        /// <summary>
        /// Assigned in InitTray before anything reads it; the null-forgiving initializer only
        /// satisfies nullable analysis until then.
        /// </summary>
        private static NotifyIcon trayIcon = null!;
        /// <summary>
        /// Null until InitWebSocketServer runs; the Exit menu item stops it, and the accept loop
        /// then ends through HttpListenerException or because IsListening turns false.
        /// </summary>
        private static HttpListener? listener;
        /// <summary>
        /// Cached colon-separated hex address, empty when none was found. The tray menu only reads
        /// it, the getmac command and the /getmac path refresh it, and GetInfo looks it up afresh
        /// only when it is empty, without storing the result.
        /// </summary>
        private static string macAddress = string.Empty;
        /// <summary>
        /// Holds each accepted WebSocket while its HandleClient loop runs; the continuation in the
        /// accept loop removes and disposes it however that loop ends.
        /// </summary>
        private static readonly List<WebSocket> clients = new();
        private static readonly int wsPort = 65500;
        /// <summary>
        /// Both the listener prefix and the port reported by GetInfo come from wsPort, so changing
        /// it moves both.
        /// </summary>
        private static readonly string serverPrefix = $"https://localhost:{wsPort}/";
        /// <summary>
        /// Case-insensitive matching lets clients send "Action" or "ACTION" for the lowercase
        /// TrayCommand properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
        private static readonly string AppVersion = typeof(Program).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}"
            : "2.0";

        // Pages that may use the service: the POS page's origins, space or comma separated; unset lets any page in
        private static readonly string[] allowedOrigins = (Environment.GetEnvironmentVariable("EVVANO_ALLOWED_ORIGINS") ?? "*")
            .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        // Raster receipt rendering (WebView2 headless → ESC/POS GS v 0)
        private const int ReceiptDots = 576;     // 72 mm @ 203 dpi
        /// <summary>
        /// Padding in CSS pixels on every side of the receipt body; with border-box sizing on a 576
        /// px body the content gets 576 − 2×24 = 528 px.
        /// </summary>
        private const int MarginDots = 24;
        /// <summary>
        /// Off-screen host for the renderer, created once on the UI thread by InitRenderer and
        /// reused by every render; the control may only be touched from that thread, which is why
        /// renders are marshalled there.
        /// </summary>
        private static Form? renderForm;
        private static WebView2? webView;
        /// <summary>
        /// Admits one render at a time, because every render navigates the same WebView2 and
        /// resizes the same form; a second caller waits until the first releases.
        /// </summary>
        private static readonly SemaphoreSlim renderGate = new(1, 1);
        /// <summary>
        /// Completes true once WebView2 initialization succeeds and false on any init failure, so
        /// renderers await it instead of polling; it is never reset, so the outcome holds for the
        /// whole run.
        /// </summary>
        private static TaskCompletionSource<bool>? webViewReady;

        /// <summary>
        /// Column count for the text fallback; LayoutRow, AlignText, WrapText callers and
        /// LooseSegment all wrap and pad to it.
        /// </summary>
        private const int ReceiptWidth = 48;     // characters per line on 80mm paper

        /// <summary>
        /// Windows Forms, the clipboard used by the tray menu and WebView2 all need the main thread
        /// to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // allow only one instance
            using var mutex = new Mutex(true, "EvvaNo_SingleInstance", out bool createdNew);
            // createdNew is false when another process already owns the named mutex; the using
            // keeps this process's mutex until Main returns, i.e. until Application.Run ends.
            if (!createdNew) return; // quit silently if another instance is running

            // Must run before any form or control is created, so it precedes the tray icon and the
            // hidden render form.
            ApplicationConfiguration.Initialize();
            InitTray();
            // The hidden form is created on this thread, and the awaits in its WebView2
            // initialization resume here once Application.Run starts pumping messages.
            InitRenderer();
            // The accept loop runs on a pool thread, so print commands block that side while the
            // UI thread does the rendering.
            InitWebSocketServer();
            // Runs the message loop without a main form; it ends only through Application.Exit
            // from the tray menu.
            Application.Run(); // keeps the tray app running
        }

        private static void InitTray()
        {
            Icon appIcon;
            try
            {
                // ExtractAssociatedIcon can throw for an unreadable path; both that and a null
                // result fall back to the generic application icon.
                appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                appIcon = SystemIcons.Application;
            }

            trayIcon = new NotifyIcon
            {
                Text = "EvvaNo",
                Icon = appIcon,
                Visible = true
            };

            // Looked up once at start so the menu items can show it without querying adapters on
            // each click; commands may later overwrite it.
            macAddress = GetMacAddress();

            var menu = new ContextMenuStrip();

            var copyMacItem = new ToolStripMenuItem("Copy MAC Address");
            // Clipboard.SetText can throw when another process holds the clipboard, so the catch
            // reports that in a message box instead of letting the click handler throw.
            copyMacItem.Click += (_, __) =>
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(macAddress))
                    {
                        Clipboard.SetText(macAddress);
                        MessageBox.Show($"MAC Address copied:\n{macAddress}", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("No MAC address detected yet.", "No MAC Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Clipboard error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            var infoItem = new ToolStripMenuItem("Show MAC Address");
            // Reads only the cached value, so it shows what was found at start or by the last
            // getmac request.
            infoItem.Click += (_, __) => MessageBox.Show(string.IsNullOrEmpty(macAddress) ? "No MAC address found." : $"MAC Address: {macAddress}", "Network Info", MessageBoxButtons.OK, MessageBoxIcon.Information);

            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (_, __) =>
            {
                // The icon is hidden before exit so it leaves the notification area; stopping the
                // listener ends the accept loop, and Application.Exit ends Application.Run so Main
                // returns and releases the mutex.
                trayIcon.Visible = false;
                listener?.Stop();
                Application.Exit();
            };

            menu.Items.Add(copyMacItem);
            menu.Items.Add(infoItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            trayIcon.ContextMenuStrip = menu;
        }

        private static void InitWebSocketServer()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(serverPrefix);
            try
            {
                // If Start throws, for example because the port is taken, the app stays in the
                // tray without the service and shows the error in a balloon.
                listener.Start();
            }
            catch (Exception ex)
            {
                trayIcon?.ShowBalloonTip(5000, "EvvaNo", $"Couldn't start the local service on port {wsPort}.\n{ex.Message}", ToolTipIcon.Error);
                return;
            }

            // The accept loop runs on a pool thread and nothing awaits it, so every exception has
            // to be handled inside the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // One context per request; plain HTTP requests are answered inline before
                        // the next accept, while WebSocket clients are handed off to their own
                        // loop.
                        var context = await listener.GetContextAsync();

                        // WebSocket connections
                        if (context.Request.IsWebSocketRequest)
                        {
                            // A missing Origin passes IsOriginAllowed, so this only rejects
                            // browser pages from unlisted origins; a rejected upgrade gets 403
                            // without a handshake.
                            if (!IsOriginAllowed(context.Request.Headers["Origin"]))
                            {
                                context.Response.StatusCode = 403;
                                context.Response.Close();
                                continue;
                            }
                            // No subprotocol is negotiated; the client exchanges JSON text frames.
                            var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
                            var socket = wsContext.WebSocket;
                            clients.Add(socket);
                            // not awaited: an open socket must not hold up the next client; released however it ends
                            _ = HandleClient(socket).ContinueWith(_ => { clients.Remove(socket); socket.Dispose(); });
                        }
                        // HTTP GET requests
                        else
                        {
                            // Awaited in the loop, so the next request is accepted only after this
                            // response is written.
                            await HandleHttpRequest(context);
                        }
                    }
                    catch (HttpListenerException) { break; }
                    catch (Exception ex) { Console.WriteLine("Listener error: " + ex.Message); }
                }
            });
        }

        /// <summary>
        /// Shape of each WebSocket JSON message, e.g.
        /// {"action":"print","mode":"receipt","html":"…"}; every property is optional, and matching
        /// goes through JsonOpts.
        /// </summary>
        private sealed class TrayCommand
        {
            public string? action { get; set; }
            /// <summary>
            /// Null or blank selects the system default printer in the receipt and drawer paths;
            /// PrintHtmlSilent leaves PrintDocument's own default.
            /// </summary>
            public string? printer { get; set; }
            public string? html { get; set; }
            /// <summary>
            /// Only "document", in any case, selects PrintHtmlSilent; null or any other value means
            /// receipt printing.
            /// </summary>
            public string? mode { get; set; }
            /// <summary>
            /// Sent as ISO-8859-1, so each character U+0000–U+00FF becomes exactly one byte on the
            /// wire.
            /// </summary>
            public string? drawerCode { get; set; }
        }

        private static async Task HandleClient(WebSocket socket)
        {
            // Messages are read in 4 KB chunks; a larger message arrives over several ReceiveAsync
            // calls and is concatenated in ms until EndOfMessage.
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                // A fresh stream per message, so bytes of one message never leak into the next.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    // If the peer drops without a close frame, ReceiveAsync throws and the task
                    // faults, which still triggers the cleanup continuation in the accept loop.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // On a close frame the closing handshake is completed and the loop ends,
                    // without decoding or answering anything.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // The whole message is decoded at once, so a UTF-8 character split across chunk
                // boundaries still decodes correctly.
                var message = Encoding.UTF8.GetString(ms.ToArray());
                // Commands on one socket run strictly in turn: the next message is not read until
                // this reply has been sent.
                await HandleCommand(message, socket);
            }
        }

        private static async Task HandleCommand(string message, WebSocket socket)
        {
            TrayCommand? command = null;
            // Malformed JSON leaves command null, so it is answered as an invalid command rather
            // than thrown.
            try { command = JsonSerializer.Deserialize<TrayCommand>(message, JsonOpts); } catch { }

            if (command == null || string.IsNullOrWhiteSpace(command.action))
            {
                await SendAsync(socket, JsonSerializer.Serialize(new { error = "Invalid command" }));
                return;
            }

            try
            {
                // The action is trimmed and lowercased, so " GetMac " and "getmac" reach the same
                // case.
                switch (command.action.Trim().ToLowerInvariant())
                {
                    case "getmac":
                        // Refreshes the shared cache, so the tray menu shows the same value
                        // afterwards.
                        macAddress = GetMacAddress();
                        await SendAsync(socket, JsonSerializer.Serialize(new { mac = macAddress }));
                        break;
                    case "info":
                        await SendAsync(socket, JsonSerializer.Serialize(GetInfo()));
                        break;
                    case "getprinters":
                        // Names as installed on the machine; a client passes one back as printer.
                        await SendAsync(socket, JsonSerializer.Serialize(new { printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList() }));
                        break;
                    case "print":
                        // An empty html is refused before any printer or renderer work starts.
                        if (string.IsNullOrEmpty(command.html))
                        {
                            await SendAsync(socket, JsonSerializer.Serialize(new { error = "Invalid command" }));
                            break;
                        }
                        // html/document → legacy direct print; html/receipt (or anything else) → raw ESC/POS
                        bool printed = string.Equals(command.mode, "document", StringComparison.OrdinalIgnoreCase)
                            ? PrintHtmlSilent(command.html, command.printer)
                            : PrintReceiptEscPos(command.html, command.printer);
                        // Both print paths catch their own exceptions and return false, so a
                        // failure normally arrives as "Print failed" rather than through the outer
                        // catch.
                        await SendAsync(socket, printed
                            ? JsonSerializer.Serialize(new { status = "Printed" })
                            : JsonSerializer.Serialize(new { error = "Print failed" }));
                        break;
                    case "opendrawer":
                        // A drawer command without bytes to send is refused before the printer is
                        // touched.
                        if (string.IsNullOrEmpty(command.drawerCode))
                        {
                            await SendAsync(socket, JsonSerializer.Serialize(new { error = "Invalid command" }));
                            break;
                        }
                        bool opened = OpenCashDrawer(command.drawerCode, command.printer);
                        await SendAsync(socket, opened
                            ? JsonSerializer.Serialize(new { status = "DrawerOpened" })
                            : JsonSerializer.Serialize(new { error = "Drawer open failed" }));
                        break;
                    default:
                        // Unknown actions get the same reply as malformed messages.
                        await SendAsync(socket, JsonSerializer.Serialize(new { error = "Invalid command" }));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, e.g. from enumerating printers, is returned as its message
                // on the same socket.
                await SendAsync(socket, JsonSerializer.Serialize(new { error = ex.Message }));
            }
        }

        /// <summary>
        /// Builds the payload shared by the info command and the /info path; a MAC found here is
        /// not written back to the cache.
        /// </summary>
        private static object GetInfo()
        {
            var mac = string.IsNullOrEmpty(macAddress) ? GetMacAddress() : macAddress;
            return new
            {
                app = "EvvaNo",
                version = AppVersion,
                mac,
                host = Environment.MachineName,
                port = wsPort
            };
        }

        private static async Task HandleHttpRequest(HttpListenerContext context)
        {
            // Trailing slashes are trimmed and case is folded, so "/" becomes "" and "/INFO/"
            // becomes "/info"; the query string is not part of AbsolutePath.
            var path = (context.Request.Url?.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            string responseString;

            // Only the path selects the answer; the HTTP method is not checked.
            switch (path)
            {
                case "":
                    responseString = JsonSerializer.Serialize(new { status = "EvvaNo is running", version = AppVersion });
                    break;
                case "/info":
                    responseString = JsonSerializer.Serialize(GetInfo());
                    break;
                case "/getmac":
                    macAddress = GetMacAddress();
                    responseString = JsonSerializer.Serialize(new { mac = macAddress });
                    break;
                case "/printers":
                    responseString = JsonSerializer.Serialize(new { printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList() });
                    break;
                default:
                    // Unknown paths get 404 with the same JSON error body that invalid WebSocket
                    // commands get.
                    context.Response.StatusCode = 404;
                    responseString = JsonSerializer.Serialize(new { error = "Invalid command" });
                    break;
            }

            context.Response.ContentType = "application/json";
            var origin = context.Request.Headers["Origin"];
            // With the wildcard configured any page may read the response. Otherwise only a listed
            // origin is echoed back, and without the header the browser withholds the body from
            // the page.
            if (allowedOrigins.Contains("*"))
            {
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
            }
            else if (origin != null && IsOriginAllowed(origin))
            {
                // only the allowed pages may read the answer
                context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                // Vary tells caches that the CORS header depends on Origin, so a response stored
                // for one page is not reused for another.
                context.Response.Headers["Vary"] = "Origin";
            }
            // Headers are all set before the body is written, since an HttpListenerResponse cannot
            // change headers once output has started.
            var buffer = Encoding.UTF8.GetBytes(responseString);
            await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        // Browsers send Origin on every WebSocket and cross-origin request; a client without one is no web page
        private static bool IsOriginAllowed(string? origin) =>
            origin == null || allowedOrigins.Contains("*") || allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Drops the reply silently when the socket is no longer open, e.g. after the client closed
        /// mid-command; each reply goes out as one complete text frame.
        /// </summary>
        private static async Task SendAsync(WebSocket socket, string message)
        {
            if (socket.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }

        private static string GetMacAddress()
        {
            try
            {
                // Takes the first interface that is up, is not loopback and has a non-empty
                // physical address, in the order the OS enumerates them, so with several adapters
                // that order decides.
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                                  && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress())
                    .FirstOrDefault(a => a != null && a.GetAddressBytes().Length > 0);

                if (address == null) return "";
                // Each byte becomes two uppercase hex digits joined by colons; six bytes give six
                // groups and five colons, 17 characters.
                return string.Join(":", address.GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch
            {
                // An enumeration failure yields the same empty string as finding no adapter, which
                // every caller treats as "not found".
                return "";
            }
        }

        // Legacy path: render HTML into a PrintDocument and print via GDI (no visible window).
        // Used by mode "document" (invoices/quotes etc.); thermal "receipt" mode uses raw ESC/POS.
        private static bool PrintHtmlSilent(string html, string? printerName = null)
        {
            try
            {
                // Without a name PrintDocument uses the default printer; an unknown name makes
                // Print throw, which ends in the catch and returns false.
                var pd = new PrintDocument();
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    pd.PrinterSettings.PrinterName = printerName;
                }

                // Convert basic HTML into plain text for Graphics.DrawString
                string printable = Regex.Replace(html, "<.*?>", string.Empty);
                // Tags were removed without inserting line breaks, so the text keeps only the
                // newlines already present in the HTML source; only &nbsp; is decoded here.
                printable = printable.Replace("&nbsp;", " ");

                // HasMorePages is never set, so the job is a single page and text beyond the
                // layout rectangle is not drawn.
                pd.PrintPage += (sender, e) =>
                {
                    if (e.Graphics == null) return;
                    using var font = new Font("Segoe UI", 10);
                    e.Graphics.DrawString(printable, font, Brushes.Black, new RectangleF(50, 50, e.MarginBounds.Width, e.MarginBounds.Height));
                };

                // Runs synchronously on the calling pool thread; true means Print returned without
                // throwing.
                pd.Print();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Print failed: " + ex.Message);
                return false;
            }
        }

        // Thermal receipt path:
        // 1) Rasterize the invoice HTML with WebView2 into a 576px-wide bitmap and send it as
        //    ESC/POS GS v 0, so the printed receipt matches the browser layout and fonts.
        // 2) If rendering isn't possible (no WebView2 runtime / GDI printer issues), fall back to
        //    the Latin-1 text/barcode renderer.
        private static bool PrintReceiptEscPos(string html, string printerName)
        {
            try
            {
                // A new PrinterSettings starts with the system default printer's name, which is
                // used when the client names none.
                string printer = string.IsNullOrWhiteSpace(printerName) ? new PrinterSettings().PrinterName : printerName;

                byte[]? job = null;
                try
                {
                    // Blocks this pool thread until the UI thread finishes the render; this cannot
                    // deadlock, because the caller here is never the UI thread.
                    job = RenderReceiptRasterAsync(html).GetAwaiter().GetResult();
                }
                catch (Exception rasterEx)
                {
                    Console.WriteLine("Raster render error: " + rasterEx.Message);
                }

                // Only null can come from the raster path, for an unready WebView2 or a failed
                // render, because every raster job starts with the initialize bytes; the text
                // layout then takes over.
                if (job == null || job.Length == 0)
                {
                    job = BuildEscPosReceipt(HtmlToReceiptText(html)); // text fallback
                }

                // The raster or text job goes to the printer as raw bytes, and the helper's bool
                // becomes the command's result.
                return RawPrinterHelper.SendBytesToPrinter(printer, job);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Receipt print failed: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // WebView2 headless rasterizer → ESC/POS GS v 0
        // ---------------------------------------------------------------------

        private static void InitRenderer()
        {
            try
            {
                // Created first so that every path below can complete it; a failure here completes
                // it false, which turns every later receipt into the text fallback.
                webViewReady = new TaskCompletionSource<bool>();
                renderForm = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-32000, -32000), // never visible
                    Size = new Size(ReceiptDots, 200),
                    Opacity = 0 // 0 = still a visible (non-hidden) window to WebView2, just not seen
                };
                webView = new WebView2 { Dock = DockStyle.Fill };
                renderForm.Controls.Add(webView);
                // The form must be shown for the control's window to exist and render; its height
                // is changed per receipt in DoRenderAsync.
                renderForm.Show();
                // Not awaited: Main continues into Application.Run, and the task completes
                // webViewReady when initialization ends either way.
                _ = InitWebViewAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Renderer init failed: " + ex.Message);
                webViewReady?.TrySetResult(false);
            }
        }

        private static async Task InitWebViewAsync()
        {
            try
            {
                // A fixed user-data folder under the temp path is reused across runs; passing null
                // as the browser folder selects the installed WebView2 runtime.
                var dataFolder = Path.Combine(Path.GetTempPath(), "EvvaNoWV2");
                var env = await CoreWebView2Environment.CreateAsync(null, dataFolder, null);
                // A missing runtime or any other init failure throws into the catch, which leaves
                // rendering off for this run.
                await webView!.EnsureCoreWebView2Async(env);
                // A white default background makes unpainted areas capture as white, which the
                // raster converter prints as blank paper.
                webView.DefaultBackgroundColor = Color.White;
                webViewReady?.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebView2 init failed (falling back to text receipts): " + ex.Message);
                webViewReady?.TrySetResult(false);
            }
        }

        private static async Task<byte[]?> RenderReceiptRasterAsync(string html)
        {
            // The first print waits here if initialization is still running; a false outcome
            // returns null so the caller uses the text layout.
            if (webViewReady == null || !await webViewReady.Task || webView == null || renderForm == null)
                return null;

            // Held across the whole UI-thread render, so prints arriving from several sockets
            // queue here instead of interleaving navigations.
            await renderGate.WaitAsync();
            try
            {
                var tcs = new TaskCompletionSource<byte[]?>();
                // BeginInvoke queues the render on the thread that owns the WebView2. The async
                // lambda returns at its first await, so only tcs, not BeginInvoke, signals when
                // the render has finished.
                renderForm.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        // Every outcome sets tcs, with null on error, so the waiting pool thread
                        // cannot hang on a failed render.
                        tcs.TrySetResult(await DoRenderAsync(html));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Render failed: " + ex.Message);
                        tcs.TrySetResult(null);
                    }
                }));
                return await tcs.Task;
            }
            finally
            {
                // Released only after tcs has completed, so the next render cannot start while
                // this one still uses the control.
                renderGate.Release();
            }
        }

        private static async Task<byte[]?> DoRenderAsync(string html)
        {
            // Runs on the UI thread; each await here resumes there through the Windows Forms
            // synchronization context.
            var core = webView!.CoreWebView2;

            var navDone = new TaskCompletionSource<bool>();
            // The handler detaches itself on first fire, so repeated renders on the shared control
            // neither stack handlers nor complete an old task.
            void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e)
            {
                core.NavigationCompleted -= OnNav;
                navDone.TrySetResult(e.IsSuccess);
            }
            // Subscribed before NavigateToString so the completion event cannot be missed.
            core.NavigationCompleted += OnNav;
            core.NavigateToString(WrapReceiptHtml(html));
            await navDone.Task;
            await Task.Delay(150); // let fonts + layout settle

            // size the viewport to the content so nothing is clipped
            var heightJson = await core.ExecuteScriptAsync("Math.ceil(document.body.getBoundingClientRect().height)");
            // ExecuteScriptAsync returns the value as JSON, e.g. 742 for a 742 px body; quotes are
            // trimmed in case a string comes back. Unparsable values or heights under 10 px fall
            // back to 600.
            if (!int.TryParse((heightJson ?? "").Trim('"'), out int height) || height < 10) height = 600;
            // Capped at 4000 px, so content below that height is not captured.
            if (height > 4000) height = 4000;

            // Form and control are both resized so the viewport covers the whole body; the short
            // delay lets the resized view repaint before capture.
            renderForm!.Size = new Size(ReceiptDots, height);
            webView.Size = new Size(ReceiptDots, height);
            await Task.Delay(80);

            using var ms = new MemoryStream();
            // CapturePreviewAsync captures the current viewport, which is why the viewport was
            // first resized to the content height.
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            ms.Position = 0;

            using var shot = new Bitmap(ms);
            // Any capture width other than 576 is scaled to 576 with proportional height.
            // Otherwise shot is copied, so either branch yields an independent bitmap that the
            // using disposes.
            using var bmp = shot.Width == ReceiptDots ? new Bitmap(shot) : ResizeToWidth(shot, ReceiptDots);

            return BitmapToEscPosRaster(bmp);
        }

        /// <summary>
        /// Places the caller's HTML fragment verbatim in a page whose body is exactly 576 px wide
        /// with 24 px padding and 20 px text, and forces tables to full width, so one CSS pixel
        /// maps to one printer dot.
        /// </summary>
        private static string WrapReceiptHtml(string body) =>
            "<!doctype html><html><head><meta charset=\"utf-8\"><style>" +
            "html,body{margin:0;padding:0;background:#fff;color:#000;}" +
            $"body{{width:{ReceiptDots}px;box-sizing:border-box;padding:{MarginDots}px;" +
            "font-family:Arial,'Segoe UI',sans-serif;font-size:20px;}" +
            "table{width:100%!important;border-collapse:collapse;font-size:20px!important;}" +
            "td{font-size:20px!important;vertical-align:top;line-height:1.2;}" +
            "img{max-width:100%;}" +
            "</style></head><body>" + body + "</body></html>";

        private static Bitmap ResizeToWidth(Bitmap src, int width)
        {
            // Height keeps the aspect ratio and is at least 1: a 1152×1500 capture becomes
            // 576×750.
            int height = Math.Max(1, (int)Math.Round(src.Height * (double)width / src.Width));
            var dst = new Bitmap(width, height);
            using var g = Graphics.FromImage(dst);
            // Cleared to white first, so transparent parts of src end up white rather than
            // transparent.
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, width, height);
            return dst;
        }

        // 1-bit packed raster (MSB first), white = 0 bit; a dot is black when opaque and the RGB average is below 128.
        private static byte[] BitmapToEscPosRaster(Bitmap bmp)
        {
            // Wider bitmaps are cut at 576 dots; narrower ones keep their own width.
            int width = Math.Min(bmp.Width, ReceiptDots);
            int height = bmp.Height;
            // Rounds up to whole bytes: 576 dots give 72 bytes, and 570 dots also give 72, with
            // the last 6 bits as padding.
            int bytesPerRow = (width + 7) / 8;

            // Locked as 32bpp ARGB, so each pixel is 4 bytes in B, G, R, A order; the pixels are
            // copied out and the bitmap is unlocked before the conversion loop.
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] px = new byte[data.Stride * bmp.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            // Rows are addressed by the stride LockBits reports rather than by width × 4.
            int stride = data.Stride;
            bmp.UnlockBits(data);

            var job = new List<byte>();
            job.Add(27); job.Add(64);    // ESC @  initialize
            // No line-spacing command (ESC 3 n) before the raster blocks.

            const int maxRows = 128;     // ≤ 128 dots tall per GS v 0 block
            // Blocks of at most 128 rows: a 300-row image goes out as blocks of 128, 128 and 44.
            for (int y = 0; y < height; y += maxRows)
            {
                int rows = Math.Min(maxRows, height - y);
                job.Add(29); job.Add(118); job.Add(48); job.Add(0);          // GS v 0, mode 0
                // The byte count per row and the row count follow as 16-bit little-endian pairs,
                // e.g. 72 bytes per row gives 72, 0.
                job.Add((byte)(bytesPerRow & 0xFF)); job.Add((byte)((bytesPerRow >> 8) & 0xFF));
                job.Add((byte)(rows & 0xFF)); job.Add((byte)((rows >> 8) & 0xFF));

                for (int r = 0; r < rows; r++)
                {
                    int row = (y + r) * stride;
                    for (int bx = 0; bx < bytesPerRow; bx++)
                    {
                        byte b = 0;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = bx * 8 + bit;
                            // Padding bits past the image width stay 0, i.e. white.
                            if (x >= width) continue;
                            int o = row + x * 4;
                            // Plain channel average with no weighting: pure red (B 0, G 0, R 255)
                            // averages 85 and prints black. Alpha must also exceed 128, so
                            // transparent pixels print blank whatever their colour.
                            int gray = (px[o] + px[o + 1] + px[o + 2]) / 3;
                            // Bit 7 is the leftmost dot of each byte.
                            if (px[o + 3] > 128 && gray < 128) b |= (byte)(0x80 >> bit);
                        }
                        job.Add(b);
                    }
                }
            }

            // Feeds three lines after the image, before the cut command.
            job.AddRange(new byte[] { 10, 10, 10 });
            job.AddRange(new byte[] { 29, 86, 0 }); // full cut
            return job.ToArray();
        }

        private static bool OpenCashDrawer(string drawerCode, string printerName)
        {
            try
            {
                // Same default-printer rule as the receipt path.
                string printer = string.IsNullOrWhiteSpace(printerName) ? new PrinterSettings().PrinterName : printerName;
                // Code page 28591 maps each character U+0000–U+00FF to the byte of the same value,
                // so the client decides the exact bytes; no initialize or cut command is added
                // around them.
                byte[] pulse = Encoding.GetEncoding(28591).GetBytes(drawerCode);
                return RawPrinterHelper.SendBytesToPrinter(printer, pulse);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Drawer open failed: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Invoice HTML → text conversion for receipt printing
        // ---------------------------------------------------------------------

        /// <summary>
        /// Converts the app's invoice HTML into 80mm (48-char) plain text.
        /// Table rows become aligned lines; content between rows is laid out as loose text.
        /// </summary>
        private static string HtmlToReceiptText(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;

            var lines = new List<string>();
            int pos = 0;

            // Each match runs from a <tr to the nearest </tr>, across newlines; everything between
            // matches, including the surrounding table tags, goes through LayoutLoose.
            foreach (Match tr in Regex.Matches(html, @"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // loose content between rows (logo, barcode, messages)
                if (tr.Index > pos)
                    lines.AddRange(LayoutLoose(html.Substring(pos, tr.Index - pos)));

                var cells = new List<(string text, string align)>();
                // Both td and th count as cells; group 1 holds the attributes that decide
                // alignment, and group 2 holds the inner HTML for the text.
                foreach (Match td in Regex.Matches(tr.Groups[1].Value, @"<t[dh]([^>]*)>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    cells.Add((CleanCellText(td.Groups[2].Value), GetAlign(td.Groups[1].Value)));
                }
                lines.AddRange(LayoutRow(cells));

                pos = tr.Index + tr.Length;
            }

            if (pos < html.Length)
                lines.AddRange(LayoutLoose(html.Substring(pos)));

            // collapse excessive blank lines, trim trailing whitespace
            string result = string.Join("\n", lines);
            // With (?m), $ matches at each line end, so padding spaces left at the ends of lines
            // are removed line by line.
            result = Regex.Replace(result, @"(?m)[ \t]+$", "");
            // Runs of three or more newlines, i.e. two or more blank lines, collapse to one blank
            // line.
            result = Regex.Replace(result, @"\n{3,}", "\n\n");
            return result.TrimEnd();
        }

        private static List<string> LayoutRow(List<(string text, string align)> cells)
        {
            var output = new List<string>();
            // Empty cells are dropped first, so a label plus blank spacer cells is laid out as a
            // single aligned cell.
            var content = cells.Where(c => c.text.Trim().Length > 0).ToList();
            if (content.Count == 0)
            {
                // A row with no text becomes one blank line, which the final collapsing may merge
                // with neighbouring blanks.
                output.Add("");
                return output;
            }

            if (content.Count == 1)
            {
                var c = content[0];
                if (c.text.Length <= ReceiptWidth)
                    output.Add(AlignText(c.text, c.align, ReceiptWidth));
                else
                    foreach (var chunk in WrapText(c.text, ReceiptWidth))
                        output.Add(AlignText(chunk, c.align, ReceiptWidth));
                return output;
            }

            // two-column row: left cells joined, right cell anchored at the right edge
            string left = string.Join(" ", content.Take(content.Count - 1).Select(c => c.text));
            string right = content[content.Count - 1].text;
            // Reserves one space before the right text: a 5-character amount like "12.50" leaves
            // 42 columns for the left text.
            int leftWidth = ReceiptWidth - right.Length - 1;

            // When the right text takes 47 or more characters, nothing fits beside it, so both
            // parts wrap on lines of their own and the right part is right-aligned.
            if (leftWidth < 1)
            {
                foreach (var l in WrapText(left, ReceiptWidth)) output.Add(l);
                foreach (var r in WrapText(right, ReceiptWidth)) output.Add(AlignText(r, "right", ReceiptWidth));
                return output;
            }

            var wrapped = WrapText(left, leftWidth);
            for (int i = 0; i < wrapped.Count; i++)
            {
                if (i < wrapped.Count - 1)
                {
                    output.Add(wrapped[i]);
                }
                else
                {
                    // Only the last wrapped line carries the right text, padded to the edge:
                    // "Coffee" (6) and "3.50" (4) get 38 spaces, totalling 48.
                    int pad = ReceiptWidth - wrapped[i].Length - right.Length;
                    if (pad < 1) pad = 1;
                    output.Add(wrapped[i] + new string(' ', pad) + right);
                }
            }
            return output;
        }

        private static string AlignText(string text, string align, int width)
        {
            // Text at or over the width is cut rather than wrapped; callers wrap first, so this
            // normally only trims.
            if (text.Length >= width) return text.Substring(0, width);
            int space = width - text.Length;
            switch (align)
            {
                case "center":
                    // An odd remainder leaves the extra column on the right: 5 characters in 48
                    // get 21 leading spaces, and no trailing padding is added.
                    int left = space / 2;
                    return new string(' ', left) + text;
                case "right":
                    return new string(' ', space) + text;
                default:
                    return text;
            }
        }

        private static List<string> WrapText(string text, int width)
        {
            var chunks = new List<string>();
            // Empty input still yields one empty line, so callers always get at least one entry.
            if (string.IsNullOrEmpty(text))
            {
                chunks.Add("");
                return chunks;
            }

            var current = new StringBuilder();
            // Splits on single spaces only; consecutive spaces give empty words, each of which
            // adds a space once a line has started.
            foreach (var word in text.Split(' '))
            {
                if (current.Length == 0)
                {
                    current.Append(word);
                }
                else if (current.Length + 1 + word.Length <= width)
                {
                    current.Append(' ').Append(word);
                }
                else
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                    current.Append(word);
                }
                // A word longer than the width is hard-split: a 100-character token at width 48
                // emits 48 and 48, and the remaining 4 stay in current for the next words.
                while (current.Length > width)
                {
                    chunks.Add(current.ToString(0, width));
                    current.Remove(0, width);
                }
            }
            if (current.Length > 0) chunks.Add(current.ToString());
            return chunks;
        }

        private static string GetAlign(string attrs)
        {
            // A CSS text-align wins over an align attribute, and anything else defaults to left;
            // both patterns search the whole attribute text.
            var style = Regex.Match(attrs, @"text-align\s*:\s*(left|center|right)", RegexOptions.IgnoreCase);
            if (style.Success) return style.Groups[1].Value.ToLowerInvariant();
            var align = Regex.Match(attrs, @"\balign\s*=\s*[""']?(left|center|right)", RegexOptions.IgnoreCase);
            if (align.Success) return align.Groups[1].Value.ToLowerInvariant();
            return "left";
        }

        private static string CleanCellText(string cellHtml)
        {
            // Tags become spaces so adjacent elements keep a word gap:
            // "<b>Total</b><span>5</span>" becomes "Total 5" after whitespace collapsing.
            string t = Regex.Replace(cellHtml, @"<[^>]+>", " ");
            t = Regex.Replace(t, @"[ \t\r\n]+", " ").Trim();
            // Entities are decoded last, so a decoded "<" is not removed by the tag pattern above.
            return DecodeEntities(t);
        }

        // Loose content outside <tr> rows: logo <img> / barcode payload and text lines;
        // <center> blocks are centered, everything else is left-aligned.
        private static List<string> LayoutLoose(string html)
        {
            var lines = new List<string>();
            int pos = 0;

            // Each <center> block is matched up to the nearest </center>; text before, between and
            // after the blocks is left-aligned.
            foreach (Match c in Regex.Matches(html, @"<center[^>]*>(.*?)</center>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                if (c.Index > pos)
                    lines.AddRange(LooseSegment(html.Substring(pos, c.Index - pos), "left"));
                lines.AddRange(LooseSegment(c.Groups[1].Value, "center"));
                pos = c.Index + c.Length;
            }
            if (pos < html.Length)
                lines.AddRange(LooseSegment(html.Substring(pos), "left"));

            return lines;
        }

        private static List<string> LooseSegment(string html, string align)
        {
            var lines = new List<string>();

            // logo <img> (alt contains the barcode payload for invoices)
            var img = Regex.Match(html, @"<img\b[^>]*\balt\s*=\s*[""'](INV[^""']*INV)[""']", RegexOptions.IgnoreCase);
            // Only the first img whose alt text starts and ends with INV emits a barcode marker.
            // The marker is placed before the segment's text, and BuildEscPosReceipt turns it into
            // a CODE128 barcode.
            if (img.Success)
                lines.Add("[[BARCODE:" + img.Groups[1].Value + "]]");
            // Every img tag is then removed, logo and barcode image alike.
            html = Regex.Replace(html, @"<img\b[^>]*>", " ", RegexOptions.IgnoreCase);

            // <br> and closing p, div and heading tags become line breaks before the other tags
            // are stripped, so block content keeps its own lines.
            html = Regex.Replace(html, @"<\s*(br|/p|/div|/h[1-6])\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<[^>]+>", string.Empty);
            html = DecodeEntities(html);

            foreach (var raw in html.Split('\n'))
            {
                // Whitespace within a line is collapsed and blank lines are skipped, so only lines
                // with text are wrapped and aligned.
                var text = Regex.Replace(raw, @"\s+", " ").Trim();
                if (text.Length == 0) continue;
                foreach (var w in WrapText(text, ReceiptWidth))
                    lines.Add(AlignText(w, align, ReceiptWidth));
            }
            return lines;
        }

        /// <summary>
        /// Handles only these seven entities; any other entity stays as written in the text output.
        /// </summary>
        private static string DecodeEntities(string s) =>
            s.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<")
             .Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&apos;", "'");

        // ---------------------------------------------------------------------
        // ESC/POS text assembly for 80mm (48 char) receipt printers
        // ---------------------------------------------------------------------

        private static byte[] BuildEscPosReceipt(string text)
        {
            var job = new List<byte>();
            job.AddRange(new byte[] { 27, (byte)'@' });                    // initialize printer
            // Set once before all lines; the raster path sends no such command.
            job.AddRange(new byte[] { 27, (byte)'3', 42 });                // line spacing (ESC 3 n)

            foreach (var rawLine in text.Split('\n'))
            {
                // A line holding only a barcode marker, optionally surrounded by spaces, becomes a
                // barcode instead of text.
                var m = Regex.Match(rawLine, @"^\s*\[\[BARCODE:(.+?)\]\]\s*$");
                if (m.Success)
                {
                    AppendBarcode(job, m.Groups[1].Value);
                    continue;
                }

                // Text first, then an explicit LF so every line is terminated
                // exactly once. ISO-8859-1 (28591) keeps accented chars and the cent sign as single bytes.
                job.AddRange(Encoding.GetEncoding(28591).GetBytes(rawLine));
                job.Add(10);
            }

            // Four line feeds after the text, then the cut command.
            job.AddRange(new byte[] { 10, 10, 10, 10 });
            job.AddRange(new byte[] { 29, 86, 0 });                        // cut
            return job.ToArray();
        }

        private static void AppendBarcode(List<byte> job, string data)
        {
            // Centering applies to the barcode and its printed text, and is reset to left
            // afterwards so later lines are not centered.
            job.AddRange(new byte[] { 27, 97, 1 });                        // center
            job.AddRange(new byte[] { 29, 72, 2 });                        // HRI below barcode
            job.AddRange(new byte[] { 29, 102, 0 });                       // HRI font A
            job.AddRange(new byte[] { 29, 104, 80 });                      // height 80 dots
            job.AddRange(new byte[] { 29, 119, 2 });                       // module width 2

            // Encoding.ASCII turns each non-ASCII character into '?', so such characters are
            // encoded as '?' in the barcode.
            var content = new List<byte> { (byte)'{', (byte)'B' };         // GS k m n requires the '{' prefix → CODE128 subset B
            content.AddRange(Encoding.ASCII.GetBytes(data));
            // n is a single byte counting the two prefix bytes too, e.g. a 12-character payload
            // gives n = 14; the cast keeps only the low 8 bits of larger counts.
            job.AddRange(new byte[] { 29, 107, 73, (byte)content.Count }); // GS k, CODE128, n = data length incl. code-set prefix
            job.AddRange(content);

            // The line feed ends the barcode line, and its human-readable text prints below it as
            // set above.
            job.Add(10);
            job.AddRange(new byte[] { 27, 97, 0 });                        // back to left
        }
    }
}
