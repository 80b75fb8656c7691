// Stand-in for the host program's DentalData.IJaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IJaw
    {
        bool NeedSaveScene { get; set; }
    }
}
