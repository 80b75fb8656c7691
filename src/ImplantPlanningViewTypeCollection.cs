/*
 * Supplies named, ordered sets of implant planning view types as a List subclass, one static
 * property per set. Each property getter builds a brand-new collection on every read, so a caller
 * may add to or remove from the result without affecting any other caller or later read. Most sets
 * are fixed literals, and a few compose others, such as SplineDependent extending SplineAttached.
 * Two sets are computed at read time: CurrentlyOpen from the views ImplantPlanningHelper reports
 * as opened, and All from the enum values except MainViewer. Nothing removes duplicates, and
 * element order is the order in which the values were passed in.
 */
using DentalConfig;
using System.Collections.Generic;

namespace DentalHelperLib
{
    public class ImplantPlanningViewTypeCollection : List<ImplantPlanningViewType>
    {
        public ImplantPlanningViewTypeCollection() { }

        /// <summary>
        /// Copies the given types in argument order. An explicitly passed null array yields an
        /// empty collection instead of reaching AddRange, which throws on null. A call with no
        /// arguments binds to the parameterless constructor instead of this one.
        /// </summary>
        public ImplantPlanningViewTypeCollection(params ImplantPlanningViewType[] types)
        {
            if (types != null)
            {
                AddRange(types);
            }
        }
        #region Fields

