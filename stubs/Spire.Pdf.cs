// Stand-in for the Spire.Pdf library, which the package registry does not serve: only the members SynenoServer names.
// PrintFile and PrintFromSpire, its only users, are called by nothing; Print() hands the file to CUPS as PdfPrint does.
using System.Drawing.Printing;

namespace Spire.Pdf
{
    public enum PdfPageSize { A4 }

    public class PdfDocument
    {
        private string path;
        public int PrintFromPage { get; set; }
        public int PrintToPage { get; set; }
        public PageCollection Pages { get; } = new PageCollection();
        public PageOptions PageSettings { get; } = new PageOptions();
        public PrinterOptions PrintSettings { get; } = new PrinterOptions();
        public PrintDocument PrintDocument { get; } = new PrintDocument();

        public void LoadFromFile(string fileName)
        {
            path = fileName;
        }

        public void Print()
        {
            EvoPdf.PdfPrint.PdfPrint print = new EvoPdf.PdfPrint.PdfPrint();
            print.PrinterSettings.PrinterName = PrintSettings.PrinterName;
            print.DocumentName = path;
            print.Print(path);
        }

        public class PageCollection
        {
            public int Count { get; set; }
        }

        public class PageOptions
        {
            public PdfPageSize Size { get; set; }
        }

        public class PrinterOptions
        {
            public string PrinterName { get; set; }
        }
    }
}
