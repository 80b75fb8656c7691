using System;
using System.IO;
using System.IO.Packaging;
using System.Text;
using DentalData;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfSharp.WPFonts;
using PdfSharp.Xps;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class PdfExportTests
    {
        // PDFWriter draws its screenshot page text before AddXamlToPage converts the first XPS page;
        // PDFsharp refuses a new font resolver once a font was used, so the conversion must not set one.
        [Fact]
        public void XpsPageConvertsAfterAFontWasUsed()
        {
            string xps = Path.GetTempFileName(), pdf = Path.GetTempFileName();
            using (var package = Package.Open(xps, FileMode.Create))
            {
                Part(package, "/Doc.fdseq", "<FixedDocumentSequence xmlns=\"http://schemas.microsoft.com/xps/2005/06\"><DocumentReference Source=\"/Doc.fdoc\" /></FixedDocumentSequence>");
                Part(package, "/Doc.fdoc", "<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\"><PageContent Source=\"/1.fpage\" /></FixedDocument>");
                Part(package, "/1.fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"816\" Height=\"1056\"><Glyphs FontUri=\"/Font.ttf\" FontRenderingEmSize=\"16\" OriginX=\"96\" OriginY=\"96\" UnicodeString=\"Tooth 36\" Fill=\"#FF000000\" /></FixedPage>");
                using (var font = package.CreatePart(new Uri("/Font.ttf", UriKind.Relative), "application/vnd.ms-opentype").GetStream())
                    font.Write(FontDataHelper.SegoeWP, 0, FontDataHelper.SegoeWP.Length);
                package.CreateRelationship(new Uri("/Doc.fdseq", UriKind.Relative), TargetMode.Internal, "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation");
            }

            // PDFWriter reads the host's settings first (under Mono, the first static initialiser of
            // the host's libraries runs their module initialiser).
            _ = Config.ApplicationSettings.PDFSaveKeepWindowTopMost;
            XFontSource.GetOrCreateFrom(FontDataHelper.SegoeWPBold);
            XpsConverter.Convert(xps, pdf, 0);

            Assert.Equal(1, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
            Assert.Contains("/FontFile2", File.ReadAllText(pdf, Encoding.ASCII));
        }

        private static void Part(Package package, string name, string xml)
        {
            using (var stream = package.CreatePart(new Uri(name, UriKind.Relative), "text/xml").GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
