/*
 * Holds the model-analysis landmarks of one jaw as nullable points, directions, spline curves,
 * planes and a few scalars, and moves them between this XML-serializable form and the string-keyed
 * mesh data of the ToothPart that ProstheticModelAnalysisData.GetToothPartForStorage picks for the
 * jaw. The Jaw constructor reads each ModelAnalysis key and maps geometry through the inverse of
 * the part's stored matrix. WriteToToothPartForStorage maps geometry through the matrix itself and
 * writes the keys back, so a write followed by a read with the same matrix returns geometry to the
 * frame it was written from. Absent or unusable values stay null, and the writer skips values that
 * are null or fail its checks. It never deletes a key. The parameterless constructor serves the
 * XML serializer.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Linq;

namespace ConstructionInfoFileXML
{
    // must be public!
    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class ProstheticModelAnalysis
    {
        #region public members
        /// <summary>
        /// Read from ModelAnalysis.Mode, falling back to 0 when that key is missing; it is the only
        /// member the writer stores unconditionally.
        /// </summary>
        public int ModelAnalyseType;
        /// <summary>
        /// Written only when non-empty, so setting it to null or an empty string leaves any earlier
        /// stored value in place on the part.
        /// </summary>
        public string SelectedArticulator;

        /// <summary>
        /// Held with the part's stored matrix removed, like every point and direction here; the
        /// writer applies the matrix again before storing under
        /// ModelAnalysis.OcclusalPlane.PointOnPlane.
        /// </summary>
        public Vec3? OcclusalPlaneCenter;

        /// <summary>
        /// A direction, so both transfers use MultDirMatrix instead of the point mapping Mult.
        /// </summary>
        public Vec3? OcclusalPlaneNormal;

        /// <summary>
        /// A plain scalar; it passes through neither the matrix nor its inverse.
        /// </summary>
        public double? NoseWidth;

        /// <summary>
        /// Null when the stored curve yields no Points, so a missing curve looks the same to
        /// callers as a missing point.
        /// </summary>
        public SplineCurveData? PapillaSplineCurve;

        public Vec3? PapillaIncisivaCenter;

        /// <summary>
        /// Stored under the key prefix RelievedPapillaeArea, spelled differently from this field;
        /// reader and writer both use that same prefix.
        /// </summary>
        public SplineCurveData? RelievedPapillaArea;

        /// <summary>
        /// Left and right are separate key prefixes, read and written independently, so one side
        /// can be set while the other is null; the paired members below follow the same pattern.
        /// </summary>
        public SplineCurveData? TuberSplineCurveLeft;
        public SplineCurveData? TuberSplineCurveRight;

        /// <summary>
        /// Tuber centers are separate point keys, independent of the tuber curves, so a center can
        /// exist without its curve and the reverse.
        /// </summary>
        public Vec3? TuberLeftCenter;
        public Vec3? TuberRightCenter;

        public SplineCurveData? TuberculumAlveolareMandibulaeCurveLeft;
        public SplineCurveData? TuberculumAlveolareMandibulaeCurveRight;

        public Vec3? TuberculumAlveolareMandibulaeLeftCenter;
        public Vec3? TuberculumAlveolareMandibulaeRightCenter;

        /// <summary>
        /// Both jaws' ridge lines are held here and read from the one storage part chosen for the
        /// jaw passed in.
        /// </summary>
        public SplineCurveData? AlveolarRidgeLineUpper;
        public SplineCurveData? AlveolarRidgeLineLower;

        public Vec3? FirstRugaLateralLeft;
        public Vec3? FirstRugaLateralRight;

        public Vec3? RaphePterygomandibularisLeft;
        public Vec3? RaphePterygomandibularisRight;

        /// <summary>
        /// Their keys put side before jaw, as in FirstPremolarPosition_LeftUpper, while the field
        /// names put jaw first.
        /// </summary>
        public Vec3? FirstPremolarPositionUpperLeft;
        public Vec3? FirstPremolarPositionUpperRight;
        public Vec3? FirstPremolarPositionLowerLeft;
        public Vec3? FirstPremolarPositionLowerRight;

        public Vec3? CheekFraenumLeft;
        public Vec3? CheekFraenumRight;

        public Vec3? LingualFrenulum;

        public Vec3? FrontalRidgeLineCenter;

        /// <summary>
        /// Molar keys put jaw before side, as in MolarPoint_UpperLeft, the reverse of the premolar
        /// keys.
        /// </summary>
        public Vec3? MolarPointUpperLeft;
        public Vec3? MolarPointUpperRight;
        public Vec3? MolarPointLowerLeft;
        public Vec3? MolarPointLowerRight;

        public Vec3? StopLineLeft;
        public Vec3? StopLineRight;

        /// <summary>
        /// Raphe and labial-surface planes are set only when a finite normal and a finite center
        /// are both stored, and are written back as that center and normal pair.
        /// </summary>
        public Plane? RapheMedianPlaneUpperJaw;

        public Plane? RapheMedianPlaneLowerJaw;

        public Plane? LabialSurfacesLimitUpperJaw;

        public Plane? LabialSurfacesLimitLowerJaw;

        /// <summary>
        /// Final setup planes are read from either a center point or a distance to origin and are
        /// written in the distance form; the steps in the constructor and writer give the details.
        /// </summary>
        public Plane? FinalSetupLineUpperLeft;
        public Plane? FinalSetupLineUpperRight;
        public Plane? FinalSetupLineLowerLeft;
        public Plane? FinalSetupLineLowerRight;
        #endregion

        #region constructor
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. An instance made here has every
        /// nullable member null and the mode 0 until the serializer fills them; Obsolete makes a
        /// direct call from code raise a warning.
        /// </summary>
        [Obsolete]
        public ProstheticModelAnalysis()
        {
        }

        /// <summary>
        /// Builds the analysis from the storage part of the given jaw. Each member is taken from
        /// its own key and stays null when the key is absent or, for curves and planes, unusable.
        /// Throws when the jaw has no storage part.
        /// </summary>
        public ProstheticModelAnalysis(Jaw jaw)
        {
            // The writer uses the same lookup, so both directions work on the same part. The
            // matrix below is looked up on it in the order LoadToothPartMatrix, then
            // DentalProjectFileReaderIdentityMatrix, then identity, so a part with neither key is
            // read unchanged.
            ToothPart toothPartForStorage = ProstheticModelAnalysisData.GetToothPartForStorage(jaw);
            if (toothPartForStorage == null)
            {
                // Unlike the writer, which returns quietly, a constructed instance therefore
                // always comes from an actual storage part.
                throw new NullReferenceException();
            }

            // we need to remove the matrix transformations. They are normally (in GUI code) already applied to the data.
            // the internal implementation does apply the transformations to the values AFTER they are read from the
            // given ToothPart, for inspection. This means that we need to invert them (when reading) here.
            Matrix4 other = (toothPartForStorage.GetMeshData_Matrix4("LoadToothPartMatrix") ?? toothPartForStorage.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity).Inverse();
            // Missing mode reads as 0; the writer then stores that 0, so the key exists after any
            // write.
            ModelAnalyseType = toothPartForStorage.GetMeshData_Int("ModelAnalysis.Mode") ?? 0;

            // Read as stored, with no transform; null when the key is missing.
            SelectedArticulator = toothPartForStorage.GetMeshData_String("ModelAnalysis.OcclusalPlane.SelectedArticulator");

            // Each point gets the inverse matrix only when present, and a missing key stays null.
            // Example: with a LoadToothPartMatrix that translates by +10 along x, a stored (12, 3,
            // 4) is read as (2, 3, 4), and the writer maps it back to (12, 3, 4). The reader makes
            // no finiteness check; only the writer makes that check.
            OcclusalPlaneCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.OcclusalPlane.PointOnPlane");
            if(OcclusalPlaneCenter != null)
                OcclusalPlaneCenter = other.Mult(OcclusalPlaneCenter.Value);

            // Directions use MultDirMatrix with the same inverse matrix that points use with Mult.
            OcclusalPlaneNormal = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.OcclusalPlane.Normal");
            if(OcclusalPlaneNormal != null) 
                OcclusalPlaneNormal = other.MultDirMatrix(OcclusalPlaneNormal.Value);

            // SplineCurveData reads the points under this prefix itself and is handed the inverse
            // matrix to map them. The object is kept only when its Points is non-null.
            PapillaSplineCurve = new SplineCurveData(toothPartForStorage, "ModelAnalysis.PapillaIncisiva", other);
            if (PapillaSplineCurve?.Points == null)
            {
                PapillaSplineCurve = null;
            }

            PapillaIncisivaCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.PapillaIncisiva.Center");
            if(PapillaIncisivaCenter != null) 
                PapillaIncisivaCenter = other.Mult(PapillaIncisivaCenter.Value);

            // Each side is nulled on its own, so a part holding only the left tuber curve gives a
            // set left curve and a null right one.
            TuberSplineCurveLeft = new SplineCurveData(toothPartForStorage, "ModelAnalysis.Tuber_Left", other);
            if (TuberSplineCurveLeft?.Points == null)
            {
                TuberSplineCurveLeft = null;
            }

            TuberSplineCurveRight = new SplineCurveData(toothPartForStorage, "ModelAnalysis.Tuber_Right", other);
            if (TuberSplineCurveRight?.Points == null)
            {
                TuberSplineCurveRight = null;
            }

            TuberLeftCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.Tuber_Left_Center");
            if(TuberLeftCenter != null)
                TuberLeftCenter = other.Mult(TuberLeftCenter.Value);

            TuberRightCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.Tuber_Right_Center");
            if(TuberRightCenter != null)
                TuberRightCenter = other.Mult(TuberRightCenter.Value);

            // The prefix is RelievedPapillaeArea while the field is RelievedPapillaArea; the
            // writer uses the same prefix string, so the value round-trips.
            RelievedPapillaArea = new SplineCurveData(toothPartForStorage, "ModelAnalysis.RelievedPapillaeArea", other);
            if (RelievedPapillaArea?.Points == null)
            {
                RelievedPapillaArea = null;
            }

            TuberculumAlveolareMandibulaeCurveLeft = new SplineCurveData(toothPartForStorage, "ModelAnalysis.TuberculumAlveolareMandibulae_Left", other);
            if (TuberculumAlveolareMandibulaeCurveLeft?.Points == null)
            {
                TuberculumAlveolareMandibulaeCurveLeft = null;
            }

            TuberculumAlveolareMandibulaeCurveRight = new SplineCurveData(toothPartForStorage, "ModelAnalysis.TuberculumAlveolareMandibulae_Right", other);
            if (TuberculumAlveolareMandibulaeCurveRight?.Points == null)
            {
                TuberculumAlveolareMandibulaeCurveRight = null;
            }

            TuberculumAlveolareMandibulaeLeftCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.TuberculumAlveolareMandibulae_Left_Center");
            if(TuberculumAlveolareMandibulaeLeftCenter != null) 
                TuberculumAlveolareMandibulaeLeftCenter = other.Mult(TuberculumAlveolareMandibulaeLeftCenter.Value);

            TuberculumAlveolareMandibulaeRightCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.TuberculumAlveolareMandibulae_Right_Center");
            if(TuberculumAlveolareMandibulaeRightCenter != null)
                TuberculumAlveolareMandibulaeRightCenter = other.Mult(TuberculumAlveolareMandibulaeRightCenter.Value);

            AlveolarRidgeLineUpper = new SplineCurveData(toothPartForStorage, "ModelAnalysis.AlveolarRidgeLine_Upper", other);
            if (AlveolarRidgeLineUpper?.Points == null)
            {
                AlveolarRidgeLineUpper = null;
            }

            AlveolarRidgeLineLower = new SplineCurveData(toothPartForStorage, "ModelAnalysis.AlveolarRidgeLine_Lower", other);
            if (AlveolarRidgeLineLower?.Points == null)
            {
                AlveolarRidgeLineLower = null;
            }

            // From here to the stop lines every landmark is a single point handled the same way:
            // read by key, then mapped through the inverse matrix when present.
            FirstRugaLateralLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstRugaLateral_Left");
            if(FirstRugaLateralLeft != null) 
                FirstRugaLateralLeft = other.Mult(FirstRugaLateralLeft.Value);

            FirstRugaLateralRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstRugaLateral_Right");
            if(FirstRugaLateralRight != null)
                FirstRugaLateralRight = other.Mult(FirstRugaLateralRight.Value);

            RaphePterygomandibularisLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.RaphePterygomandibularis_Left");
            if(RaphePterygomandibularisLeft != null)
                RaphePterygomandibularisLeft = other.Mult(RaphePterygomandibularisLeft.Value);

            RaphePterygomandibularisRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.RaphePterygomandibularis_Right");
            if(RaphePterygomandibularisRight != null) 
                RaphePterygomandibularisRight = other.Mult(RaphePterygomandibularisRight.Value);

            FirstPremolarPositionUpperLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstPremolarPosition_LeftUpper");
            if(FirstPremolarPositionUpperLeft != null) 
                FirstPremolarPositionUpperLeft = other.Mult(FirstPremolarPositionUpperLeft.Value);

            FirstPremolarPositionUpperRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstPremolarPosition_RightUpper");
            if(FirstPremolarPositionUpperRight != null) 
                FirstPremolarPositionUpperRight = other.Mult(FirstPremolarPositionUpperRight.Value);

            FirstPremolarPositionLowerLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstPremolarPosition_LeftLower");
            if(FirstPremolarPositionLowerLeft != null) 
                FirstPremolarPositionLowerLeft = other.Mult(FirstPremolarPositionLowerLeft.Value);

            FirstPremolarPositionLowerRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FirstPremolarPosition_RightLower");
            if(FirstPremolarPositionLowerRight != null) 
                FirstPremolarPositionLowerRight = other.Mult(FirstPremolarPositionLowerRight.Value);

            CheekFraenumLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.CheekFraenum_Left");
            if(CheekFraenumLeft != null) 
                CheekFraenumLeft = other.Mult(CheekFraenumLeft.Value);

            CheekFraenumRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.CheekFraenum_Right");
            if(CheekFraenumRight != null) 
                CheekFraenumRight = other.Mult(CheekFraenumRight.Value);

            LingualFrenulum = toothPartForStorage.GetMeshData_Point("ModelAnalysis.LingualFrenulum");
            if(LingualFrenulum != null) 
                LingualFrenulum = other.Mult(LingualFrenulum.Value);

            FrontalRidgeLineCenter = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FrontalRidgeLineCenter");
            if(FrontalRidgeLineCenter != null) 
                FrontalRidgeLineCenter = other.Mult(FrontalRidgeLineCenter.Value);

            // These key strings must match the writer's exactly, including the jaw-then-side
            // order, or a written value is never read back.
            MolarPointUpperLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.MolarPoint_UpperLeft");
            if(MolarPointUpperLeft != null) 
                MolarPointUpperLeft = other.Mult(MolarPointUpperLeft.Value);

            MolarPointUpperRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.MolarPoint_UpperRight");
            if(MolarPointUpperRight != null) 
                MolarPointUpperRight = other.Mult(MolarPointUpperRight.Value);

            MolarPointLowerLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.MolarPoint_LowerLeft");
            if(MolarPointLowerLeft != null) 
                MolarPointLowerLeft = other.Mult(MolarPointLowerLeft.Value);

            MolarPointLowerRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.MolarPoint_LowerRight");
            if(MolarPointLowerRight != null)
                MolarPointLowerRight = other.Mult(MolarPointLowerRight.Value);

            StopLineLeft = toothPartForStorage.GetMeshData_Point("ModelAnalysis.StopLine_Left");
            if(StopLineLeft != null) 
                StopLineLeft = other.Mult(StopLineLeft.Value);

            StopLineRight = toothPartForStorage.GetMeshData_Point("ModelAnalysis.StopLine_Right");
            if(StopLineRight != null) 
                StopLineRight = other.Mult(StopLineRight.Value);


            // centerUpperJaw holds the plane normal and planePointUpperJaw its center point,
            // whatever the names say. A plane is built only when both keys exist and neither has a
            // NaN or infinite component; otherwise the field stays null. The CPlane is made from
            // normal and point, transformed by the inverse matrix, then wrapped as a Plane.
            var centerUpperJaw = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.RapheMedianPlaneUpperJaw.Normal");
            var planePointUpperJaw = toothPartForStorage.GetMeshData_Point("ModelAnalysis.RapheMedianPlaneUpperJaw.Center");
            if(centerUpperJaw != null && !centerUpperJaw.Value.isNaN_Or_Infinity && 
               planePointUpperJaw != null && !planePointUpperJaw.Value.isNaN_Or_Infinity)
            {
                RapheMedianPlaneUpperJaw = new Plane(new CPlane(centerUpperJaw.Value, planePointUpperJaw.Value).GetTransformed(other));
            }

            // The same two variables are reused for the lower jaw; a missing lower key leaves
            // RapheMedianPlaneLowerJaw null even when the upper plane was set.
            centerUpperJaw = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.RapheMedianPlaneLowerJaw.Normal");
            planePointUpperJaw = toothPartForStorage.GetMeshData_Point("ModelAnalysis.RapheMedianPlaneLowerJaw.Center");
            if(centerUpperJaw != null && !centerUpperJaw.Value.isNaN_Or_Infinity && 
               planePointUpperJaw != null && !planePointUpperJaw.Value.isNaN_Or_Infinity)
            {
                RapheMedianPlaneLowerJaw = new Plane(new CPlane(centerUpperJaw.Value, planePointUpperJaw.Value).GetTransformed(other));
            }

            // centerOccusalPlane holds the normal and pointoccusalPlane the center, here for the
            // labial-surface limit planes. Lower is read before upper, which has no effect because
            // each goes to its own field.
            var centerOccusalPlane = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.LabialSurfacesLimitLowerJaw.Normal");
            var pointoccusalPlane = toothPartForStorage.GetMeshData_Point("ModelAnalysis.LabialSurfacesLimitLowerJaw.Center");
            if(centerOccusalPlane != null && !centerOccusalPlane.Value.isNaN_Or_Infinity && 
               pointoccusalPlane != null && !pointoccusalPlane.Value.isNaN_Or_Infinity)
            {
                LabialSurfacesLimitLowerJaw = new Plane(new CPlane(centerOccusalPlane.Value, pointoccusalPlane.Value).GetTransformed(other));
            }

            centerOccusalPlane = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.LabialSurfacesLimitUpperJaw.Normal");
            pointoccusalPlane = toothPartForStorage.GetMeshData_Point("ModelAnalysis.LabialSurfacesLimitUpperJaw.Center");
            if(centerOccusalPlane != null && !centerOccusalPlane.Value.isNaN_Or_Infinity && 
               pointoccusalPlane != null && !pointoccusalPlane.Value.isNaN_Or_Infinity)
            {
                LabialSurfacesLimitUpperJaw = new Plane(new CPlane(centerOccusalPlane.Value, pointoccusalPlane.Value).GetTransformed(other));
            }

            // Final setup lines accept two stored forms. If a finite center point exists, the
            // plane comes from normal plus point. Otherwise it comes from normal plus distance to
            // origin. Write stores the distance form and updates a center point only where one is
            // already stored, so reading back data this class wrote gives the written plane.
            var n = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.FinalSetupLineLower_Left_Normal");
            // n is the normal, p0 the center and centerDistance the distance. A missing or
            // non-finite normal leaves the plane null even when a center or distance is stored. A
            // center that is present but non-finite falls through to the distance form.
            var p0 = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Left_Center");
            var centerDistance = toothPartForStorage.GetMeshData_Double("ModelAnalysis.FinalSetupLineLower_Left_DistanceToOrigin");
            if(n != null && !n.Value.isNaN_Or_Infinity)
            {
                if (p0 != null && !p0.Value.isNaN_Or_Infinity){
                    FinalSetupLineLowerLeft = new Plane(new CPlane(n.Value, p0.Value).GetTransformed(other));
                }
                else if (centerDistance != null){
                    FinalSetupLineLowerLeft = new Plane(new CPlane(n.Value, centerDistance.Value).GetTransformed(other));
                }
            }

            // The other three lines repeat this in the order lower right, upper right, upper left,
            // each with its own three keys.
            n = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.FinalSetupLineLower_Right_Normal");
            p0 = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Right_Center");
            centerDistance = toothPartForStorage.GetMeshData_Double("ModelAnalysis.FinalSetupLineLower_Right_DistanceToOrigin");
            if(n != null && !n.Value.isNaN_Or_Infinity)
            {
                if (p0 != null && !p0.Value.isNaN_Or_Infinity){
                    FinalSetupLineLowerRight = new Plane(new CPlane(n.Value, p0.Value).GetTransformed(other));
                }
                else if (centerDistance != null){
                    FinalSetupLineLowerRight = new Plane(new CPlane(n.Value, centerDistance.Value).GetTransformed(other));
                }
            }

            n = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.FinalSetupLineUpper_Right_Normal");
            p0 = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Right_Center");
            centerDistance = toothPartForStorage.GetMeshData_Double("ModelAnalysis.FinalSetupLineUpper_Right_DistanceToOrigin");
            if(n != null && !n.Value.isNaN_Or_Infinity)
            {
                if (p0 != null && !p0.Value.isNaN_Or_Infinity){
                    FinalSetupLineUpperRight = new Plane(new CPlane(n.Value, p0.Value).GetTransformed(other));
                }
                else if (centerDistance != null){
                    FinalSetupLineUpperRight = new Plane(new CPlane(n.Value, centerDistance.Value).GetTransformed(other));
                }
            }

            n = toothPartForStorage.GetMeshData_Direction("ModelAnalysis.FinalSetupLineUpper_Left_Normal");
            p0 = toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Left_Center");
            centerDistance = toothPartForStorage.GetMeshData_Double("ModelAnalysis.FinalSetupLineUpper_Left_DistanceToOrigin");
            if(n != null && !n.Value.isNaN_Or_Infinity)
            {
                if (p0 != null && !p0.Value.isNaN_Or_Infinity){
                    FinalSetupLineUpperLeft = new Plane(new CPlane(n.Value, p0.Value).GetTransformed(other));
                }
                else if (centerDistance != null){
                    FinalSetupLineUpperLeft = new Plane(new CPlane(n.Value, centerDistance.Value).GetTransformed(other));
                }
            }

            // Taken as stored, with no matrix applied, and null when the key is missing.
            NoseWidth = toothPartForStorage.GetMeshData_Double("ModelAnalysis.NoseWidth");
        }
        #endregion

        #region public API
        /// <summary>
        /// Writes each set member into the storage part of the given jaw under the keys the
        /// constructor reads, mapping geometry through the part's matrix. Members that are null or
        /// rejected by a check are skipped and their keys left alone, so earlier stored values
        /// survive a write. Does nothing when the jaw has no storage part.
        /// </summary>
        public void WriteToToothPartForStorage(Jaw jawToAddTo)
        {
            ToothPart toothPartForStorage = ProstheticModelAnalysisData.GetToothPartForStorage(jawToAddTo);
            if (toothPartForStorage == null)
            {
                // A missing part makes the whole write a no-op, where the constructor would throw.
                return;
            }
            // Same lookup order as the constructor but not inverted: the forward matrix takes
            // values from this object's frame back into the stored frame, undoing the inverse
            // applied on reading.
            Matrix4 other = toothPartForStorage.GetMeshData_Matrix4("LoadToothPartMatrix") ?? toothPartForStorage.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity;
            toothPartForStorage.SetMeshData_Int("ModelAnalysis.Mode", ModelAnalyseType);

            if (!string.IsNullOrEmpty(SelectedArticulator))
            {
                toothPartForStorage.SetMeshData_String("ModelAnalysis.OcclusalPlane.SelectedArticulator", SelectedArticulator);
            }
            // Points are written only when present and finite in every component, after mapping
            // through the matrix; a non-finite point leaves the stored key unchanged.
            if (OcclusalPlaneCenter != null && !OcclusalPlaneCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.OcclusalPlane.PointOnPlane", other.Mult(OcclusalPlaneCenter.Value));
            }
            // Directions go through MultDirMatrix here as well, matching the reader.
            if (OcclusalPlaneNormal != null && !OcclusalPlaneNormal.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Direction("ModelAnalysis.OcclusalPlane.Normal", other.MultDirMatrix(OcclusalPlaneNormal.Value));
            }
            // Curves are written only when they have Points; SetMeshData stores them under the
            // prefix and receives the forward matrix to map them.
            if (PapillaSplineCurve?.Points != null)
            {
                PapillaSplineCurve?.SetMeshData(toothPartForStorage, "ModelAnalysis.PapillaIncisiva", other);
            }
            if (PapillaIncisivaCenter != null && !PapillaIncisivaCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.PapillaIncisiva.Center", other.Mult(PapillaIncisivaCenter.Value));
            }
            if (TuberSplineCurveLeft?.Points != null)
            {
                TuberSplineCurveLeft?.SetMeshData(toothPartForStorage, "ModelAnalysis.Tuber_Left", other);
            }
            if (TuberSplineCurveRight?.Points != null)
            {
                TuberSplineCurveRight?.SetMeshData(toothPartForStorage, "ModelAnalysis.Tuber_Right", other);
            }
            if (TuberLeftCenter != null && !TuberLeftCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.Tuber_Left_Center", other.Mult(TuberLeftCenter.Value));
            }
            if (TuberRightCenter != null && !TuberRightCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.Tuber_Right_Center", other.Mult(TuberRightCenter.Value));
            }
            // Same RelievedPapillaeArea prefix as the constructor, so the value is read back
            // despite the field's spelling.
            if (RelievedPapillaArea?.Points != null)
            {
                RelievedPapillaArea?.SetMeshData(toothPartForStorage, "ModelAnalysis.RelievedPapillaeArea", other);
            }
            if (TuberculumAlveolareMandibulaeCurveLeft?.Points != null)
            {
                TuberculumAlveolareMandibulaeCurveLeft?.SetMeshData(toothPartForStorage, "ModelAnalysis.TuberculumAlveolareMandibulae_Left", other);
            }
            if (TuberculumAlveolareMandibulaeCurveRight?.Points != null)
            {
                TuberculumAlveolareMandibulaeCurveRight?.SetMeshData(toothPartForStorage, "ModelAnalysis.TuberculumAlveolareMandibulae_Right", other);
            }
            if (TuberculumAlveolareMandibulaeLeftCenter != null && !TuberculumAlveolareMandibulaeLeftCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.TuberculumAlveolareMandibulae_Left_Center", other.Mult(TuberculumAlveolareMandibulaeLeftCenter.Value));
            }
            if (TuberculumAlveolareMandibulaeRightCenter != null && !TuberculumAlveolareMandibulaeRightCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.TuberculumAlveolareMandibulae_Right_Center", other.Mult(TuberculumAlveolareMandibulaeRightCenter.Value));
            }
            if (AlveolarRidgeLineUpper?.Points != null)
            {
                AlveolarRidgeLineUpper?.SetMeshData(toothPartForStorage, "ModelAnalysis.AlveolarRidgeLine_Upper", other);
            }
            if (AlveolarRidgeLineLower?.Points != null)
            {
                AlveolarRidgeLineLower?.SetMeshData(toothPartForStorage, "ModelAnalysis.AlveolarRidgeLine_Lower", other);
            }
            // The remaining points follow the same present-and-finite rule, each under the key
            // string the constructor reads.
            if (FirstRugaLateralLeft != null && !FirstRugaLateralLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstRugaLateral_Left", other.Mult(FirstRugaLateralLeft.Value));
            }
            if (FirstRugaLateralRight != null && !FirstRugaLateralRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstRugaLateral_Right", other.Mult(FirstRugaLateralRight.Value));
            }
            if (RaphePterygomandibularisLeft != null && !RaphePterygomandibularisLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.RaphePterygomandibularis_Left", other.Mult(RaphePterygomandibularisLeft.Value));
            }
            if (RaphePterygomandibularisRight != null && !RaphePterygomandibularisRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.RaphePterygomandibularis_Right", other.Mult(RaphePterygomandibularisRight.Value));
            }
            if (FirstPremolarPositionUpperLeft != null && !FirstPremolarPositionUpperLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstPremolarPosition_LeftUpper", other.Mult(FirstPremolarPositionUpperLeft.Value));
            }
            if (FirstPremolarPositionUpperRight != null && !FirstPremolarPositionUpperRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstPremolarPosition_RightUpper", other.Mult(FirstPremolarPositionUpperRight.Value));
            }
            if (FirstPremolarPositionLowerLeft != null && !FirstPremolarPositionLowerLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstPremolarPosition_LeftLower", other.Mult(FirstPremolarPositionLowerLeft.Value));
            }
            if (FirstPremolarPositionLowerRight != null && !FirstPremolarPositionLowerRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FirstPremolarPosition_RightLower", other.Mult(FirstPremolarPositionLowerRight.Value));
            }
            if (CheekFraenumLeft != null && !CheekFraenumLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.CheekFraenum_Left", other.Mult(CheekFraenumLeft.Value));
            }
            if (CheekFraenumRight != null && !CheekFraenumRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.CheekFraenum_Right", other.Mult(CheekFraenumRight.Value));
            }
            if (LingualFrenulum != null && !LingualFrenulum.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.LingualFrenulum", other.Mult(LingualFrenulum.Value));
            }
            if (FrontalRidgeLineCenter != null && !FrontalRidgeLineCenter.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.FrontalRidgeLineCenter", other.Mult(FrontalRidgeLineCenter.Value));
            }
            if (MolarPointUpperLeft != null && !MolarPointUpperLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.MolarPoint_UpperLeft", other.Mult(MolarPointUpperLeft.Value));
            }
            if (MolarPointUpperRight != null && !MolarPointUpperRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.MolarPoint_UpperRight", other.Mult(MolarPointUpperRight.Value));
            }
            if (MolarPointLowerLeft != null && !MolarPointLowerLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.MolarPoint_LowerLeft", other.Mult(MolarPointLowerLeft.Value));
            }
            if (MolarPointLowerRight != null && !MolarPointLowerRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.MolarPoint_LowerRight", other.Mult(MolarPointLowerRight.Value));
            }
            if (StopLineLeft != null && !StopLineLeft.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.StopLine_Left", other.Mult(StopLineLeft.Value));
            }
            if (StopLineRight != null && !StopLineRight.Value.isNaN_Or_Infinity)
            {
                toothPartForStorage.SetMeshData_Point("ModelAnalysis.StopLine_Right", other.Mult(StopLineRight.Value));
            }

            // Each plane is converted back to CPlane form, mapped by the forward matrix, and
            // written as the center and normal pair the constructor expects. When the result is
            // not IsValid nothing is written for that plane, and any keys already stored stay as
            // they were.
            if (RapheMedianPlaneUpperJaw != null)
            {
                var c = Plane.ConvertPlaneToCPlane(RapheMedianPlaneUpperJaw.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Point("ModelAnalysis.RapheMedianPlaneUpperJaw.Center", c.Point);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.RapheMedianPlaneUpperJaw.Normal", c.Normal);
                }
            }

            if (RapheMedianPlaneLowerJaw != null)
            {
                var c = Plane.ConvertPlaneToCPlane(RapheMedianPlaneLowerJaw.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Point("ModelAnalysis.RapheMedianPlaneLowerJaw.Center", c.Point);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.RapheMedianPlaneLowerJaw.Normal", c.Normal);
                }
            }

            // The labial-surface planes use the same center and normal pair; upper is written
            // before lower here, the reverse of the read order, which does not change the result.
            if (LabialSurfacesLimitUpperJaw != null)
            {
                var c = Plane.ConvertPlaneToCPlane(LabialSurfacesLimitUpperJaw.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Point("ModelAnalysis.LabialSurfacesLimitUpperJaw.Center", c.Point);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.LabialSurfacesLimitUpperJaw.Normal", c.Normal);
                }
            }

            if (LabialSurfacesLimitLowerJaw != null)
            {
                var c = Plane.ConvertPlaneToCPlane(LabialSurfacesLimitLowerJaw.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Point("ModelAnalysis.LabialSurfacesLimitLowerJaw.Center", c.Point);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.LabialSurfacesLimitLowerJaw.Normal", c.Normal);
                }
            }

            // Final setup lines are stored as distance to origin plus normal, not as a center
            // point. The constructor reads this through its distance fallback. A center key already
            // stored for the line is updated as well, since it takes priority on the next read.
            if (FinalSetupLineLowerLeft != null)
            {
                var c = Plane.ConvertPlaneToCPlane(FinalSetupLineLowerLeft.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    // Example: a part holding only normal and distance keys keeps that shape after
                    // a write. A part that also held a center key gets it overwritten with
                    // c.Point, so the constructor's center-first read sees the new plane and not
                    // the old center.
                    toothPartForStorage.SetMeshData_Double("ModelAnalysis.FinalSetupLineLower_Left_DistanceToOrigin", c.DistanceToOrigin);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.FinalSetupLineLower_Left_Normal", c.Normal);
                    if (toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Left_Center") != null)
                        toothPartForStorage.SetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Left_Center", c.Point);
                }
            }
            // Upper left is written before lower right, an order different from the reader's; each
            // line touches only its own keys, so the order does not matter.
            if (FinalSetupLineUpperLeft != null)
            {
                var c = Plane.ConvertPlaneToCPlane(FinalSetupLineUpperLeft.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Double("ModelAnalysis.FinalSetupLineUpper_Left_DistanceToOrigin", c.DistanceToOrigin);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.FinalSetupLineUpper_Left_Normal", c.Normal);
                    if (toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Left_Center") != null)
                        toothPartForStorage.SetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Left_Center", c.Point);
                }
            }

            if (FinalSetupLineLowerRight != null)
            {
                var c = Plane.ConvertPlaneToCPlane(FinalSetupLineLowerRight.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Double("ModelAnalysis.FinalSetupLineLower_Right_DistanceToOrigin", c.DistanceToOrigin);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.FinalSetupLineLower_Right_Normal", c.Normal);
                    if (toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Right_Center") != null)
                        toothPartForStorage.SetMeshData_Point("ModelAnalysis.FinalSetupLineLower_Right_Center", c.Point);
                }
            }
            if (FinalSetupLineUpperRight != null)
            {
                var c = Plane.ConvertPlaneToCPlane(FinalSetupLineUpperRight.Value).GetTransformed(other);
                if (c.IsValid)
                {
                    toothPartForStorage.SetMeshData_Double("ModelAnalysis.FinalSetupLineUpper_Right_DistanceToOrigin", c.DistanceToOrigin);
                    toothPartForStorage.SetMeshData_Direction("ModelAnalysis.FinalSetupLineUpper_Right_Normal", c.Normal);
                    if (toothPartForStorage.GetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Right_Center") != null)
                        toothPartForStorage.SetMeshData_Point("ModelAnalysis.FinalSetupLineUpper_Right_Center", c.Point);
                }
            }

            // Written raw, without the matrix, matching the untransformed read.
            if (NoseWidth != null)
            {
                toothPartForStorage.SetMeshData_Double("ModelAnalysis.NoseWidth", NoseWidth.Value);
            }
        }
        #endregion
    }
}
