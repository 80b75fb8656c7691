/*
 * Holds the results of one ruler measurement (start, end and angle-center points, distance, angle
 * and density values) alongside the viewer objects drawn for it, keyed by role. Unset values stay
 * NaN. GetMeasurementInformation wraps a base record in density, distance and angle layers only
 * for the values that were set. The typed marker, arrow and text views are filtered live from the
 * single MeasurementViewerObjects dictionary, so they reflect whatever AddMeasurementViewerObject
 * has stored.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    public class SpaceRulerInformation
    {
        public static readonly List<MeasurementViewerObjectType> MarkersMeasurementViewerObjectType = new() { MeasurementViewerObjectType.StartMarker, MeasurementViewerObjectType.EndMarker, MeasurementViewerObjectType.AngleCenterMarker };
        public static readonly List<MeasurementViewerObjectType> ArrowsMeasurementViewerObjectType = new() { MeasurementViewerObjectType.DistanceMarker, MeasurementViewerObjectType.AngleMarkerToEnd, MeasurementViewerObjectType.AngleMarkerToStart };
        public static readonly List<MeasurementViewerObjectType> TextObjectsMeasurementViewerObjectType = new() { MeasurementViewerObjectType.StartTextObject, MeasurementViewerObjectType.EndTextObject, MeasurementViewerObjectType.AngleCenterTextObject };
        /// <summary>
        /// Maps each viewer object class to the roles it may fill; GetPairsOfType looks up
        /// typeof(T) here, so a T not listed throws KeyNotFoundException. DensitySampleSphere is in
        /// no list, so an object stored under it never appears in the Markers, Arrows or
        /// TextObjects views.
        /// </summary>
        public static readonly Dictionary<Type, List<MeasurementViewerObjectType>> MeasurementViewerObjectTypes = new() { { typeof(SphereObject), MarkersMeasurementViewerObjectType }, { typeof(ArrowObject), ArrowsMeasurementViewerObjectType }, { typeof(TextObject), TextObjectsMeasurementViewerObjectType } };

        public IEnumerable<KeyValuePair<MeasurementViewerObjectType, SphereObject>> MarkersWithTypes => GetPairsOfType<SphereObject>();
        public IEnumerable<SphereObject> Markers => MarkersWithTypes.Select(pair => pair.Value);

        public IEnumerable<KeyValuePair<MeasurementViewerObjectType, ArrowObject>> ArrowsWithTypes => GetPairsOfType<ArrowObject>();
        public IEnumerable<ArrowObject> Arrows => ArrowsWithTypes.Select(pair => pair.Value);

        public IEnumerable<KeyValuePair<MeasurementViewerObjectType, TextObject>> TextObjectsWithTypes => GetPairsOfType<TextObject>();
        public IEnumerable<TextObject> TextObjects => TextObjectsWithTypes.Select(pair => pair.Value);

        /// <summary>
        /// Filters by role rather than runtime type, so an object stored under one of T's roles but
        /// not of type T comes through with a null value from the as cast. The query is re-run on
        /// every enumeration.
        /// </summary>
        private IEnumerable<KeyValuePair<MeasurementViewerObjectType, T>> GetPairsOfType<T>() where T : ViewerObject =>
            MeasurementViewerObjects.Where(pair => MeasurementViewerObjectTypes[typeof(T)].Contains(pair.Key)).Select(pair => new KeyValuePair<MeasurementViewerObjectType, T>(pair.Key, pair.Value as T));

        /// <summary>
        /// NaN means "not measured"; GetMeasurementInformation tests these values to decide which
        /// layers to build.
        /// </summary>
        public Vec3 Start { get; set; } = Vec3.NaN;
        public Vec3 End { get; set; } = Vec3.NaN;
        public Vec3 AngleCenter { get; set; } = Vec3.NaN;
        public double Distance { get; set; } = double.NaN;
        public double Angle { get; set; } = double.NaN;

        public float AverageDensity { get; set; } = float.NaN;

        public double DensityMeasurementDiameter { get; set; } = double.NaN;

        public BaseMeasurementInformation GetMeasurementInformation()
        {
            // Without a start point there is no measurement at all, so callers must handle a null
            // result.
            if (Start.isNaN)
            {
                return null;
            }

            BaseMeasurementInformation measurementInformation = new(Start);

            if (!double.IsNaN(DensityMeasurementDiameter))
            {
                // AverageDensity is passed even if it is still NaN; only the diameter decides
                // whether the density layer is added.
                measurementInformation = new DensityMeasurementInformation(measurementInformation, AverageDensity, DensityMeasurementDiameter);
            }
            if (!End.isNaN && !double.IsNaN(Distance))
            {
                measurementInformation = new DistanceMeasurementInformation(measurementInformation, End, Distance);
            }
            // The angle layer needs a distance layer beneath it. For example, with Start,
            // AngleCenter and Angle set but End still NaN, the result stays a base or density
            // record and the angle is dropped.
            if (!AngleCenter.isNaN && !double.IsNaN(Angle) && measurementInformation is DistanceMeasurementInformation distanceMeasurementInformation)
            {
                measurementInformation = new AngleMeasurementInformation(distanceMeasurementInformation, AngleCenter, Angle);
            }
            return measurementInformation;
        }

        public enum MeasurementViewerObjectType
        {
            StartMarker,
            EndMarker,
            AngleCenterMarker,

            DensitySampleSphere,

            DistanceMarker,
            AngleMarkerToEnd,
            AngleMarkerToStart,

            StartTextObject,
            EndTextObject,
            AngleCenterTextObject
        }

        public Dictionary<MeasurementViewerObjectType, ViewerObject> MeasurementViewerObjects { get; } = new Dictionary<MeasurementViewerObjectType, ViewerObject>();
        public void AddMeasurementViewerObject(MeasurementViewerObjectType type, ViewerObject viewerObject)
        {
            if (viewerObject != null)
            {
                // Dictionary.Add throws ArgumentException if the role already holds an object,
                // while a null viewerObject is silently skipped.
                MeasurementViewerObjects.Add(type, viewerObject);
            }
        }

        public ViewerObject GetMeasurementViewerObjectOrNull(MeasurementViewerObjectType type)
        {
            if (MeasurementViewerObjects.TryGetValue(type, out ViewerObject value))
            {
                return value;
            }
            return null;
        }

        public ObjectPartInfo StartInfo { get; set; }
        public ObjectPartInfo EndInfo { get; set; }
        public ObjectPartInfo AngleCenterInfo { get; set; }
    }
}
