// Stand-in for the host program's DentalData.WebGLExporter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class WebGLExporter
    {
    }
}
