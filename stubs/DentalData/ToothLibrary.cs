// Stand-in for the host program's DentalData.ToothLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothLibrary
    {
        public static ToothLibrary FindToothLibraryByTooth(Tooth tooth) { return null; }
        public string Name { get; set; }
    }
}
