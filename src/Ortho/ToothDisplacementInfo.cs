/*
 * Holds per-tooth displacement values and groups them into labelled layers for a tooth report.
 * ToothDisplacementInfo ties one ToothDisplacement to its Tooth. ToothDisplacementInfoInLayer
 * wraps a list of these with a label, which is either given directly or built from an
 * IntermediateStep's name and times.
 */
using DentalData;

using System;
using System.Collections.Generic;

namespace DentalHelperLib.Ortho
{
    public struct ToothDisplacement
    {
        public static readonly ToothDisplacement Default = new ToothDisplacement()
        {
            Rotation = 0,
            Angulation = 0,
            Inclination = 0,
            MesialMovement = 0,
            BuccalMovement = 0,
            ExtrusionMovement = 0,
            ToothNumber = 0,
            ToothNumberForDisplay = null
        };

        public double Rotation { get; set; }
        public double Angulation { get; set; }
        public double Inclination { get; set; }
        public double MesialMovement { get; set; }
        public double BuccalMovement { get; set; }
        public double ExtrusionMovement { get; set; }
        public int ToothNumber { get; set; }
        public string ToothNumberForDisplay { get; set; }
    }

    /// <summary>
    /// Pairs a <see cref="ToothDisplacement"/> with the tooth it belongs to.
    /// </summary>
    public class ToothDisplacementInfo
    {
        /// <summary>
        /// Tooth is fixed at construction. Because ToothDisplacement is a struct, changing one of
        /// its values means assigning a whole new Displacement.
        /// </summary>
        public Tooth Tooth { get; private set; }
        public ToothDisplacement Displacement { get; set; }

        public ToothDisplacementInfo(Tooth tooth, ToothDisplacement td)
        {
            Tooth = tooth;
            Displacement = td;
        }
    }

    public class ToothDisplacementInfoInLayer
    {
        public string LayerName { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public string NameForDisplay { get; set; }

        public List<ToothDisplacementInfo> Infos { get; set; }

        /// <summary>
        /// Leaves both times and NameForDisplay null; only the layer name and the list are set.
        /// </summary>
        public ToothDisplacementInfoInLayer(string name, List<ToothDisplacementInfo> infos)
        {
            LayerName = name;
            Infos = infos;
        }
        /// <summary>
        /// Times are converted to local time only when set and later than DateTime.MinValue, and a
        /// modified time equal to the creation time is dropped. The not-modified format is used
        /// when no modified time remains or it is not after creation. For example, created 10:00
        /// and modified 10:00 gives that format with "?" for modified, while created 10:00 and
        /// modified 11:00 uses the normal format.
        /// </summary>
        public ToothDisplacementInfoInLayer(IntermediateStep step, List<ToothDisplacementInfo> infos)
        {
            NameForDisplay = step.NameForDisplay;
            Infos = infos;

            if (step.CreationTime.HasValue && step.CreationTime.Value > DateTime.MinValue)
            {
                CreationTime = step.CreationTime.Value.ToLocalTime();
            }
            if (step.LastModifiedTime.HasValue && step.LastModifiedTime.Value > DateTime.MinValue)
            {
                LastModifiedTime = step.LastModifiedTime.Value.ToLocalTime();
                // if its the same as creation time, delete it again to reduce noise and make things more readable
                if (LastModifiedTime == CreationTime)
                    LastModifiedTime = null;
            }

            if (LastModifiedTime == null || LastModifiedTime <= DateTime.MinValue || (CreationTime ?? DateTime.MinValue) >= LastModifiedTime.Value)
            {
                LayerName = DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothReportLayerNameNotModified", NameForDisplay, CreationTime?.ToString() ?? "?", LastModifiedTime?.ToString() ?? "?");
            }
            else
            {
                LayerName = DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothReportLayerName", NameForDisplay, CreationTime?.ToString() ?? "?", LastModifiedTime?.ToString() ?? "?");
            }
        }
    }
}
