// Stand-in for the third-party PdfSharp.Pdf.Annotations.Pdf3DAnnotation; it declares what DentalHelperLib uses of it.
namespace PdfSharp.Pdf.Annotations
{
    public class Pdf3DAnnotation
    {
        public class Pdf3DViewDict { }
    }
}
