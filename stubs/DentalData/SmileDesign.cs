// Stand-in for the host program's DentalData.SmileDesign; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SmileDesign
    {
        public static class Helpers
        {
            [System.Serializable]
            public class Helper : ToothPart { }
            [System.Serializable]
            public class HelperNew : ToothPart { }
        }
    }
}
