/*
 * Declares types nested in the implant planning view: a handler signature that receives the view
 * and a Vec3 center, plus two enums that select a projection target and a solid-critical display
 * mode.
 */
using System.Windows;
using System.Windows.Controls;
using FrameworkElement = System.Windows.FrameworkElement;
using Point = System.Windows.Point;
using Vec3 = DentalBaseDotNet.Vec3;
using System.Windows.Media.Media3D;
using Vec4 = DentalBaseDotNet.Vec4;
using System.Printing;
using DentalData;
using DentalBaseDotNet;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using System.Collections.Concurrent;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {
        /// <summary>
        /// The center comes as the library's Vec3, not the WPF Point3D aliased above.
        /// </summary>
        public delegate void OnSideScrollingDoneEventHandler(ImplantPlanningView sender, Vec3 oldCenter);

        /// <summary>
        /// The first member, NoProjection, is the value 0 and so the default for an unset field.
        /// </summary>
        public enum ProjectionOption
        {
            NoProjection,
            ProjectOntoMiddlePlaneOfDicomBlock,
            ProjectOntoCuttexturePlane,
            ChooseDependingOnDicomVisualizationMode
        }

        public enum SolidCriticalMode
        {
            RedBlue,
            Orange
        }
    }
}
