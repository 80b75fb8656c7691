// Stand-in for the PdfSharp.Pdf.Annotations.Pdf3DAnnotation of a patched PDFsharp (PDFsharp 6.2.4 has no 3D annotation):
// a small working 3D annotation (PDF 1.6, ISO 32000-1 section 13.6) built on PDFsharp's annotation and dictionary types.
// It carries the U3D stream, the predefined views and the 2D appearance shown while the 3D content is not active.
using System.Reflection;
using PdfSharp.Drawing;

namespace PdfSharp.Pdf.Annotations
{
    public class Pdf3DAnnotation : PdfAnnotation
    {
        private readonly PdfDictionary _stream3D;
        private readonly PdfArray _views;

        public Pdf3DAnnotation(PdfDocument document) : base(document)
        {
            Elements.SetName(Keys.Subtype, "/3D");

            _stream3D = new PdfDictionary(document);
            _stream3D.Elements.SetName("/Type", "/3D");
            _stream3D.Elements.SetName("/Subtype", "/U3D");
            _views = new PdfArray(document);
            _stream3D.Elements["/VA"] = _views;
            document.Internals.AddObject(_stream3D);
            Elements.SetReference("/3DD", _stream3D);

            // The 3D content is activated when the page becomes visible.
            var activation = new PdfDictionary(document);
            activation.Elements.SetName("/A", "/PV");
            Elements["/3DA"] = activation;
        }

        /// <summary>
        /// The U3D data of the 3D stream.
        /// </summary>
        public byte[] U3Ddata
        {
            get { return _stream3D.Stream?.Value; }
            set
            {
                if (_stream3D.Stream == null)
                    _stream3D.CreateStream(value);
                else
                    _stream3D.Stream.Value = value;
            }
        }

        /// <summary>
        /// The form drawn as the annotation's normal appearance (/AP /N).
        /// </summary>
        public XForm NormalAppearance
        {
            get { return _normalAppearance; }
            set
            {
                _normalAppearance = value;
                value.DrawingFinished();
                // PDFsharp keeps the form's PDF object internal; it is the XObject the appearance
                // refers to.
                var pdfForm = (PdfObject)typeof(XForm).GetProperty("PdfForm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(value);
                if (!pdfForm.IsIndirect)
                    Owner.Internals.AddObject(pdfForm);
                var appearance = new PdfDictionary(Owner);
                appearance.Elements.SetReference("/N", pdfForm);
                Elements["/AP"] = appearance;
            }
        }
        private XForm _normalAppearance;

        /// <summary>
        /// Adds a predefined view; the first view added is the default view (/3DV).
        /// </summary>
        public void AddViewDict(Pdf3DViewDict view)
        {
            Owner.Internals.AddObject(view);
            _views.Elements.Add(view.Reference);
            if (_views.Elements.Count == 1)
                Elements.SetReference("/3DV", view);
        }

        /// <summary>
        /// A 3D view dictionary (/Type /3DView): name, camera-to-world matrix, centre of orbit,
        /// projection and background.
        /// </summary>
        public class Pdf3DViewDict : PdfDictionary
        {
            public Pdf3DViewDict(string name, float[] cameraToWorld)
            {
                Elements.SetName("/Type", "/3DView");
                Elements["/XN"] = new PdfString(name ?? string.Empty);
                Elements.SetName("/MS", "/M");
                var matrix = new PdfArray();
                foreach (float value in cameraToWorld)
                    matrix.Elements.Add(new PdfReal(value));
                Elements["/C2W"] = matrix;
            }

            public float CenterOfOrbit
            {
                get { return (float)Elements.GetReal("/CO"); }
                set { Elements.SetReal("/CO", value); }
            }

            /// <summary>
            /// Orthographic projection with the given scale (/P &lt;&lt; /Subtype /O /OS scale &gt;&gt;).
            /// </summary>
            public void OrthographicProjection(float scale)
            {
                var projection = new PdfDictionary();
                projection.Elements.SetName("/Subtype", "/O");
                projection.Elements.SetReal("/OS", scale);
                Elements["/P"] = projection;
            }

            /// <summary>
            /// Background colour of the view (/BG &lt;&lt; /Type /3DBG /C [r g b] &gt;&gt;), components 0..1.
            /// </summary>
            public void Background(float r, float g, float b)
            {
                var background = new PdfDictionary();
                background.Elements.SetName("/Type", "/3DBG");
                background.Elements["/C"] = new PdfArray(null, new PdfReal(r), new PdfReal(g), new PdfReal(b));
                Elements["/BG"] = background;
            }
        }
    }
}
