// Stand-in for the third-party PdfSharp.Xps.XpsConverter; it declares what DentalHelperLib uses of it.
namespace PdfSharp.Xps
{
    public class XpsConverter
    {
    }
}
