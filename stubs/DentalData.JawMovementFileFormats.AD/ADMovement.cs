// Stand-in for the host program's DentalData.JawMovementFileFormats.AD.ADMovement; it declares what DentalHelperLib uses of it.
namespace DentalData.JawMovementFileFormats.AD
{
    public class ADMovement
    {
        public System.Collections.Generic.List<ADMovementEntry> Path { get; set; }
    }
}
