using DentalBaseDotNet;
using System.Drawing;
using System.Windows.Threading;

namespace DentalHelperLib
{
    /// <summary>
    /// Class for storing the entry and exit point of an implant that will be used for the geometry visualization.
    /// </summary>
    public class ImplantDirection
    {
        /// <summary>
        /// The only constructor assigns all three fields, so the White and NaN initial values never
        /// survive construction.
        /// </summary>
        public ImplantDirection(Vec3 start, Vec3 end, System.Drawing.Color directionColor)
        {
            Start = start;
            End = end;
            DirectionColor = directionColor;
        }

        /// <summary>
        /// Color of the direction
        /// </summary>
        public Color DirectionColor = System.Drawing.Color.White;

        /// <summary>
        /// Implant entry point
        /// </summary>
        public Vec3 Start = Vec3.NaN;

        /// <summary>
        /// Implant exit point
        /// </summary>
        public Vec3 End = Vec3.NaN;
    }
}
