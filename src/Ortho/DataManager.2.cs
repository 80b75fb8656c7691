/*
 * Ortho-planning helpers for teeth and tooth parts. They choose which part of a tooth is the
 * restorative target, or which original model lies behind a virtual preparation part, and they
 * classify a tooth as ortho-restorative. They also derive movement matrices from the per-mesh
 * matrix stored under "OrthoToothModelFromScanDataMatrix"; the movement checks compare that
 * matrix, combined with the part's MatrixToWorld, against identity, and the collection overloads
 * fold per-tooth answers into one. Intermediate steps are kept as mesh metadata keyed by marker
 * and step index: StoreStepsInMeshData clears and rewrites them, and RestoreStepsFromMeshData
 * rebuilds the step list from them.
 */
namespace DentalHelperLib.Ortho
{
	using DentalBaseDotNet;
	using DentalData;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Runtime;

	/// <summary>
	/// Mixes static ortho lookups with instance methods for intermediate steps; the step methods
	/// are instance methods because the metadata key names live in instance fields.
	/// </summary>
	public class DataManager
	{
		/// <summary>
		/// Returns the anatomic part by default and the ortho-plan restorative model only when a
		/// related part is given and it resolves to an ortho original other than A_CorrGingiva.
		/// Example: related part maps to VORestsMarginalAdaptationExactMargin and a restorative
		/// model exists, so the restorative model is returned; if the related part is null, the
		/// anatomic part is returned.
		/// </summary>
		public static DentalData.ToothPart GetOrthoReducedToothTargetRestorativePart(
			DentalData.Tooth t,
			DentalData.ToothPart relatedPreparationOrBasePartToDetermineRightToothModel,
			bool? avoidAlreadyAdaptedPartsToMargin)
		{
			if(t == null)
				return null;
			// Only false from IsOrthoRestorativeTooth leads to null here; null goes on as if true.
			if(IsOrthoRestorativeTooth(t) == false)
				return null;
			// This lookup may still be null, and that null becomes the result whenever the
			// restorative branch below is not taken.
			var toothAnatomyWithoutRelevantMargins = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
			// When the caller asks to avoid adapted parts and the found part is of an adapted
			// type, the same lookup is tried with adapted types removed; if that finds nothing,
			// the adapted part is kept.
			if(toothAnatomyWithoutRelevantMargins != null && (avoidAlreadyAdaptedPartsToMargin ?? false) &&
			   ToothPartTypeCollection.Adapted.Contains(toothAnatomyWithoutRelevantMargins.PartType)) {
				var restaurativeOriginal =
					t.GetPartByType(ToothPartTypeCollection.AnatomicParts.Minus(ToothPartTypeCollection.Adapted));
				if(restaurativeOriginal != null) {
					toothAnatomyWithoutRelevantMargins = restaurativeOriginal;
				}
			}
			// The restorative model is used only if a related part also resolves below.
			var restaurative = t.GetPartByType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels);
			ToothPart orthoVirtualPreparation = null;
			// These two types are already original ortho models, so they are used as is; every
			// other type is mapped through GetOrthoPartOfVirtualPreparationPart, which may return
			// null.
			if(relatedPreparationOrBasePartToDetermineRightToothModel != null) {
				if((relatedPreparationOrBasePartToDetermineRightToothModel.PartType == ToothPartType.VORestsMarginalAdaptationExactMargin ||
				    relatedPreparationOrBasePartToDetermineRightToothModel.PartType == ToothPartType.A_CorrGingiva))
					orthoVirtualPreparation = relatedPreparationOrBasePartToDetermineRightToothModel;
				else {
					orthoVirtualPreparation =
						GetOrthoPartOfVirtualPreparationPart(
							relatedPreparationOrBasePartToDetermineRightToothModel);
				}
			}
			// A_CorrGingiva as the resolved original selects the anatomic part even though a
			// restorative model exists.
			if(restaurative != null && orthoVirtualPreparation != null) {
				if(orthoVirtualPreparation.PartType == ToothPartType.A_CorrGingiva)
					return toothAnatomyWithoutRelevantMargins;
				return restaurative;
			} else {
				return toothAnatomyWithoutRelevantMargins;
			}
		}

		/// <summary>
		/// Returns NaN when no target part exists, so callers can test with double.IsNaN instead of
		/// a separate flag.
		/// </summary>
		public static double GetOrthoReducedToothTargetRestorativePartRequiredDistance(DentalData.Tooth t,
			DentalData.ToothPart relatedPreparationOrBasePartToDetermineRightToothModel)
		{
			// Passing null for the adapted-part flag behaves like false, because the callee reads
			// it with ?? false.
			if(t == null || GetOrthoReducedToothTargetRestorativePart(t, relatedPreparationOrBasePartToDetermineRightToothModel, null) ==
				null)
				return double.NaN;
			// The gap to an opposite preparation takes precedence; the gap to opposing teeth is
			// read only when the first value is NaN, and the result can still be NaN.
			var targetDistance = t.GetConstructionParam(ConstructionParam.IndividualGapBetweenOppositePreparation, false);
			if(double.IsNaN(targetDistance))
				targetDistance = t.GetConstructionParam(ConstructionParam.IndividualGapBetweenOpposingTeeth, false);

			return targetDistance;
		}

