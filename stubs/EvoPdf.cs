// Stand-in for the EvoPdf HTML to PDF converter and its PdfPrint, which the package registry does not serve:
// only the members SynenoServer uses. Pages are turned into PDF by Debian's chromium; files are printed with CUPS's lp.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EvoPdf
{
    public enum PdfPageSize { A4 }

    public enum PdfPageOrientation { Portrait }

    public class PdfDocumentOptions
    {
        public PdfPageSize PdfPageSize { get; set; }
        public PdfPageOrientation PdfPageOrientation { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }
        public bool FitWidth { get; set; }
        public bool StretchToFit { get; set; }
        public bool FitHeight { get; set; }
        public bool SinglePage { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public string LicenseKey { get; set; }
        public int ConversionDelay { get; set; }
        public int HtmlViewerWidth { get; set; }
        public int HtmlViewerZoom { get; set; }
        public PdfDocumentOptions PdfDocumentOptions { get; } = new PdfDocumentOptions();

        public byte[] ConvertUrl(string url)
        {
            string pdfFile = Path.GetTempFileName();
            try
            {
                File.Delete(pdfFile);
                string error = Tool.Run("chromium", string.Format("--headless --no-sandbox --disable-gpu --no-pdf-header-footer --print-to-pdf=\"{0}\" \"{1}\"", pdfFile, url.Replace("\"", "%22")));
                // chromium exits 0 when a page fails to load; its reason is the last line that is not about D-Bus.
                if (!File.Exists(pdfFile)) throw new Exception("chromium: " + error.Trim().Split('\n').LastOrDefault(line => !line.Contains("dbus")));
                return File.ReadAllBytes(pdfFile);
            }
            finally
            {
                File.Delete(pdfFile);
            }
        }
    }

    internal static class Tool
    {
        // Runs a command line tool and returns what it wrote to standard error; a non-zero exit throws with it.
        public static string Run(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(fileName + ": " + error.Trim());
                return error;
            }
        }
    }
}

namespace EvoPdf.PdfPrint
{
    public class PdfPrint
    {
        public string DocumentName { get; set; }
        public string LicenseKey { get; set; }
        public PageOptions DefaultPageSettings { get; } = new PageOptions();
        public PrinterOptions PrinterSettings { get; } = new PrinterOptions();

        public void Print(string path)
        {
            Tool.Run("lp", string.Format("-d \"{0}\" -t \"{1}\" \"{2}\"", PrinterSettings.PrinterName, DocumentName, path));
        }

        public class PageOptions
        {
            public bool Landscape { get; set; }
            public System.Drawing.Printing.Margins Margins { get; set; }
        }

        public class PrinterOptions
        {
            public string PrinterName { get; set; }
        }
    }
}
