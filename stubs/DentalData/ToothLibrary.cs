// Stand-in for the host program's DentalData.ToothLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothLibrary
    {
        public string Name { get; set; }
        // Library lookup of the engine: plain stand-in, no library is loaded here.
        public static ToothLibrary FindToothLibraryByTooth(Tooth tooth) { return null; }
    }
}
