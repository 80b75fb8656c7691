// Stand-in for the host program's DentalData.ColorDefinition; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ColorDefinition
    {
        public string Type { get; set; }

        public string Color { get; set; }

        public float Opacity { get; set; }
    }
}