        /// <summary>
        /// Snapshot of the view types of the opened views at the moment of reading, in the order
        /// ImplantPlanningHelper enumerates them. Opening or closing views later does not change a
        /// collection already returned.
        /// </summary>
        public static ImplantPlanningViewTypeCollection CurrentlyOpen
        {
            get
            {
                var arr = new ImplantPlanningViewTypeCollection();
                // No de-duplication takes place: if two opened views share a type, that type
                // appears twice.
                foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    arr.Add(view.ImplantPlanningViewType);
                }
                return arr;
            }
        }
        /// <summary>
        /// A fresh empty collection per read, so adding to it never leaks into later reads of None.
        /// </summary>
        public static ImplantPlanningViewTypeCollection None { get { return new ImplantPlanningViewTypeCollection(); } }
        /// <summary>
        /// Holds each value that ListUtils.GetEnumValues yields for the enum except MainViewer, in
        /// the order it yields them. Any other value it yields is included without further edits
        /// here.
        /// </summary>
        public static ImplantPlanningViewTypeCollection All
        {
            get
            {
                ImplantPlanningViewTypeCollection arr = new ImplantPlanningViewTypeCollection();
                foreach (var type in ListUtils.GetEnumValues<ImplantPlanningViewType>())
                {
                    if (type != ImplantPlanningViewType.MainViewer)
                    {
                        arr.Add(type);
                    }
                }
                return arr;
            }
        }
        /// <summary>
        /// Panorama, SplineCut, SplineTangent: the same values in the same order as
        /// ImplantPositioningProcessorDefaultAdding. Each is built from its own literal, so editing
        /// one does not change the other.
        /// </summary>
        public static ImplantPlanningViewTypeCollection Default { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent); } }
        /// <summary>
        /// Top, Side, Front, matching DefaultDirectionalViewTypes and DirectionAligned element for
        /// element. The three literals are independent of each other.
        /// </summary>
        public static ImplantPlanningViewTypeCollection JawPlaneProcessorDefault { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.Side, ImplantPlanningViewType.Front); } }
        public static ImplantPlanningViewTypeCollection JawRidgeDefinitionProcessorDefault { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.Top); } }
        public static ImplantPlanningViewTypeCollection InspectionModeDefault { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.Front, ImplantPlanningViewType.Panorama, ImplantPlanningViewType.SplineCut); } }
        public static ImplantPlanningViewTypeCollection MandibularCanalDefinitionProcessorDefault { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.SplineCut); } }
        public static ImplantPlanningViewTypeCollection ImplantPositioningProcessorDefaultAdding { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent); } }
        public static ImplantPlanningViewTypeCollection AnchorPinProcessorPosition { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.ImplantCrossSection); } }
        public static ImplantPlanningViewTypeCollection AnchorPinProcessorNoAnchorFocused { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineCut); } }

        /// <summary>
        /// Delegates to SplineDependent, so it reads SplineCut, SplineTangent, Panorama. It follows
        /// any change made to SplineDependent or SplineAttached.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ChangeImplantTypeProcessorControlWithJawRidgeDefined { get { return SplineDependent; } }
        /// <summary>
        /// Holds the same three types as JawPlaneProcessorDefault but ordered Front, Top, Side.
        /// Code that depends on element order sees the two as different.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ChangeImplantTypeProcessorControlWithJawPlaneDefined { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Front, ImplantPlanningViewType.Top, ImplantPlanningViewType.Side); } }

        /// <summary>
        /// The views of the template placement preset: those of the adding preset, which it
        /// shares arrangement, focus and settings with.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ImplantPositioningProcessoTemplatePlacement { get { return ImplantPositioningProcessorDefaultAdding; } }
        /// <summary>
        /// Panorama plus ImplantCrossSection and ImplantAxial, in that order.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ImplantPositioningProcessorDefaultPositioning { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantAxial); } }
        public static ImplantPlanningViewTypeCollection DefaultDirectionalViewTypes { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.Side, ImplantPlanningViewType.Front); } }
        /// <summary>
        /// Seven types. Panorama, the only member of Panoramics, is absent here.
        /// </summary>
        public static ImplantPlanningViewTypeCollection AllExceptPanoramics { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantAxial); } }
        public static ImplantPlanningViewTypeCollection ImplantPositioningAllowed { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.SplineCut); } }
        public static ImplantPlanningViewTypeCollection NerveDefinitionAllowed { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.Panorama, ImplantPlanningViewType.Custom); } }
        public static ImplantPlanningViewTypeCollection Panoramics { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama); } }

        public static ImplantPlanningViewTypeCollection SplineDependent{get{
            // The Add below is harmless only because SplineAttached returns a new collection on
            // every read. If it returned a shared instance, each read of this property would
            // append another Panorama to it.
            ImplantPlanningViewTypeCollection col = SplineAttached;
            // Panorama is appended last, giving SplineCut, SplineTangent, Panorama.
            col.Add(ImplantPlanningViewType.Panorama);
            return col;
        }}
        public static ImplantPlanningViewTypeCollection SplineAttached
        {
            get
            {
                return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent);
            }
        }
        /// <summary>
        /// The three views tied to an implant. ImplantDependentAndPanoramics reuses this order
        /// after Panorama, while ImplantAlignedImplantDependents holds the same three with
        /// ImplantAxial last.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ImplantDependent { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.ImplantCrossSection2); } }
        public static ImplantPlanningViewTypeCollection ImplantCrosssectionals { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2); } }

        public static ImplantPlanningViewTypeCollection ImplantDependentAndPanoramics{get{
            // Panorama is placed first and the ImplantDependent values are appended, giving
            // Panorama, ImplantCrossSection, ImplantAxial, ImplantCrossSection2.
            ImplantPlanningViewTypeCollection col = new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama);
            col.AddRange(ImplantDependent);
            return col;
        }}

        public static ImplantPlanningViewTypeCollection SpaceRulerFullSupport{get{
            return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineTangent,
                ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2, ImplantPlanningViewType.ImplantAxial);
        }}

        public static ImplantPlanningViewTypeCollection ManipulationByViewIntersectionMarkerAllowed { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.Top, ImplantPlanningViewType.Custom); } }

        /// <summary>
        /// Same values and order as SplineAttached, kept as a separate literal.
        /// </summary>
        public static ImplantPlanningViewTypeCollection AutoScrollCapable
        {
            get
            {
                return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent);
            }
        }

        /// <summary>
        /// Ten types: every view type named in this class except MainViewer.
        /// </summary>
        public static ImplantPlanningViewTypeCollection SideScrollingAllowed { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.Front, ImplantPlanningViewType.Top, ImplantPlanningViewType.Side, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.Panorama, ImplantPlanningViewType.Custom); } }

        /// <summary>
        /// Every member here is also in SideScrollingAllowed.
        /// </summary>
        public static ImplantPlanningViewTypeCollection SideScrollingLimited { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.Panorama); } }

        /// <summary>
        /// Seven types. Unlike ManipulationByViewIntersectionMarkerAllowed, it includes Panorama
        /// and SplineTangent and leaves out both cross-sections and Custom.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ManipulationLimited 
        { 
            get 
            {
                return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent, ImplantPlanningViewType.Panorama, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.Front,
                    ImplantPlanningViewType.Top, ImplantPlanningViewType.Side);
            }
        }

        public static ImplantPlanningViewTypeCollection DirectionAligned { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.Side, ImplantPlanningViewType.Front); } }
        public static ImplantPlanningViewTypeCollection DirectionAlignedWithCustom { 
            get
            {
                // Custom comes first and DirectionAligned is appended, giving Custom, Top, Side,
                // Front.
                ImplantPlanningViewTypeCollection col = new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Custom);
                col.AddRange(DirectionAligned);
                return col;
            } 
        }

        /// <summary>
        /// SplineCut plus the three implant-dependent views.
        /// </summary>
        public static ImplantPlanningViewTypeCollection ShowPanoramaViewIntersection { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2); } }

        /// <summary>
        /// Same members and order as ImplantCrosssectionals.
        /// </summary>
        public static ImplantPlanningViewTypeCollection CanDisplayDicomObjectInSolidCriticalMode { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2); } }

        /// <summary>
        /// Top, SplineCut, Panorama: a three-type subset of NerveDefinitionAllowed.
        /// </summary>
        public static ImplantPlanningViewTypeCollection NerveDefinitionWithAxial { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.Panorama); } }

        public static ImplantPlanningViewTypeCollection AllowOnlyOutliningModeInThisViews { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Top, ImplantPlanningViewType.Front, ImplantPlanningViewType.Side, ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent); } }

        public static ImplantPlanningViewTypeCollection ViewTypesWithCutTextureIconHiddenInJawRidgeDefinitionProcessor { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Side, ImplantPlanningViewType.Front, ImplantPlanningViewType.Panorama, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.SplineTangent); } }

        public static ImplantPlanningViewTypeCollection ImplantAlignedImplantDependents { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.ImplantCrossSection2, ImplantPlanningViewType.ImplantAxial); } }
        /// <summary>
        /// Panorama, Front, SplineCut, in the order its name lists them.
        /// </summary>
        public static ImplantPlanningViewTypeCollection RegisterDicomProcessorPanoramaFrontSplinecut { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panorama, ImplantPlanningViewType.Front, ImplantPlanningViewType.SplineCut); } }
        /// <summary>
        /// The three implant-dependent types plus SplineCut, which is placed third.
        /// </summary>
        public static ImplantPlanningViewTypeCollection RegisterDicomProcessorImplantDependingSplinecut { get { return new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.ImplantAxial, ImplantPlanningViewType.ImplantCrossSection, ImplantPlanningViewType.SplineCut, ImplantPlanningViewType.ImplantCrossSection2); } }

        #endregion
    }
}
