/*
 * Runs a hidden-window print agent: a Fleck WebSocket server on the local loopback receives JSON
 * requests and prints the web page or PDF each "print" request names. At startup the form reads
 * its settings, builds its controls, then asks an online time service whether a 30-day window has
 * passed, and starts listening only if that check passes. A print request is parsed twice (outer
 * RequestDto, then its Data string as PrintDto), its URL is checked, and the page is either
 * downloaded as a PDF or rendered to one by EvoPdf. The file is saved under the local folder and
 * sent to the named printer. Every outcome is reported as a JSON RequestDto with Type "Success" or
 * "Error" on the connection stored in the thread-static socket field.
 */
using EvoPdf;
using EvoPdf.PdfPrint;
using Fleck;
using Newtonsoft.Json;
using Spire.Pdf;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace IxleDor
{
    public class SynenoServer : Form
    {
        /// <summary>
        /// One slot per thread: each message handler stores its own connection here just before
        /// calling OnMessage on that same thread, so the Send calls further down the print chain
        /// reply to the sender of that message.
        /// </summary>
        [ThreadStatic]
        static IWebSocketConnection socket;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Shows the configured AdobePath once the server has started.
        /// </summary>
        private TextBox txtadbepath;
        WebSocketServer server;
        /// <summary>
        /// Folder where downloaded and converted PDFs are written; SilentPrint creates it on first
        /// use.
        /// </summary>
        string filePath = "c:/test/";
        string AdobePath = "";
        string evolicence = string.Empty;
        string allowedOrigins = string.Empty;
        bool Activated = false;
        public SynenoServer()
        {
            // Read from the application configuration; a missing key gives null.
            AdobePath = ConfigurationManager.AppSettings["AdobePath"];
            evolicence = ConfigurationManager.AppSettings["evolicence"];
            allowedOrigins = ConfigurationManager.AppSettings["AllowedOrigins"];

           

            // Must run before WebSocketServer(), which writes into txtadbepath and would find it
            // null otherwise.
            InitializeComponent();
            if(GetCurrentTime())
            {
                WebSocketServer();
            }

        }

        /// <summary>
        /// Returns true when the server may start. Reads the current Unix timestamp for a fixed
        /// zone from the time service and measures how many days it lies past a fixed start
        /// instant. A timestamp 2,592,000 seconds (30 days) after the start gives days = 30.0 and
        /// returns false after a warning box. A timestamp of 0 or less skips the check and returns
        /// true.
        /// </summary>
        private bool GetCurrentTime()
        {
            try
            {
                
                WebClient client = new WebClient();
                string result = client.DownloadString("http://api.timezonedb.com/v2.1/get-time-zone?key=YOUR_TIMEZONEDB_KEY&format=json&by=zone&zone=Asia/Kolkata");
                TimeZoneApiDto time = JsonConvert.DeserializeObject<TimeZoneApiDto>(result);
                // Fixed start of the 30-day window, built from Unix seconds like the service's
                // timestamp so both are on the same scale.
                var startDate = new DateTime(1970, 1, 1, 00, 00, 00).AddSeconds(1543671139);
                var date = time.timestamp;
                if (time.timestamp > 0)
                {
                    DateTime convertedtime = new DateTime(1970, 1, 1, 00, 00, 00).AddSeconds(time.timestamp);
                    // TotalDays is fractional, so 29.99 days still passes the check.
                    double days = (convertedtime - startDate).TotalDays;
                    if (days>=30)
                    {
                        MessageBox.Show("Your trial period has expired,Contact vendor for details.","Warning");
                        return false;
                    }
                    return true;

                }
                return true;
            }catch(Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "Error");
                return false;
            }
        }

        private void WebSocketServer()
        {
            try
            {

                // Binds only to the loopback address on port 3000, so only processes on this
                // machine can connect.
                server = new WebSocketServer("ws://127.0.0.1:3000");

                server.Start(sckt =>
                {
                    sckt.OnOpen = () =>
                    {
                        // A connection whose Origin header is not listed is closed as soon as it
                        // opens; listed or absent origins go on to the empty OnOpen.
                        if (!IsAllowedOrigin(sckt.ConnectionInfo.Origin)) sckt.Close();
                        else OnOpen();
                    };
                    sckt.OnClose = () => OnClose();
                    sckt.OnMessage = message =>
                    {
                        socket = sckt;
                        OnMessage(message);
                    };
                });

                txtadbepath.Text = AdobePath;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }
        /// <summary>
        /// Splits the AllowedOrigins setting on commas and spaces, dropping empty pieces, so
        /// "alpha, beta gamma" yields three entries. The match is exact and case-sensitive. A null
        /// or empty origin, as sent by non-browser clients, is accepted.
        /// </summary>
        private bool IsAllowedOrigin(string origin)
        {
            return string.IsNullOrEmpty(origin) || Array.IndexOf(allowedOrigins.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries), origin) >= 0;
        }
        /// <summary>
        /// Expects JSON with Type and Data. Only Type "print" (any casing, since it is lowercased)
        /// does anything; other types are ignored without a reply. A parse failure or a null Type
        /// throws and is answered with an Error message.
        /// </summary>
        private void OnMessage(string message)
        {
            try
            {

                RequestDto req = JsonConvert.DeserializeObject<RequestDto>(message);

                switch(req.Type.ToLower())
                {
                    case "print":
                        SilentPrint(req.Data);
                        break;
                        
                }


            }
            catch (Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }
        /// <summary>
        /// Makes sure the output folder exists, then parses Data, which is itself a JSON string,
        /// into PrintDto. Only absolute http or https URLs get past the check; the rest throw and
        /// become an Error reply.
        /// </summary>
        private void SilentPrint(string data)
        {
            try
            {
                if(!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                PrintDto printData = JsonConvert.DeserializeObject<PrintDto>(data);

                Uri printUri;
                // The || chain short-circuits, so TryCreate never sees null and printUri is
                // assigned before its Scheme is read.
                if (printData.Url == null
                    || !Uri.TryCreate(printData.Url, UriKind.Absolute, out printUri)
                    || (printUri.Scheme != Uri.UriSchemeHttp && printUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ArgumentException("Only http and https URLs can be printed.");
                }

                // A case-insensitive substring test anywhere in the URL, query string included, so
                // "/Report.PDF?x=1" is downloaded as-is and everything else is rendered.
                if (printData.Url.ToLower().Contains(".pdf"))
                {
                   DownloadFile(printData);
                }
                else
                {
                   ConvertToPdf(printData);
                }

                
            }
            catch(Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }

        private void ConvertToPdf(PrintDto printData)
        {
            try
            {
                
                    ConvertToEvo(printData);
                

            }
            catch (Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }
        /// <summary>
        /// Renders the page at a 1140-pixel viewer width and 150% zoom onto zero-margin A4 portrait
        /// pages, fitted to width and height and split across several pages. It writes the PDF to a
        /// timestamped file and hands that file to PrintFromEvo. Exceptions rise to ConvertToPdf,
        /// which replies with Error.
        /// </summary>
        private void ConvertToEvo(PrintDto printData)
        {
            HtmlToPdfConverter conv = new HtmlToPdfConverter();

            // The license key is applied only when the trimmed setting is non-empty.
            if (!string.IsNullOrEmpty(evolicence.Trim()))
            {
                conv.LicenseKey = evolicence.Trim();
            }
            

            conv.ConversionDelay = 2;
            conv.HtmlViewerWidth = 1140;

            conv.HtmlViewerZoom = 150;


            conv.PdfDocumentOptions.PdfPageSize = EvoPdf.PdfPageSize.A4;
            conv.PdfDocumentOptions.PdfPageOrientation = EvoPdf.PdfPageOrientation.Portrait;

            conv.PdfDocumentOptions.LeftMargin = 0;
            conv.PdfDocumentOptions.RightMargin = 0;
            conv.PdfDocumentOptions.TopMargin = 0;
            conv.PdfDocumentOptions.BottomMargin = 0;
            conv.PdfDocumentOptions.FitWidth = true;
            conv.PdfDocumentOptions.StretchToFit = true;
            conv.PdfDocumentOptions.FitHeight = true;
            conv.PdfDocumentOptions.SinglePage = false;
            byte[] pdfByte = conv.ConvertUrl(printData.Url);
            // The name comes from GetTimeStamp, so each request writes a fresh file in filePath.
            printData.FilePath = filePath + GetTimeStamp(DateTime.Now) + ".pdf";

            File.WriteAllBytes(printData.FilePath, pdfByte);

            PrintFromEvo(printData);
        }
        /// <summary>
        /// Saves the PDF straight from the URL to a timestamped file, then prints it. A download
        /// failure is answered with Error and nothing is printed.
        /// </summary>
        private void DownloadFile(PrintDto printData)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    printData.FilePath = filePath + GetTimeStamp(DateTime.Now) + ".pdf";
                    client.DownloadFile(printData.Url, printData.FilePath);
                }
                PrintFromEvo(printData);
            }catch(Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }

       

        /// <summary>
        /// Compares the requested printer name with each installed printer, ignoring case. It
        /// prints the file on each match, zero-margin portrait, using the name as sent. It replies
        /// Success if any printer matched, otherwise "Printer Not Found."; printing exceptions
        /// become an Error reply.
        /// </summary>
        private void PrintFromEvo(PrintDto printData)
        {
            try
            {
                PrinterSettings.StringCollection devices = PrinterSettings.InstalledPrinters;
                bool isPrinter = false;
                foreach (string device in devices)
                {

                    // A null Printer in the request throws here and is reported through the catch.
                    if (device.ToLower() == printData.Printer.ToLower())
                    {
                        isPrinter = true;
                        EvoPdf.PdfPrint.PdfPrint pdfPrint = new EvoPdf.PdfPrint.PdfPrint();
                        pdfPrint.DocumentName = "EvoPdfDoc";
                        pdfPrint.DefaultPageSettings.Landscape = false;
                        pdfPrint.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                        if (!string.IsNullOrEmpty(evolicence.Trim()))
                        {
                            pdfPrint.LicenseKey = evolicence.Trim();
                        }

                        pdfPrint.PrinterSettings.PrinterName = printData.Printer;
                        pdfPrint.Print(printData.FilePath);
                    }

                }
                if (!isPrinter)
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = "Printer Not Found." }));
                }
                else
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Success", Data = "Printed the file." }));
                }
            }
            catch (Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }
        /// <summary>
        /// Loads the PDF with Spire.Pdf and prints pages 1 through the last page on A4 through its
        /// PrintDocument, after the same case-insensitive printer-name check and replies as
        /// PrintFromEvo.
        /// </summary>
        private void PrintFile(PrintDto printData)
        {
            try
            {
                PrinterSettings.StringCollection devices = PrinterSettings.InstalledPrinters;
                bool isPrinter = false;
                foreach (string device in devices)
                {

                    if (device.ToLower() == printData.Printer.ToLower())
                    {
                        isPrinter = true;
                        
                            Spire.Pdf.PdfDocument doc = new Spire.Pdf.PdfDocument();
                            doc.LoadFromFile(printData.FilePath);
                            doc.PrintFromPage = 1;
                            doc.PrintToPage = doc.Pages.Count;
                            doc.PageSettings.Size = Spire.Pdf.PdfPageSize.A4;
                            PrintDocument printDoc = doc.PrintDocument;
                            printDoc.Print();
                    }

                }
                if (!isPrinter)
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = "Printer Not Found." }));
                }
                else
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Success", Data = "Printed the file." }));
                }
            }
            catch (Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }

        /// <summary>
        /// Formats as four-digit year through ten-thousandths of a second, giving an 18-digit file
        /// name that sorts in time order.
        /// </summary>
        private string GetTimeStamp(DateTime now)
        {
            return now.ToString("yyyyMMddHHmmssffff");
        }

        /// <summary>
        /// Prints the whole PDF through Spire.Pdf on the requested printer, with the same name
        /// check and replies as PrintFromEvo.
        /// </summary>
        private void PrintFromSpire(PrintDto printData)
        {
            try
            {
                PrinterSettings.StringCollection devices = PrinterSettings.InstalledPrinters;
                bool isPrinter = false;
                foreach (string device in devices)
                {

                    if (device.ToLower() == printData.Printer.ToLower())
                    {
                        isPrinter = true;
                        Spire.Pdf.PdfDocument doc = new Spire.Pdf.PdfDocument();
                        doc.LoadFromFile(printData.FilePath);
                        doc.PrintSettings.PrinterName = printData.Printer;
                        doc.Print();
                    }
                  
                }
                if (!isPrinter)
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = "Printer Not Found." }));
                }
                else
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Success", Data = "Printed the file." }));
                }
            }
            catch(Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }
        private void OnClose()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }
        private void OnOpen()
        {
            try
            {
            }

            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Prints by launching the program at AdobePath with "/t file printer driver port" after
        /// looking the printer up through WMI. When the name matches, that printer becomes the
        /// Windows default and its driver and port are read. Each printer returned by the query is
        /// also sent to the client as an "Info" message. The process gets ten seconds, is then
        /// asked to close or killed, and is waited on.
        /// </summary>
        private void PrintPdfFromCMD(PrintDto printData)
        {
            try
            {
                PrinterSettings.StringCollection devices = PrinterSettings.InstalledPrinters;
                bool isPrinter = false;
                foreach (string device in devices)
                {

                    if (device.ToLower() == printData.Printer.ToLower())
                    {
                        string driverName = "";
                        string portName = "";
                        // Backslashes and single quotes are escaped so the printer name stays
                        // inside the quoted WQL string literal.
                        string searchQuery = string.Format("SELECT * from Win32_Printer WHERE Name = '{0}'", printData.Printer.Replace("\\", "\\\\").Replace("'", "\\'"));
                        using (var searcher = new ManagementObjectSearcher(searchQuery))
                        {
                            using (var printers = searcher.Get())
                            {
                                try
                                {
                                    foreach (ManagementObject printer in searcher.Get())
                                    {
                                        socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Info", Data = JsonConvert.SerializeObject(new { Printer_name = printer["name"].ToString(), driverName = (string)printer.GetPropertyValue("DriverName"), PortName = (string)printer.GetPropertyValue("PortName") }) }));
                                        // This comparison is case-sensitive, unlike the
                                        // installed-printer match above; if it fails, driver and
                                        // port stay empty in the command line.
                                        if (printer["name"].ToString() == printData.Printer)
                                        {
                                            printer.InvokeMethod("SetDefaultPrinter", new object[] { printData.Printer });
                                            driverName = (string)printer.GetPropertyValue("DriverName");
                                            portName = (string)printer.GetPropertyValue("PortName");
                                            socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Printer Found Info", Data = JsonConvert.SerializeObject(new { Printer_name = printer["name"].ToString(), driverName = (string)printer.GetPropertyValue("DriverName"), PortName = (string)printer.GetPropertyValue("PortName") }) }));
                                        }
                                    }
                                }
                                catch (ManagementException e)
                                {
                                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = e.Message }));
                                    Console.WriteLine(e.Message);
                                }
                            }
                        }
                        isPrinter = true;

                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = printData.FilePath;

                        // Escapes double quotes so the name stays a single quoted command-line
                        // argument.
                        string ptrName = printData.Printer.Replace("\"", "\\\"");
                        info.FileName = AdobePath;
                        info.Arguments = String.Format("/t {0} \"{1}\" \"{2}\" \"{3}\"", printData.FilePath, ptrName, driverName, portName);
                        info.CreateNoWindow = true;
                        info.UseShellExecute = false;
                        info.WindowStyle = ProcessWindowStyle.Hidden;

                        Process p = new Process();
                        p.StartInfo = info;

                        p.Start();

                        // Give the print process some time before closing it
                        Thread.Sleep(10000);
                        // CloseMainWindow returns false when the process has no main window or
                        // refuses to close; it is then killed so WaitForExit cannot block forever.
                        if (!p.CloseMainWindow()) p.Kill();
                        p.WaitForExit();
                        p.Close();



                    }

                }
                if (!isPrinter)
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = "Printer Not Found." }));
                }
                else
                {
                    socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Success", Data = "Printed the file." }));
                }
            }
            catch(Exception ex)
            {
                socket.Send(JsonConvert.SerializeObject(new RequestDto() { Type = "Error", Data = ex.Message }));
            }
        }
        /// <summary>
        /// Standard form disposal: releases designer components, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: one text box on an 800×450 form titled "Syneno Server".
        /// </summary>
        private void InitializeComponent()
        {
            this.txtadbepath = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtadbepath
            // 
            this.txtadbepath.Location = new System.Drawing.Point(63, 47);
            this.txtadbepath.Name = "txtadbepath";
            this.txtadbepath.Size = new System.Drawing.Size(681, 20);
            this.txtadbepath.TabIndex = 0;
            // 
            // SynenoServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.txtadbepath);
            this.Name = "SynenoServer";
            this.Text = "Syneno Server";
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion
    }
}
