// Stand-in for the host program's DentalData.MouthPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class MouthPart : ToothPart
    {

    }
}
