// Stand-in for the host program's DentalData.JawMovementFileFormats.AD.JawMovementPath; it declares what DentalHelperLib uses of it.
namespace DentalData.JawMovementFileFormats.AD
{
    public class JawMovementPath
    {
        // The movement data the path was made from (an ADMovement for AD files).
        public object JawMovementPathDataSource { get; set; }
        // Tracking the named point along the movement is engine work: plain stand-in, no path.
        public System.Collections.Generic.List<DentalBaseDotNet.Vec3> CalculateTrackedPath(string pointName, bool normalize, bool interpolated) { return null; }
    }
}
