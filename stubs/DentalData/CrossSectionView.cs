// Stand-in for the host program's DentalData.CrossSectionView; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum CrossSectionView
    {
        Top
    }
}
