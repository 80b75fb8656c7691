// Stand-in for the third-party PdfSharp.Xps.XpsConverter (not served): a small working XPS to PDF converter.
// It reads the fixed pages of an XPS package (System.IO.Packaging) and draws them with PDFsharp 6.2.4: page size,
// canvases with their transforms, paths (abbreviated geometry syntax, solid fill and stroke), image brushes and
// glyph runs in the fonts embedded in the package. Gradients are drawn in their first colour; clips, opacity masks
// and visual brushes are not drawn. Its font resolver is installed when this assembly loads, before PDFsharp uses a
// font (PDFsharp refuses a new resolver after that); each conversion only adds its embedded fonts to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
    public class XpsConverter
    {
        private const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        private static readonly XNamespace Xps = "http://schemas.microsoft.com/xps/2005/06";
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Converts the document with the given index of the XPS file's document sequence into a PDF file.
        /// </summary>
        public static void Convert(string xpsFilename, string pdfFilename, int docIndex)
        {
            using (var package = Package.Open(xpsFilename, FileMode.Open, FileAccess.Read))
            using (var pdf = new PdfDocument())
            {
                var converter = new XpsConverter(package);
                foreach (Uri pageUri in converter.PageUris(docIndex))
                    converter.AddPage(pdf, pageUri);
                pdf.Save(pdfFilename);
            }
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InstallFontResolver()
        {
            GlobalFontSettings.FontResolver = EmbeddedFonts.Instance;
        }

        private readonly Package _package;
        private Dictionary<string, XElement> _resources;

        private XpsConverter(Package package)
        {
            _package = package;
        }

        private XDocument Load(Uri partUri)
        {
            using (var stream = _package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
                return XDocument.Load(stream);
        }

        private static Uri Resolve(Uri partUri, string source)
        {
            return PackUriHelper.ResolvePartUri(partUri, new Uri(source, UriKind.Relative));
        }

        private IEnumerable<Uri> PageUris(int docIndex)
        {
            var rel = _package.GetRelationshipsByType(FixedRepresentation).First();
            Uri sequenceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
            var references = Load(sequenceUri).Root.Elements(Xps + "DocumentReference").ToList();
            Uri documentUri = Resolve(sequenceUri, (string)references[docIndex].Attribute("Source"));
            return Load(documentUri).Root.Elements(Xps + "PageContent").Select(p => Resolve(documentUri, (string)p.Attribute("Source"))).ToList();
        }

        private void AddPage(PdfDocument pdf, Uri pageUri)
        {
            XElement fixedPage = Load(pageUri).Root;
            PdfPage page = pdf.AddPage();
            // XPS measures in 1/96 inch, PDF in 1/72 inch.
            page.Width = XUnit.FromPoint(Number(fixedPage, "Width", 816) * 0.75);
            page.Height = XUnit.FromPoint(Number(fixedPage, "Height", 1056) * 0.75);
            _resources = fixedPage.Descendants().Where(e => e.Attribute(Xaml + "Key") != null)
                .GroupBy(e => (string)e.Attribute(Xaml + "Key")).ToDictionary(g => g.Key, g => g.First());
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                gfx.ScaleTransform(0.75);
                DrawChildren(gfx, fixedPage, pageUri);
            }
        }

        private void DrawChildren(XGraphics gfx, XElement parent, Uri pageUri)
        {
            foreach (XElement element in parent.Elements())
            {
                string name = element.Name.LocalName;
                // Only Canvas, Path and Glyphs elements are drawn, and the Opacity attribute of
                // each is not read, so a half-transparent canvas, path or glyph run comes out
                // opaque; PDFsharp's own XPS converter applies that opacity.
                if (name != "Canvas" && name != "Path" && name != "Glyphs")
                    continue;
                XGraphicsState state = gfx.Save();
                XMatrix? transform = Transform(element);
                if (transform.HasValue)
                    gfx.MultiplyTransform(transform.Value);
                if (name == "Canvas")
                    DrawChildren(gfx, element, pageUri);
                else if (name == "Path")
                    DrawPath(gfx, element, pageUri);
                else
                    DrawGlyphs(gfx, element, pageUri);
                gfx.Restore(state);
            }
        }

        private XMatrix? Transform(XElement element)
        {
            string matrix = Property(element, "RenderTransform", "Matrix");
            if (matrix == null)
                return null;
            double[] m = Numbers(matrix);
            return new XMatrix(m[0], m[1], m[2], m[3], m[4], m[5]);
        }

        /// <summary>
        /// An attribute, a property element (e.g. Path.Fill) or a static resource, as the element
        /// that holds the value, or null.
        /// </summary>
        private XElement PropertyElement(XElement element, string property)
        {
            string value = (string)element.Attribute(property);
            if (value != null && value.StartsWith("{StaticResource"))
            {
                string key = value.Substring("{StaticResource".Length).TrimEnd('}').Trim();
                return _resources.TryGetValue(key, out XElement resource) ? resource : null;
            }
            return element.Element(element.Name + "." + property)?.Elements().FirstOrDefault();
        }

        private string Property(XElement element, string property, string valueAttribute)
        {
            string value = (string)element.Attribute(property);
            if (value != null && !value.StartsWith("{"))
                return value;
            return (string)PropertyElement(element, property)?.Attribute(valueAttribute);
        }

        private void DrawPath(XGraphics gfx, XElement path, Uri pageUri)
        {
            // Only a Figures string is read, either as the Data attribute or on the element that
            // Path.Data holds. A PathGeometry built from PathFigure child elements gives null
            // here, so the path is skipped, whereas PDFsharp's XPS converter also draws such
            // figures.
            string data = Property(path, "Data", "Figures");
            if (data == null)
                return;
            XGraphicsPath geometry = Geometry(data);
            XElement fillElement = PropertyElement(path, "Fill");
            if (fillElement != null && fillElement.Name.LocalName == "ImageBrush")
            {
                DrawImageBrush(gfx, fillElement, pageUri);
            }
            else
            {
                XBrush fill = Brush(path, "Fill");
                if (fill != null)
                    gfx.DrawPath(fill, geometry);
            }
            XBrush stroke = Brush(path, "Stroke");
            // The pen takes only the colour and StrokeThickness (default 1). StrokeDashArray,
            // StrokeLineJoin, the caps and StrokeMiterLimit are ignored, so dashed outlines come
            // out solid, unlike PDFsharp's XPS converter, which carries these pen settings over.
            if (stroke is XSolidBrush strokeBrush)
                gfx.DrawPath(new XPen(strokeBrush.Color, Number(path, "StrokeThickness", 1)), geometry);
        }

        private void DrawImageBrush(XGraphics gfx, XElement brush, Uri pageUri)
        {
            string source = (string)brush.Attribute("ImageSource");
            double[] viewport = Numbers((string)brush.Attribute("Viewport"));
            if (source == null || viewport.Length < 4)
                return;
            var stream = new MemoryStream();
            using (var part = _package.GetPart(Resolve(pageUri, source)).GetStream(FileMode.Open, FileAccess.Read))
                part.CopyTo(stream);
            stream.Position = 0;
            XGraphicsState state = gfx.Save();
            XMatrix? transform = Transform(brush);
            if (transform.HasValue)
                gfx.MultiplyTransform(transform.Value);
            // The image is drawn once, stretched into the Viewport under the brush's transform.
            // Viewbox, TileMode and the path's outline are not used, so the image is neither
            // cropped, tiled nor clipped to the path, whereas PDFsharp's XPS converter fills the
            // path's shape with the image brush.
            gfx.DrawImage(XImage.FromStream(stream), new XRect(viewport[0], viewport[1], viewport[2], viewport[3]));
            gfx.Restore(state);
        }

        private void DrawGlyphs(XGraphics gfx, XElement glyphs, Uri pageUri)
        {
            string text = (string)glyphs.Attribute("UnicodeString");
            string fontUri = (string)glyphs.Attribute("FontUri");
            XBrush fill = Brush(glyphs, "Fill");
            if (string.IsNullOrEmpty(text) || fontUri == null || fill == null)
                return;
            // "{}" escapes a string that starts with a brace.
            if (text.StartsWith("{}"))
                text = text.Substring(2);
            string family = EmbeddedFonts.Register(_package, Resolve(pageUri, fontUri));
            var font = new XFont(family, Number(glyphs, "FontRenderingEmSize", 12));
            // The string is laid out from the origin with the font's own advance widths. Indices,
            // BidiLevel and StyleSimulations are ignored, so spacing or glyph choices set there
            // are lost, whereas PDFsharp's XPS converter reads the Indices.
            gfx.DrawString(text, font, fill, new XPoint(Number(glyphs, "OriginX", 0), Number(glyphs, "OriginY", 0)));
        }

        private XBrush Brush(XElement element, string property)
        {
            string color = (string)element.Attribute(property);
            if (color == null || color.StartsWith("{"))
            {
                XElement brush = PropertyElement(element, property);
                color = (string)brush?.Attribute("Color") ?? (string)brush?.Descendants().FirstOrDefault(e => e.Attribute("Color") != null)?.Attribute("Color");
            }
            return color == null ? null : new XSolidBrush(Color(color));
        }

        private static XColor Color(string text)
        {
            if (text.StartsWith("sc#"))
            {
                double[] c = Numbers(text.Substring(3));
                return c.Length == 4 ? XColor.FromArgb((int)(c[0] * 255), Linear(c[1]), Linear(c[2]), Linear(c[3])) : XColor.FromArgb(255, Linear(c[0]), Linear(c[1]), Linear(c[2]));
            }
            string hex = text.TrimStart('#');
            if (hex.Length == 6)
                hex = "FF" + hex;
            uint argb = uint.Parse(hex, NumberStyles.HexNumber, Inv);
            return XColor.FromArgb((int)(argb >> 24), (int)((argb >> 16) & 0xFF), (int)((argb >> 8) & 0xFF), (int)(argb & 0xFF));
        }

        private static int Linear(double scRgb)
        {
            double s = scRgb <= 0.0031308 ? scRgb * 12.92 : 1.055 * Math.Pow(scRgb, 1 / 2.4) - 0.055;
            return (int)Math.Round(Math.Max(0, Math.Min(1, s)) * 255);
        }

        private static double Number(XElement element, string attribute, double fallback)
        {
            string value = (string)element.Attribute(attribute);
            return value == null ? fallback : double.Parse(value, Inv);
        }

        private static double[] Numbers(string text)
        {
            if (text == null)
                return new double[0];
            return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, Inv)).ToArray();
        }

        /// <summary>
        /// Parses the abbreviated geometry syntax: F, M, L, H, V, C, Q, S, A (as a line), Z, absolute and relative.
        /// </summary>
        private static XGraphicsPath Geometry(string data)
        {
            var path = new XGraphicsPath();
            var tokens = new List<string>();
            var number = new System.Text.StringBuilder();
            foreach (char ch in data)
            {
                bool exponentSign = (ch == '-' || ch == '+') && number.Length > 0 && (number[number.Length - 1] == 'E' || number[number.Length - 1] == 'e');
                if (char.IsLetter(ch) && ch != 'E' && ch != 'e')
                {
                    Flush(number, tokens);
                    tokens.Add(ch.ToString());
                }
                else if (ch == ',' || char.IsWhiteSpace(ch) || ((ch == '-' || ch == '+') && !exponentSign))
                {
                    Flush(number, tokens);
                    if (ch == '-' || ch == '+')
                        number.Append(ch);
                }
                else
                {
                    number.Append(ch);
                }
            }
            Flush(number, tokens);

            int i = 0;
            char command = 'M';
            var current = new XPoint();
            var start = new XPoint();
            var lastControl = new XPoint();
            double Next() => double.Parse(tokens[i++], Inv);
            XPoint NextPoint(bool relative) { var p = new XPoint(Next(), Next()); return relative ? new XPoint(p.X + current.X, p.Y + current.Y) : p; }
            while (i < tokens.Count)
            {
                if (char.IsLetter(tokens[i][0]))
                    command = tokens[i++][0];
                bool rel = char.IsLower(command);
                switch (char.ToUpper(command))
                {
                    case 'F':
                        path.FillMode = Next() == 1 ? XFillMode.Winding : XFillMode.Alternate;
                        break;
                    case 'M':
                        path.StartFigure();
                        current = start = NextPoint(rel);
                        command = rel ? 'l' : 'L';
                        break;
                    case 'L':
                        var to = NextPoint(rel);
                        path.AddLine(current, to);
                        current = to;
                        break;
                    case 'H':
                        var h = new XPoint(Next() + (rel ? current.X : 0), current.Y);
                        path.AddLine(current, h);
                        current = h;
                        break;
                    case 'V':
                        var v = new XPoint(current.X, Next() + (rel ? current.Y : 0));
                        path.AddLine(current, v);
                        current = v;
                        break;
                    case 'C':
                        var c1 = NextPoint(rel); var c2 = NextPoint(rel); var c3 = NextPoint(rel);
                        path.AddBezier(current, c1, c2, c3);
                        lastControl = c2; current = c3;
                        break;
                    case 'S':
                        var s1 = new XPoint(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y);
                        var s2 = NextPoint(rel); var s3 = NextPoint(rel);
                        path.AddBezier(current, s1, s2, s3);
                        lastControl = s2; current = s3;
                        break;
                    case 'Q':
                        var q1 = NextPoint(rel); var q2 = NextPoint(rel);
                        path.AddBezier(current, new XPoint(current.X + 2.0 / 3 * (q1.X - current.X), current.Y + 2.0 / 3 * (q1.Y - current.Y)),
                            new XPoint(q2.X + 2.0 / 3 * (q1.X - q2.X), q2.Y + 2.0 / 3 * (q1.Y - q2.Y)), q2);
                        current = q2;
                        break;
                    case 'A':
                        i += 5;
                        var a = NextPoint(rel);
                        path.AddLine(current, a);
                        current = a;
                        break;
                    case 'Z':
                        path.CloseFigure();
                        current = start;
                        break;
                    default:
                        i++;
                        break;
                }
            }
            return path;
        }

        private static void Flush(System.Text.StringBuilder number, List<string> tokens)
        {
            if (number.Length > 0 && number.ToString() != "-" && number.ToString() != "+")
                tokens.Add(number.ToString());
            number.Clear();
        }

        /// <summary>
        /// Serves the fonts embedded in XPS packages to PDFsharp, each under its own family name, and
        /// hands every other family on to the system fonts. Obfuscated fonts (.odttf) are restored as
        /// the XPS specification describes: the first 32 bytes are XORed with the GUID of the part name.
        /// </summary>
        private class EmbeddedFonts : IFontResolver
        {
            public static readonly EmbeddedFonts Instance = new EmbeddedFonts();
            private readonly Dictionary<string, byte[]> _fonts = new Dictionary<string, byte[]>();

            public static string Register(Package package, Uri fontUri)
            {
                string name = Path.GetFileNameWithoutExtension(fontUri.OriginalString);
                string family = "XPS " + name;
                lock (Instance._fonts)
                {
                    if (!Instance._fonts.ContainsKey(family))
                    {
                        var data = new MemoryStream();
                        using (var stream = package.GetPart(fontUri).GetStream(FileMode.Open, FileAccess.Read))
                            stream.CopyTo(data);
                        byte[] font = data.ToArray();
                        if (fontUri.OriginalString.EndsWith(".odttf", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(name, out Guid guid))
                        {
                            string hex = guid.ToString("N");
                            for (int i = 0; i < 32 && i < font.Length; i++)
                                font[i] ^= System.Convert.ToByte(hex.Substring((15 - i % 16) * 2, 2), 16);
                        }
                        Instance._fonts[family] = font;
                    }
                }
                return family;
            }

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                lock (_fonts)
                {
                    if (_fonts.ContainsKey(familyName))
                        return new FontResolverInfo(familyName);
                }
                return PlatformFontResolver.ResolveTypeface(familyName, bold, italic);
            }

            public byte[] GetFont(string faceName)
            {
                lock (_fonts)
                {
                    if (_fonts.TryGetValue(faceName, out byte[] font))
                        return font;
                }
                // The system fonts' faces reach PDFsharp without this method.
                return null;
            }
        }
    }
}
