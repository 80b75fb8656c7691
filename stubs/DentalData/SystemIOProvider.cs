// Stand-in for the host program's DentalData.SystemIOProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SystemIOProvider : ISystemIOProvider
    {
        public bool Exists(string fileName) { return System.IO.File.Exists(fileName); }
        public void Delete(string fileName) { System.IO.File.Delete(fileName); }
    }
}
