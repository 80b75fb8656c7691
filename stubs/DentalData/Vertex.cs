// Stand-in for the host program's DentalData.Vertex; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Vertex
    {
    }
}
