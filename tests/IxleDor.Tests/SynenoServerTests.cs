using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace IxleDor.Tests
{
    // Constructs the program's window as Program.Main does, closing the message boxes it shows and noting them,
    // then starts its WebSocket server (the code behind the trial check), connects to it and serves a PDF and a page.
    public class ServerFixture : IDisposable
    {
        public const string Site = "http://127.0.0.1:3010/";
        public readonly List<string> Messages = new List<string>();
        public readonly bool ListeningAfterConstruction;
        private readonly SynenoServer window;
        private readonly HttpListener listener = new HttpListener();
        private readonly ClientWebSocket client = new ClientWebSocket();

        public ServerFixture()
        {
            // A WinForms timer still ticks inside a message box's modal loop, so it can close the
            // boxes the constructor shows, which would otherwise block.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (sender, e) =>
            {
                // The forms are copied first, because closing one changes OpenForms during the
                // loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // A form without this private field adds only its caption and an empty text.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Add(form.Text + ": " + text?.GetValue(form));
                    form.Close();
                }
            };
            closer.Start();
            window = new SynenoServer();
            // Stopped once construction returns, so later forms are left open.
            closer.Dispose();
            // Checked before the server is started by hand, so a test can see that construction
            // alone opened no port 3000.
            ListeningAfterConstruction = Listening();

            // Starts the server that construction skipped once the trial had expired.
            typeof(SynenoServer).GetMethod("WebSocketServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            listener.Prefixes.Add(Site);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            client.ConnectAsync(new Uri("ws://127.0.0.1:3000"), CancellationToken.None).Wait();
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 3000)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private void Serve()
        {
            const string pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
                + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                // Any path not ending in .pdf gets the HTML page.
                bool isPdf = context.Request.Url.AbsolutePath.EndsWith(".pdf");
                byte[] body = Encoding.ASCII.GetBytes(isPdf ? pdf : "<html><body><h1>Syneno test page</h1></body></html>");
                context.Response.ContentType = isPdf ? "application/pdf" : "text/html";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public RequestDto Send(string message)
        {
            client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // Only one receive is read, so a reply must fit in one frame of at most 4096 bytes.
            byte[] buffer = new byte[4096];
            var receive = client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            // Allows up to 90 seconds for fetching, converting and printing.
            Assert.True(receive.Wait(TimeSpan.FromSeconds(90)), "no reply to " + message);
            return JsonConvert.DeserializeObject<RequestDto>(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count));
        }

        public RequestDto Print(string url, string printer)
        {
            // The print request is JSON inside a JSON string field.
            string data = JsonConvert.SerializeObject(new PrintDto { Url = url, Printer = printer });
            return Send(JsonConvert.SerializeObject(new RequestDto { Type = "print", Data = data }));
        }

        public void Dispose()
        {
            listener.Close();
            window.Dispose();
        }
    }

    public class SynenoServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public SynenoServerTests(ServerFixture server)
        {
            this.server = server;
        }

        private static string Run(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        private static int OfficeJobs()
        {
            // Counts the queue lines for every job, finished ones included, so a new job adds
            // exactly one.
            return Run("lpstat", "-W all -o Office").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private void AssertPrinted(string url, string printer)
        {
            int jobs = OfficeJobs();
            RequestDto reply = server.Print(url, printer);
            Assert.Equal("Success", reply.Type);
            Assert.Equal("Printed the file.", reply.Data);
            Assert.Equal(jobs + 1, OfficeJobs());
        }

        [Fact]
        public void StartShowsTrialExpiredAndStartsNoServer()
        {
            // Exactly one box is expected, shown as "caption: text".
            Assert.Equal(new[] { "Warning: Your trial period has expired,Contact vendor for details." }, server.Messages);
            Assert.False(server.ListeningAfterConstruction);
        }

        [Fact]
        public void PdfUrlIsPrinted()
        {
            AssertPrinted(ServerFixture.Site + "invoice.pdf", "Office");
        }

        [Fact]
        public void WebPageIsTurnedIntoPdfAndPrinted()
        {
            AssertPrinted(ServerFixture.Site + "invoice.html", "Office");
            // The newest PDF in this folder is taken to be the converted page.
            FileInfo saved = new DirectoryInfo("c:/test/").GetFiles("*.pdf").OrderBy(file => file.LastWriteTimeUtc).Last();
            Assert.Contains("Syneno test page", Run("pdftotext", "\"" + saved.FullName + "\" -"));
        }

        [Fact]
        public void PrinterIsMatchedByNameCaseAside()
        {
            // The name differs from "Office" only in case, and it must still match.
            AssertPrinted(ServerFixture.Site + "invoice.pdf", "OFFICE");
            RequestDto reply = server.Print(ServerFixture.Site + "invoice.pdf", "No Such Printer");
            Assert.Equal("Error", reply.Type);
            Assert.Equal("Printer Not Found.", reply.Data);
        }

        [Fact]
        public void PageFromAnotherOriginIsRefused()
        {
            using (ClientWebSocket foreign = new ClientWebSocket())
            {
                foreign.Options.SetRequestHeader("Origin", "http://foreign.example");
                foreign.ConnectAsync(new Uri("ws://127.0.0.1:3000"), CancellationToken.None).Wait();
                var receive = foreign.ReceiveAsync(new ArraySegment<byte>(new byte[4096]), CancellationToken.None);
                // A refused origin must be answered with a close frame within 10 seconds.
                Assert.True(receive.Wait(TimeSpan.FromSeconds(10)), "the connection was left open");
                Assert.Equal(WebSocketMessageType.Close, receive.Result.MessageType);
            }
        }

        [Fact]
        public void BadRequestsGetAnError()
        {
            RequestDto reply = server.Print("file:///etc/passwd", "Office");
            Assert.Equal("Error", reply.Type);
            Assert.Equal("Only http and https URLs can be printed.", reply.Data);
            Assert.Equal("Error", server.Send("not json").Type);
            // Nothing listens on port 3011, so the fetch fails for PDFs and pages alike.
            Assert.Equal("Error", server.Print("http://127.0.0.1:3011/invoice.pdf", "Office").Type);
            reply = server.Print("http://127.0.0.1:3011/invoice.html", "Office");
            Assert.Equal("Error", reply.Type);
            Assert.Contains("ERR_CONNECTION_REFUSED", reply.Data);
        }
    }
}
