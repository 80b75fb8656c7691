// Stand-in for the host program's DentalData.IJawMovementControl; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class IJawMovementControl
    {
        public delegate void ApplyJawMovementStepEventHandler(IJawMovementControl ctrl, bool isStarting, int targetPosition);
        public delegate void JawMovementControlLaunchedOrFinishedEventHandler(IJawMovementControl ctrl, bool isLaunchedOrFinished);
        public static event ApplyJawMovementStepEventHandler ApplyJawMovementStepEvent;
        public static event JawMovementControlLaunchedOrFinishedEventHandler JawMovementControlLaunchedOrFinishedEvent;
    }
}
