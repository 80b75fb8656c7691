// Stand-in for the host program's DentalData.ISystemIOProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface ISystemIOProvider
    {
        bool Exists(string fileName);
        void Delete(string fileName);
    }
}