		/// <summary>
		/// Maps a virtual preparation part to the original ortho tooth model it was derived from,
		/// first through its ChildObjectParent and then through a fixed lookup order on its tooth;
		/// returns null if neither yields a part.
		/// </summary>
		public static ToothPart GetOrthoPartOfVirtualPreparationPart(ToothPart vp)
		{
			if(vp == null)
				return null;
			if(vp.PartType == ToothPartType.VORestsMarginalAdaptationExactMargin
			   || vp.PartType == ToothPartType.A_CorrGingiva
			   || vp.PartType == ToothPartType.VOCorrGingivaMarginalAdaptationModel)
				return vp; //This is an "original" tooth model part

			var t = vp.Tooth;

			// The parent is accepted only while it is live in the viewer, belongs to a tooth and
			// has triangles; otherwise it counts as absent.
			var or = vp.ChildObjectParent as ToothPart;
			if(or != null)
				if(or.IsDisposedViewerObject || or.Tooth == null || !or.IsAddedToViewer || or.TriangleCount == 0)
					or = null;
			// A parent on another tooth is reported and then unlinked from this part, so this call
			// changes the object graph before falling back to the tooth lookup.
			if(or != null && t != null && or.Tooth != t) {
				DentalConfig.ErrorReporting.HandleException(
					new Exception("GetOrthoPartOfVirtualPreparationPart recieved part where Tooth mismatches regarding ChildObjectParent"),
					true, "Object=" + vp.Name + ", ChildObjectParent=" + or.Name);
				or.ChildObjectRemove(vp);
				or = null;
			}

			// Fallback order: VORestsMarginalAdaptationExactMargin (only for part types in
			// OrthoPartsForAnOrthoRestorativePlan), then A_CorrGingiva, then
			// VOCorrGingivaMarginalAdaptationModel.
			if(or == null && t != null) {
				if(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(vp.PartType))
					or = t[ToothPartType.VORestsMarginalAdaptationExactMargin];
				if(or == null)
					or = t[ToothPartType.A_CorrGingiva];
				if(or == null)
					or = t[ToothPartType.VOCorrGingivaMarginalAdaptationModel];
			}
			return or;
		}

