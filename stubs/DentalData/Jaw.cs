// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Jaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }
    }
}
