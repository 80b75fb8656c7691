using System.Drawing;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// A class to store the direction of the implant during planning.
    /// </summary>
    public class ImplantDirection
    {
        /// <summary>
        /// The color of the direction indicator
        /// </summary>
        public Color DirectionColor = Color.White;
    
        /// <summary>
        /// Start of the direction indicator.
        /// </summary>
        public Vec3 Start = Vec3.NaN;
    
        /// <summary>
        /// End of the direction indicator.
        /// </summary>
        public Vec3 End = Vec3.NaN;
    
        /// <summary>
        /// Creates an instance of ImplantDirection
        /// </summary>
        /// <param name="start">The start of the direction</param>
        /// <param name="end">The end of the direction</param>
        /// <param name="directionColor">The color of the direction</param>
        public ImplantDirection(Vec3 start, Vec3 end, Color directionColor)
        {
            // Values are stored as given; the start and end are not checked here, so they may
            // still be NaN.
            Start = start;
            End = end;
            DirectionColor = directionColor;
        }

    }
}
