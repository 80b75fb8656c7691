using System;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// Interfaces for the ruler, to improve coordinates conversions and other behaviors of ruler-windows or ruler control parents
    /// </summary>
    public interface IConfigurableSpaceRuler
    {
        bool IsZSliderVisible { set; get; }

        bool IsConvertToAnnotationButtonEnabled { get; set; }

        /// <summary>
        /// TransformBackCoordinates is the reverse mapping, so a point sent through both returns to
        /// where it started.
        /// </summary>
        Func<Vec3, Vec3> TransformCoordinates { get; set; }
        Func<Vec3, Vec3> TransformBackCoordinates { get; set; }
        /// <summary>
        /// Supplies the box that bounds the Z slider range.
        /// </summary>
        Func<ABox3> GetSliderMinMaxBox { get; set; }

        Action<DentalBaseDotNet.TextObject, Vec3> SetTextObjectOffset { get; set; }
    }
}