		/// <summary>
		/// Three-valued classification: true for the three ortho-capable reconstruction types,
		/// false for types excluded below, and null when the tooth is undetermined (and for a null
		/// tooth).
		/// </summary>
		public static bool? IsOrthoRestorativeTooth(Tooth t)
		{
			if(t == null)
				return null;
			// The positive types are checked first, so an implant-type tooth with one of these
			// reconstruction types still yields true.
			if(t.ReconstructionType == ReconstructionType.OrthoRestorativePlanning ||
			   t.ReconstructionType == ReconstructionType.CrownClassicSoftTissuePreserving_Esthetic_ProvEquilibr ||
			   t.ReconstructionType == ReconstructionType.CrowReconstr_ClassSTPrescr_EstMatchingWithConnectors)
				return true;
			if(ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) ||
			   t.ReconstructionType == ReconstructionType.UniversalAbutment)
				return false;
			if(ReconstructionType.CrownClassicSoftTissuePreserving_Esthetic == t.ReconstructionType ||
			   t.ReconstructionType == ReconstructionType.CrownClassicSoftTissuePreserving_Function)
				return false;
			if(t.ReconstructionType == ReconstructionType.OrthoFullyAdaptChairS)
				return false;
			// Only ImplantType.Tooth and ImplantType.Zero stay undetermined; any other implant
			// type is excluded.
			if(t.ImplantType != ImplantType.Tooth && t.ImplantType != ImplantType.Zero)
				return false;
			return null;
		}


		/// <summary>
		/// Bakes the stored ortho movement into the mesh so that the stored matrix becomes
		/// identity. Returns true when a valid matrix was present (already identity or now
		/// applied), false when it is missing, zero or non-finite, and null for a null part.
		/// </summary>
		public static bool? MakeMatrixToWorldEqualToTheOrthoMovement(ToothPart tp)
		{
			if(tp == null) return null;
			// A missing entry defaults to the zero matrix, so it falls into the "not defined"
			// branch rather than being mistaken for identity.
			var m = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Zero);
			if(!m.isZero && !m.isNaN_Or_Infinity) {
				if(!m.isAlmostEqual_SinglePrecision(Matrix4.Identity)) {
					// The movement is composed with the current MatrixToWorld before it is applied
					// relative to the mesh.
					tp.ApplyTransformationToMeshRelative(m * tp.MatrixToWorld);
					m = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Zero);
					// The assertion expects the mesh transformation to have reset the stored
					// matrix to identity; if it did not, a second call would apply the movement
					// again.
					Trace.Assert(m.isAlmostEqual_SinglePrecision(Matrix4.Identity));
					return true;
				} else
					return true;
			} else {
				// Missing matrices are only expected on parts whose WasCreatedByEngineBuild is
				// below 8291; newer parts trip this assertion.
				Trace.Assert(tp.WasCreatedByEngineBuild < 8291,
					"OrthoToothModelFromScanDataMatrix not defined for " + tp.PartType +
					" but it was created by new version");
				return false;
			}
		}

		/// <summary>
		/// Returns the stored movement combined with the part's MatrixToWorld, expressed relative
		/// to the jaw scan when that scan is transformed. Returns Identity when the result is
		/// almost identity, and null when the stored matrix is missing, zero or non-finite.
		/// </summary>
		public static Matrix4? GetMovementMatrixRelativeToTheJawScan(ToothPart tpOrthoTooth,
			ToothPart jawScan = null)
		{
			if(tpOrthoTooth == null) return null;
			var t = tpOrthoTooth.Tooth;

			// Defaulting the jaw scan reads tpOrthoTooth.Tooth, so a part without a tooth must be
			// given an explicit jaw scan.
			if(jawScan == null)
				jawScan = t[ToothPartType.ToothScan];

			var tp = tpOrthoTooth;
			var m = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Zero);
			if(!m.isZero && !m.isNaN_Or_Infinity) {
				m *= tp.MatrixToWorld; //We need toWorld, because a different transformSeries for different jawScan's is not allowed
				if(!(jawScan == null)) {
					// An identity jaw scan contributes nothing, so the MatrixFromWorld
					// multiplication is skipped; the assertion marks the other path.
					if(!jawScan.MatrixToWorld.isAlmostEqual_SinglePrecision(Matrix4.Identity)) {
						Trace.Assert(false,
							"GetMovementMatrixRelativeToTheJawScan is not tested with a non-trivial JawScan Matrix");
						m *= jawScan.MatrixFromWorld;
					}
				}
				// Near-identity results are snapped to exact Identity, so callers can compare
				// against Matrix4.Identity directly.
				if(!m.isAlmostEqual_SinglePrecision(Matrix4.Identity))
					return m;
				return Matrix4.Identity;
			} else {
				Trace.Assert(tp.WasCreatedByEngineBuild < 8291,
					"OrthoToothModelFromScanDataMatrix not defined for " + tp.PartType +
					" but it was created by new version");
			}
			return null;
		}

		/// <returns> null if not applicable, e.g. if the tooth r not an ortho plan etc.</returns>
		public static bool? HasOrthoToothBeenMoved(Tooth t)
		{
			// Prefers VORestsMarginalAdaptationExactMargin over A_CorrGingiva; if the tooth has
			// neither, the part overload receives null and returns null.
			if(t == null) return null;
			var tp = t[ToothPartType.VORestsMarginalAdaptationExactMargin];
			if(tp == null)
				tp = t[ToothPartType.A_CorrGingiva];
			return HasOrthoToothBeenMoved(tp);
		}

		/// <returns> null if not applicable, e.g. if tp not an ortho plan-toothmodel etc.</returns>
		public static bool? HasOrthoToothBeenMoved(ToothPart tp)
		{
			// Parts without triangles count as not applicable (null) rather than as unmoved.
			if(tp == null ||
			   tp.TriangleCount ==
			   0
			) return null;

			// A missing stored matrix defaults to Identity here, unlike the movement methods
			// above, so only MatrixToWorld decides. Example: stored identity and MatrixToWorld
			// identity give false; any translation in MatrixToWorld gives true.
			var m = tp.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix").GetValueOrDefault(Matrix4.Identity);
			m = tp.MatrixToWorld * m;
			if(!m.isAlmostEqual_SinglePrecision(Matrix4.Identity))
				return true;
			return false;
		}

		/// <summary>
		/// Folds per-part answers: nulls are dropped, any true wins, and a null or empty input, or
		/// one where every answer is null, yields null.
		/// </summary>
		public static bool? HasOrthoToothBeenMoved(IEnumerable<ToothPart> teeth)
		{
			if(teeth == null)
				return null;

			// Distinct leaves at most two entries, true and false, so Count is zero only when no
			// part gave an answer.
			var res = teeth.Select(t => HasOrthoToothBeenMoved(t)).Where(x => x.HasValue).Distinct().ToList();

			if(res.Count == 0)
				return null;
			if(res.Any(x => x.GetValueOrDefault()))
				return true;
			return false;
		}

		/// <summary>
		/// A filter of true keeps upper teeth and false keeps lower ones; parts whose IsUpper is
		/// null are treated as lower. A null filter keeps all parts.
		/// </summary>
		public static bool? HasOrthoToothBeenMoved(IEnumerable<ToothPart> teeth, bool? filterLowerOrUpperTeeth)
		{
			if(teeth == null)
				return null;

			return HasOrthoToothBeenMoved(filterLowerOrUpperTeeth == null ? teeth : teeth.Where(t => (t.IsUpper ?? false) == filterLowerOrUpperTeeth));
		}

		/// <summary>
		/// Same folding as the part overload, using the per-tooth answer, which picks the tooth's
		/// ortho model part first.
		/// </summary>
		public static bool? HasOrthoToothBeenMoved(IEnumerable<Tooth> teeth)
		{
			if(teeth == null)
				return null;

			var res = teeth.Select(t => HasOrthoToothBeenMoved(t)).Where(x => x.HasValue).Distinct().ToList();

			if(res.Count == 0)
				return null;
			if(res.Any(x => x.GetValueOrDefault()))
				return true;
			return false;
		}

		/// <summary>
		/// Same upper/lower filtering as the part overload; teeth with unknown IsUpper fall on the
		/// lower side.
		/// </summary>
		public static bool? HasOrthoToothBeenMoved(IEnumerable<Tooth> teeth, bool? filterLowerOrUpperTeeth)
		{
			if(teeth == null)
				return null;

			return HasOrthoToothBeenMoved(filterLowerOrUpperTeeth == null
				? teeth
				: teeth.Where(t => (t.IsUpper ?? false) == filterLowerOrUpperTeeth));
		}

		/// <summary>
		/// Reads the stored mode and maps the two disabled posterior modes by tooth number; t must
		/// not be null. Example: PosterioMoveDisabled on tooth number 7 becomes
		/// PosterioMoveSlightlyMesial, and on tooth number 4 it becomes NotSet.
		/// </summary>
		public static OrthoMoveableToothMode GetCurrentOrthoMoveableToothModeFromToothParameters(Tooth t)
		{
			var res = t.GetConstructionParamAsEnum<OrthoMoveableToothMode>(ConstructionParam.OrthoMoveableToothMode,
				OrthoMoveableToothMode.NotSet);
			if(res == OrthoMoveableToothMode.PosterioMoveDisabled) {
				if(t.ToothNumber >= 6)
					res = OrthoMoveableToothMode.PosterioMoveSlightlyMesial;
				else
					res = OrthoMoveableToothMode.NotSet;
			}
			// The distal variant maps the same way: number 6 or higher becomes
			// PosterioMoveSlightlyDistal, anything lower becomes NotSet.
			if(res == OrthoMoveableToothMode.PosterioDistalMoveDisabled) {
				if(t.ToothNumber >= 6)
					res = OrthoMoveableToothMode.PosterioMoveSlightlyDistal;
				else
					res = OrthoMoveableToothMode.NotSet;
			}
			// NotSet, whether stored or produced by the mappings above, is replaced by the
			// application-wide default, so the result is never NotSet unless that default is.
			if(res == OrthoMoveableToothMode.NotSet)
				res = (OrthoMoveableToothMode)DentalData.Config.ApplicationSettings.OrthoMoveableToothModeDefault;
			return res;
		}

		/// <summary>
		/// Metadata key prefixes. Every per-step key is built as prefix, underscore, step index
		/// (for example the matrix of step 2 is stored under "Ortho_IntermediateStepMatrix_2"),
		/// while the count key is stored once per part.
		/// </summary>
		private string StepCountMarker = "Ortho_IntermediateStepCount";
		private string StepMatrixMarker = "Ortho_IntermediateStepMatrix";
		private string StepNameMarker = "Ortho_IntermediateStepName";
		private string StepCreatedTimestampMarker = "Ortho_IntermediateStepCreatedTimestamp";
		private string StepLastModifiedTimestampMarker = "Ortho_IntermediateStepLastModifiedTimestamp";
		private string StepTimeMarkerFormat = "yyyyMMddHHmmss"; //Should use Z at the end "yyyyMMddHHmmssZ", but not to have backward compatibility
		private string StepGuidMarker = "Ortho_IntermediateStepGuid";
		private string StepReadOnlyMarker = "Ortho_IntermediateIsReadOnly";

		#region Intermediate Steps (Undo/Redo)

		/// <remarks>
		/// This method takes the matrices stored in the <c>IList{IntermediateStep}</c> and writes them into the Meshes as metadata.
		/// </remarks>
		public void StoreStepsInMeshData(IList<IntermediateStep> steps)
		{
			// Every part that appears in any step gets the full step count, even for steps it is
			// not in; on restore such gaps are filled with identity.
			var parts = steps.SelectMany(s => s.ToothParts).Distinct();
			// Clearing uses each part's previously stored count, so it must run before the new
			// count is written.
			foreach(var tp in parts) ClearStepData(tp);
			var stepCount = steps.Count;
			foreach(var tp in parts) WriteStepCount(tp, stepCount);

			// The list index becomes the stored step id, so step order is preserved through the
			// index rather than through any stored field.
			for(var stepId = 0; stepId < stepCount; stepId++) {
				var step = steps[stepId];
				foreach(var tp in step.ToothParts) WriteStepData(tp, stepId, step[tp], step.Name, step.Guid, step.CreationTime, step.LastModifiedTime, step.IsReadOnly);
			}
		}


		/// <remarks>
		/// This method reads the meshes and checks for intermediatestepcount marker.
		/// The count is used to create that number of intermediatesteps.
		/// Name-marker of steps are also read.
		/// </remarks>
		public IList<IntermediateStep> RestoreStepsFromMeshData(IEnumerable<ToothPart> toothParts)
		{
			var stepCount = 0;
			// The step count is the largest count found on any part. Example: parts storing 3 and
			// 5 give 5 steps, and the first part gets identity matrices for steps 3 and 4. Empty
			// input gives an empty list.
			foreach(var tp in toothParts) stepCount = Math.Max(stepCount, GetStepCount(tp));

			var res = new List<IntermediateStep>();

			for(var stepId = 0; stepId < stepCount; stepId++) {
				var step = new IntermediateStep();
				step.Guid = null;
				step.Name = null;
				step.CreationTime = null;
				step.LastModifiedTime = null;
				res.Add(step);
				// toothParts is enumerated once per step, so it should be a stable collection.
				foreach(var tp in toothParts) {
					Matrix4? m;
					string name;
					string stepGuid;
					DateTime? creationTime;
					DateTime? lastModifiedTime;
					// A part without a matrix for this step contributes identity and none of its
					// other metadata for that step.
					if(!ReadStepData(tp, stepId, out m, out name, out stepGuid, out creationTime, out lastModifiedTime,
							out var isReadOnly) ||
					   !m.HasValue) //Should never be so, but even if it is so, an identity-matrix helps to fill the missing stuff up.
						m = Matrix4.Identity;
					else {
						// Name, timestamps and guid are shared by all parts of a step: the last
						// non-blank value read wins, and the assertions flag parts that disagree.
						if(!string.IsNullOrWhiteSpace(name)) {
							Trace.Assert(step.Name == null || step.Name == name || name == null);
							step.Name = name;
						}
						if(creationTime.HasValue) {
							Trace.Assert(step.CreationTime == null || !creationTime.HasValue ||
							             step.CreationTime == creationTime);
							step.CreationTime = creationTime;
						}
						if(lastModifiedTime.HasValue) {
							Trace.Assert(step.LastModifiedTime == null || !lastModifiedTime.HasValue ||
							             step.LastModifiedTime == lastModifiedTime);
							step.LastModifiedTime = lastModifiedTime;
						}
						if(!string.IsNullOrWhiteSpace(stepGuid)) {
							Trace.Assert(step.Guid == null || step.Guid == stepGuid || stepGuid == null);
							step.Guid = stepGuid;
						}
						// With the setting enabled, steps named with the Fipos generator keyword
						// are forced read-only regardless of what was stored.
						if(DentalData.Config.ApplicationSettings.ExoOrthoFiposProcessorResultsAreReadOnly &&
						   name == IntermediateStep.OrthoFiposGeneratorStepNameKeyword)
							isReadOnly = true;
						// A true from any part makes the step read-only; false is taken only while
						// the step is still undecided.
						if(isReadOnly != null) {
							if(step.IsReadOnly == null || isReadOnly == true)
								step.IsReadOnly = isReadOnly;
						}
					}
					step.AddOrUpdateObjectPosition(tp, m.Value);
				}

				// Step 0 is always the initial setup; an unnamed step 0 also gets the initial-step
				// keyword as its name.
				if(stepId == 0 && string.IsNullOrWhiteSpace(step.Name))
					step.Name = IntermediateStep.InitialStepNameKeyword;

				if(step.Name == IntermediateStep.InitialStepNameKeyword || stepId == 0)
					step.IsInitialSetup = true;
			}
			return res;
		}

		/// <summary>
		/// A part without a stored count reports 0, so it neither adds steps on restore nor needs
		/// clearing.
		/// </summary>
		public int GetStepCount(ToothPart tp) { return tp.GetMeshData_Int(StepCountMarker) ?? 0; }
		public void WriteStepCount(ToothPart tp, int count) { tp.SetMeshData_Int(StepCountMarker, count); }

		/// <summary>
		/// Removes the matrix and name keys for each previously stored step id and then the count;
		/// the other per-step keys are left for WriteStepData to overwrite.
		/// </summary>
		private void ClearStepData(ToothPart tp)
		{
			var stepCount = GetStepCount(tp);
			for (var stepId = 0; stepId < stepCount; stepId++) {
				tp.SetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, stepId), null);
				tp.SetMeshData_String(string.Format("{0}_{1}", StepNameMarker, stepId), null);
			}
			tp.SetMeshData_Int(StepCountMarker, null);
		}

		/// <summary>
		/// Writes one step's metadata for one part; null timestamps, guid and read-only flag are
		/// stored as null values.
		/// </summary>
		public void WriteStepData(ToothPart tp, int stepId, Matrix4 m,
		                          string name, string stepGuid, DateTime? stepTimeCreatedUtc,
		                          DateTime? stepTimeLastModifiedUtc, bool? IsReadOnly)
		{
			tp.SetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, stepId), m);
			tp.SetMeshData_String(string.Format("{0}_{1}", StepNameMarker, stepId), name);
			// Timestamps are converted to UTC and formatted to whole seconds with the invariant
			// culture, so fractional seconds are dropped; this is why the check below compares
			// formatted strings instead of DateTime values.
			tp.SetMeshData_String(string.Format("{0}_{1}", StepCreatedTimestampMarker, stepId),
				stepTimeCreatedUtc == null ? null : stepTimeCreatedUtc.Value.ToUniversalTime().ToString(StepTimeMarkerFormat, CultureInfo.InvariantCulture));
			tp.SetMeshData_String(string.Format("{0}_{1}", StepLastModifiedTimestampMarker, stepId),
				stepTimeLastModifiedUtc == null ? null : stepTimeLastModifiedUtc.Value.ToUniversalTime().ToString(StepTimeMarkerFormat, CultureInfo.InvariantCulture));
			tp.SetMeshData_String(string.Format("{0}_{1}", StepGuidMarker, stepId), stepGuid);
			// The read-only flag is stored as the text "true" or "false", which ReadStepData
			// parses back case-insensitively.
			tp.SetMeshData_String(string.Format("{0}_{1}", StepReadOnlyMarker, stepId), IsReadOnly == null ? null : (IsReadOnly.Value ? "true" : "false"));
			// When CustomerID is 0 and the part has triangles, each write is read back and
			// asserted to round-trip field by field.
			if(ApplicationSettingsProviderCAD.CustomerID == 0) {
				if(tp.TriangleCount > 0) {
					Matrix4? m2;
					var res = ReadStepData(tp, stepId, out m2, out var name2, out var stepGuid2,
						out var creationTime2, out var lastModifiedTime2, out var isReadOnly2);
					Trace.Assert(res);
					Trace.Assert(m2.HasValue && m2.Value.isAlmostEqual_SinglePrecision(m));
					Trace.Assert(name2 == name);
					Trace.Assert(stepGuid2 == stepGuid);
					Trace.Assert(stepTimeCreatedUtc == null ||
					             (creationTime2 != null &&
					              creationTime2.Value.ToString(StepTimeMarkerFormat) ==
					              stepTimeCreatedUtc.Value.ToString(StepTimeMarkerFormat)));
					Trace.Assert(stepTimeLastModifiedUtc == null ||
					             (lastModifiedTime2 != null &&
					              lastModifiedTime2.Value.ToString(StepTimeMarkerFormat) ==
					              stepTimeLastModifiedUtc.Value.ToString(StepTimeMarkerFormat)));
					Trace.Assert(isReadOnly2 == IsReadOnly);
				}
			}
		}

		/// <summary>
		/// Fills every out value independently, but returns true only when the step matrix exists;
		/// callers treat false as "no data for this step".
		/// </summary>
		private bool ReadStepData(ToothPart tp, int stepId, out Matrix4? matrix, out string name, out string stepGuid,
			out DateTime? stepTimeCreatedUTC, out DateTime? stepTimeLastModifiedUTC, out bool? isReadOnly)
		{
			stepTimeCreatedUTC = null;
			stepTimeLastModifiedUTC = null;
			matrix = tp.GetMeshData_Matrix4(string.Format("{0}_{1}", StepMatrixMarker, stepId));
			name = tp.GetMeshData_String(string.Format("{0}_{1}", StepNameMarker, stepId));
			var s = tp.GetMeshData_String(string.Format("{0}_{1}", StepCreatedTimestampMarker, stepId));
			// Timestamps are parsed as UTC with the exact write format; blank or unparsable text
			// leaves the value null.
			if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParseExact(s, StepTimeMarkerFormat, System.Globalization.CultureInfo.InvariantCulture,
				    DateTimeStyles.AssumeUniversal, out var v))
				stepTimeCreatedUTC = v.ToUniversalTime();
			var ss = tp.GetMeshData_String(string.Format("{0}_{1}", StepLastModifiedTimestampMarker, stepId));
			if (!string.IsNullOrWhiteSpace(ss) && DateTime.TryParseExact(ss, StepTimeMarkerFormat, System.Globalization.CultureInfo.InvariantCulture,
				    DateTimeStyles.AssumeUniversal, out v))
				stepTimeLastModifiedUTC = v.ToUniversalTime();
			stepGuid = tp.GetMeshData_String(string.Format("{0}_{1}", StepGuidMarker, stepId));
			var isreadonly =  tp.GetMeshData_String(string.Format("{0}_{1}", StepReadOnlyMarker, stepId));
			// Text other than "true" or "false" (after trimming and lowering) is read as null, the
			// same as absent.
			if (!string.IsNullOrWhiteSpace(isreadonly)) {
				isreadonly = isreadonly.ToLowerInvariant().Trim();
				if (isreadonly == "true")
					isReadOnly = true;
				else if (isreadonly == "false")
					isReadOnly = false;
				else
					isReadOnly = null;
			} else
				isReadOnly = null;
			if (matrix.HasValue) return true;
			return false;
		}

		#endregion

		/// <summary>
		/// Collects the points where the plane cuts the box edges and builds a new box around those
		/// points.
		/// </summary>
		private static OBox3 BoundingBoxOfCutWithPlane(OBox3 box, CPlane p)
		{
			var max = new List<Vec3>();
			foreach(var e in box.Edges) {
				var intersectionPoint = Vec3.Zero;
				if(e.Intersect(p, ref intersectionPoint, false))
					max.Add(intersectionPoint);
			}

			return new OBox3(max);
		}
		/// <summary>
		/// Estimates occlusal, mesial and buccal axes of a segmented tooth part. Returns false only
		/// when tp is null or no occlusal axis is found on it or its original ortho part; a true
		/// result can still leave the mesial and buccal axes zero.
		/// </summary>
		public static bool GetEstimatedAxesOfOrthoSegmentedTooth(ToothPart tp,
			out Vec3 axisO, out Vec3 axisM, out Vec3 axisB)
		{
			axisM = Vec3.Zero;
			axisO = Vec3.Zero;
			axisB = Vec3.Zero;
			if(tp == null)
				return false;
			var t = tp.Tooth;
			// The occlusal axis must come from mesh metadata; without it the original ortho part
			// is tried instead. The check tp != ortPart stops the recursion when tp is already an
			// original part.
			axisO = tp.GetMeshData_Direction("OrthoSegmentedToothOcclusalAxis", true).GetValueOrDefault(Vec3.Zero);
			if(axisO.isNaN_Or_Infinity || axisO.isZeroVector) {
				var ortPart = GetOrthoPartOfVirtualPreparationPart(tp);
				return ortPart != null && tp != ortPart && GetEstimatedAxesOfOrthoSegmentedTooth(ortPart, out axisO, out axisM, out axisB);
			}
			if(t != null) {
				//naive approach : look direction of fully mime-segmented adjacent teeth
				var tooth1 = t.GetNextInMesialDir(ReconstructionTypeCollection.None);
				var tooth2 = t.GetNextInDistalDir(ReconstructionTypeCollection.None);
				var reversedDir = false;
				ToothPart ptp = null;
				// The mesial axis comes from the direction to a neighbor's part of the same type,
				// with the mesial neighbor preferred; a distal neighbor's direction is negated so
				// the axis still points mesially.
				if(tooth1 != null) ptp = tooth1[tp.PartType];
				if(ptp == null && tooth2 != null) {
					ptp = tooth2[tp.PartType];

					if(ptp != null)
						reversedDir = true;
				}
				// If no neighbor has the same part type, each neighbor's highest-level
				// single-tooth part is tried in the same mesial-then-distal order.
				if(ptp == null  && tooth1 != null) ptp = tooth1.PartOfHighestLevelSingleTooth(true);
				if(ptp == null && tooth2 != null) {
					ptp = tooth2.PartOfHighestLevelSingleTooth(true);
					if(ptp != null)
						reversedDir = true;
				}
				if(ptp != null) {
					axisM = ptp.Location - tp.Location;

					if(reversedDir)
						axisM = -axisM;
				}

				// Fallbacks, in order: the tooth's own mesial axis, then the estimate from scan
				// data, otherwise zero.
				if(axisM.isNaN_Or_Infinity || axisM.isZeroVector)
					axisM = t.AxisMesial;

				if(axisM.isNaN_Or_Infinity || axisM.isZeroVector)
					axisM = t.EstimatedAxisMesialFromScanData ?? Vec3.Zero;

				if(!axisM.isNaN_Or_Infinity && !axisM.isZeroVector) {
					// Projecting onto the plane perpendicular to the occlusal axis makes the
					// mesial axis orthogonal to it before the buccal axis is derived from both.
					axisM = new CPlane(axisO, 0).projectVector(axisM).GetNormalized();

					axisB = t.CalculateAxisBuccal(axisM, axisO);
				}
			}
			return true;
		}
		/// <summary>
		/// Returns the movement of the VORestsMarginalAdaptationExactMargin part relative to the
		/// A_CorrGingiva part of the same tooth; it is Identity when the tooth or either part is
		/// missing, and a missing movement counts as Identity.
		/// </summary>
		public static Matrix4 GetTransformation(Tooth tooth)
		{
			var res = Matrix4.Identity;
			if(tooth == null)
				return res;


			var jawScan = tooth[ToothPartType.A_CorrGingiva];
			var jawScanOrthoPart = tooth[ToothPartType.VORestsMarginalAdaptationExactMargin];

			if(jawScanOrthoPart != null && jawScan != null) {
				var jawScanToScreen = GetMovementMatrixRelativeToTheJawScan(jawScan).GetValueOrDefault(Matrix4.Identity);
				var jawScanOrthoPartToScreen = GetMovementMatrixRelativeToTheJawScan(jawScanOrthoPart).GetValueOrDefault(Matrix4.Identity);
				res = jawScanToScreen.Inverse() * jawScanOrthoPartToScreen;
			}
			return res;
		}

		/// <summary>
		/// Chooses the part of the neighbor tooth that tpToModify should adapt against. The
		/// neighbor's part of the same type wins; otherwise a type-specific fallback chain runs,
		/// and finally A_CorrGingiva and VOCorrGingivaMarginalAdaptationModel are tried. Returns
		/// null if nothing matches.
		/// </summary>
		public static ToothPart GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(
			Tooth thisTooth, ToothPart tpToModify, Tooth Neighbor)
		{
			if(tpToModify == null)
				return null;
			if(thisTooth == null)
				thisTooth = tpToModify.Tooth;

			if(tpToModify.Tooth != null && thisTooth != tpToModify.Tooth)
				throw new ArgumentException("Exactly one tooth should be present");
			if(Neighbor != null && Neighbor == thisTooth)
				throw new ArgumentException("Neighbor==Tooth");

			// Neighbor is dereferenced here, so callers must pass a non-null neighbor; the check
			// above only rejects a neighbor equal to this tooth.
			var neighborAlternative = Neighbor[tpToModify.PartType];
			if(neighborAlternative == null) {
				switch(tpToModify.PartType) {
					case ToothPartType.A_CorrGingiva:
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingiva];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMarginalAdaptationModel];
						break;
					case ToothPartType.VORestsMarginalAdaptationExactMargin:
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.VORestsMarginalAdaptationExactMargin];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingiva];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMarginalAdaptationModel];
						break;
					case ToothPartType.A_CorrGingivaMesior:
					case ToothPartType.A_CorrGingivaDistor: {
						// For these gingiva parts the call is redirected to this tooth's middle
						// adaptation model (distal for bridge abutments, otherwise mesial, with
						// mesial as fallback). The recursion ends because that part type has its
						// own case.
						var oth = thisTooth.ReconstructionType == ReconstructionType.BridgeAbutment
							? thisTooth[ToothPartType.VOCorrGingivaMiddleAdaptationModelDistal] //Backward compatibility
							: thisTooth[ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial];
						if(oth == null)
							oth = thisTooth[ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial];
						if(oth != null)
							return GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(
								thisTooth, oth, Neighbor);
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
					}
						break;
					case ToothPartType.A_CorrGingivaMesioOcclusoMarginal:
					case ToothPartType.A_CorrGingivaDistoLingualMarginal: {
						// Same redirection as above but to the marginal adaptation models; the
						// neighbor lookups below run only when this tooth has neither.
						var oth = thisTooth.ReconstructionType == ReconstructionType.BridgeAbutment
							? thisTooth[ToothPartType.VOCorrGingivaMarginalAdaptationModelDistal] //Backward compatibility
							: thisTooth[ToothPartType.VOCorrGingivaMarginalAdaptationModelMesial];
						if(oth == null)
							oth = thisTooth[ToothPartType.VOCorrGingivaMarginalAdaptationModelMesial];
						if(oth != null)
							return GetPreferredToothPartNeighborPartForAdaptationToOcclusionOrApproximalNeighbor(
								thisTooth, oth, Neighbor);
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesioOcclusoMarginal];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistoLingualMarginal];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
						if(neighborAlternative == null)
							neighborAlternative = Neighbor[ToothPartType.VORestsMarginalAdaptationExactMargin];
					}
						break;
					case ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial: {
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelDistal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
						}
						break;
					case ToothPartType.VOCorrGingivaMiddleAdaptationModelDistal: {
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
						}
						break;
					case ToothPartType.VOCorrGingivaMarginalAdaptationModelMesial: {
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMarginalAdaptationModelDistal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelDistal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesioOcclusoMarginal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistoLingualMarginal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VORestsMarginalAdaptationExactMargin];
						}
						break;
					case ToothPartType.VOCorrGingivaMarginalAdaptationModelDistal: {
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMarginalAdaptationModelMesial];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelDistal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMiddleAdaptationModelMesial];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesioOcclusoMarginal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistoLingualMarginal];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaMesior];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.A_CorrGingivaDistor];
							if(neighborAlternative == null)
								neighborAlternative = Neighbor[ToothPartType.VORestsMarginalAdaptationExactMargin];
						}
						break;
					// Part types without a fallback chain throw, but only when the neighbor lacks
					// the same type; if it has it, the switch is never reached.
					default:
						throw new
							Exception("VirtualPreparationAdaptedToothModelParts Undefined " +
							          tpToModify.PartType);
				}
			}
			// The common final fallbacks apply after every case, including the ones whose chains
			// were exhausted.
			if(neighborAlternative == null)
				neighborAlternative = Neighbor[ToothPartType.A_CorrGingiva];
			if(neighborAlternative == null)
				neighborAlternative = Neighbor[ToothPartType.VOCorrGingivaMarginalAdaptationModel];
			return neighborAlternative;
		}
	}
}
