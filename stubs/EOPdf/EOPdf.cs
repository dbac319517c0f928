// Stand-in for EO.Pdf, an HTML-to-PDF renderer with a licence check, which cannot be had here.
// Runtime.AddLicense refuses every key, as an invalid key is refused, so no conversion runs; the
// other members exist only so that ProjBasePage compiles.
using System;
using System.Drawing;
using System.IO;

namespace EO.Pdf
{
    public static class Runtime
    {
        public static void AddLicense(string license)
        {
            throw new InvalidOperationException("EO.Pdf license key is invalid.");
        }
    }

    public class PdfDocument
    {
        public void Save(Stream stream)
        {
            throw new NotSupportedException();
        }
    }

    public class HtmlToPdfOptions
    {
        public RectangleF OutputArea { get; set; }
        public SizeF PageSize { get; set; }
        public bool NoCache { get; set; }
        public bool NoLink { get; set; }
    }

    public static class HtmlToPdf
    {
        public static HtmlToPdfOptions Options = new HtmlToPdfOptions();

        public static void ConvertUrl(string url, PdfDocument doc)
        {
            throw new NotSupportedException();
        }

        public static void ConvertHtml(string html, PdfDocument doc)
        {
            throw new NotSupportedException();
        }
    }

    public static class PdfPageSizes
    {
        public static readonly SizeF A4 = new SizeF(8.27f, 11.69f);
    }
}
