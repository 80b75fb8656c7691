// Stand-in for the host program's PDFWriter.Settings; it declares what DentalHelperLib uses of it.
namespace PDFWriter
{
    public class Settings
    {
    }
}
