// Stand-in for Telerik's PDF viewer and PDF format provider, which render a PDF for printing.
// Nothing is rendered here: the imported document keeps the PDF's bytes, and printing hands those
// bytes as one job to the print dialog's queue.
using System.IO;
using System.Windows.Controls;
using Telerik.Windows.Documents.Fixed.FormatProviders;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Import;
using Telerik.Windows.Documents.Fixed.Model;
using Telerik.Windows.Documents.Fixed.Print;

namespace Telerik.Windows.Documents.Fixed.Model
{
    public class RadFixedDocument
    {
        internal byte[] Content { get; set; }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders
{
    public enum ReadingMode
    {
        OnDemand
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Import
{
    public class PdfImportSettings
    {
        public ReadingMode ReadingMode { get; set; }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf
{
    public class PdfFormatProvider
    {
        public PdfImportSettings ImportSettings { get; set; }

        public RadFixedDocument Import(Stream input)
        {
            using (var content = new MemoryStream())
            {
                input.CopyTo(content);
                return new RadFixedDocument { Content = content.ToArray() };
            }
        }
    }
}

namespace Telerik.Windows.Documents.Fixed.Print
{
    public class PrintSettings
    {
        public string DocumentName { get; set; }
        public bool UseDefaultPrinter { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadPdfViewer
    {
        public RadFixedDocument Document { get; set; }

        public void Print(PrintDialog printDialog, PrintSettings settings)
        {
            var job = printDialog.PrintQueue.AddJob(settings.DocumentName);
            using (var target = job.JobStream)
            {
                target.Write(Document.Content, 0, Document.Content.Length);
            }
        }
    }
}
