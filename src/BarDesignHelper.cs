/*
 * Decides, per tooth, whether a bar and bar pillar may be designed, whether bar design shows up in
 * the wizard, and whether a split bar is planned. GetBarDesignMode is the central decision; the
 * other checks compare its result against thresholds, which relies on the declaration order of
 * BarDesignMode. Every decision is made fresh from the tooth's reconstruction type, its parts, its
 * construction params and global application settings, and no state is kept between calls.
 * IsSplitDentureBar instead inspects a single part's mesh data.
 */
using System.Security.Cryptography;
using DentalBaseDotNet;
using DentalData;
using System.Collections.Generic;
using System.Linq;
using System;

namespace DentalHelperLib {
	public class BarDesignHelper {
		#region Common properties
		public static bool IsBarDesignAllowed(Tooth t) {
			if(t == null) return false;
			// Any mode at or below Never counts as not allowed, so the result depends on the enum
			// ordering.
			if(GetBarDesignMode(t) <= BarDesignMode.Never) return false;
			return true;
		}

		public static bool IsBarDesignInWizard(Tooth t) {
			if(t == null) return false;
			if(GetBarDesignMode(t) < BarDesignMode.AlwaysCreateGenerate) return false;
			return true;
		}

		public static bool IsBarDesignInWizardOrBarAlreadyExists(Tooth t) {
			if(t == null) return false;
			if(t[ToothPartType.Bar] != null) return true;
			return IsBarDesignInWizard(t);
		}

		public static BarDesignMode GetBarDesignMode(Tooth t) {
			if(t == null) return BarDesignMode.Never;
			// Bar reconstruction types get the strongest mode before any setting or part check, so
			// the gates below never apply to them.
			if(ReconstructionTypeCollection.Bars.Contains(t.ReconstructionType)) return BarDesignMode.AlwaysCreateGenerateEvenForDefaultReconstructionType;
			if(false == Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed) return BarDesignMode.Never;
			if(ReconstructionTypeCollection.HealthyToothOrPreviouslyReconstructedTooth.Contains(t.ReconstructionType)) return BarDesignMode.Never;
			BarDesignMode mode = t.GetConstructionParamAsEnum<BarDesignMode>(ConstructionParam.BarDesignMode, BarDesignMode.Default);
			// An unset param only becomes AlwaysCreateForStlExport under the expert setting; an
			// explicitly chosen mode is kept as is.
			if(mode == BarDesignMode.Default && Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeInExpertModeForDefault) mode = BarDesignMode.AlwaysCreateForStlExport;
			bool hasPartsRelevantForBarTopDesign = t[ToothPartType.BarTopRestorationWaxUpGeneratedInput] != null || t[ToothPartType.BarTopRestorationSteBlockInput] != null || t[ToothPartType.VirtualGingiva] != null || VirtualGingivaDesignHelper.GetDesignMode(t) > VirtualGingivaDesignMode.Never;
			// Without bar-top input parts, a virtual gingiva, or a virtual gingiva design mode
			// above Never, the configured mode is overridden to Never.
			if(hasPartsRelevantForBarTopDesign == false) return BarDesignMode.Never;
			return mode;
		}

		public static bool BarPillarDesignRequested(Tooth t, bool toothMustRecieveTheBar) {
			if(t == null) return false;
			// An existing pillar part always counts as requested.
			if(t[ToothPartType.BarPillar] != null) return true;
			bool allowed = BarDesignHelper.IsBarDesignAllowed(t);
			// toothMustRecieveTheBar lets a tooth pass where bar design is not allowed, but the
			// primary telescope branch below still rejects it.
			if(allowed == false && toothMustRecieveTheBar == false) return false;
			bool isPrimaryTelescope = t[ToothPartType.PrimaryTelescope] != null;
			bool isCopingOrCrown = t[ToothPartType.Crown] != null || t[ToothPartType.PreparedTeeth] != null;
			bool hasPartsRelevantForBarTopDesign = t[ToothPartType.VirtualGingiva] != null || t[ToothPartType.BarTopRestorationSteBlockInput] != null || t[ToothPartType.BarTopRestorationWaxUpGeneratedInput] != null || t[ToothPartType.BarTopRestorationTransition] != null;
			// A tooth with no crown, prepared tooth or primary telescope part gets a pillar
			// whenever it reaches this point.
			if(isCopingOrCrown == false && isPrimaryTelescope == false) return true;
			if(isPrimaryTelescope == true) {
				if(allowed == false) return false;
				// The setting is a nullable bool; when it is unset, the presence of bar-top parts
				// decides. For example, an unset setting with a virtual gingiva part yields true.
				if(Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeBarPillarForPrimaryTelescope.GetValueOrDefault(hasPartsRelevantForBarTopDesign) == true) return true;
				return false;
			}
			if(isCopingOrCrown == true) {
				// Offset copings and other copings or crowns each use their own setting, with the
				// same fallback to bar-top parts.
				if(t.ReconstructionType == ReconstructionType.OffsetCoping) {
					if(Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeBarPillarForOffsetCoping.GetValueOrDefault(hasPartsRelevantForBarTopDesign) == true) return true;
					return false;
				} else {
					if(Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeBarPillarForAdaptedCopingOrCrown.GetValueOrDefault(hasPartsRelevantForBarTopDesign) == true) return true;
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns <b>null</b> if the status ist not clear. If <b>true</b> or <b>false</b> then a <i>BarIsSplit</i> was planned.
		/// </summary>
		/// <param name="t"></param>
		/// <param name="assumeThatBarDesignAlreadyStarted"></param>
		/// <returns></returns>
		public static bool? SplitBarDesignIsPlannedInWizard(Tooth t, bool assumeThatBarDesignAlreadyStarted = false) {
			if(t == null) return null;
			BarDesignMode mode = BarDesignHelper.GetBarDesignMode(t);
			// Modes up to AlwaysCreateForStlExport never plan a split unless the caller states
			// that bar design already started.
			if(assumeThatBarDesignAlreadyStarted == false && mode <= BarDesignMode.AlwaysCreateForStlExport) return false;
			// Bar reconstruction types may only split when the mode is
			// AlwaysKeepFullArchAsOneBarEvenIfSplitCurveDefined.
			if(ReconstructionTypeCollection.Bars.Contains(t.ReconstructionType) && mode != BarDesignMode.AlwaysKeepFullArchAsOneBarEvenIfSplitCurveDefined) return false;
			if(SplitBarDesignCurveDrawingCouldBePossibleWithCurrentParts(t) == false) return false;
			return true;
		}

		/// <summary>
		/// Returns <b>false</b> if the we do not have the necessary parts ready yet.
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public static bool SplitBarDesignCurveDrawingCouldBePossibleWithCurrentParts(Tooth t) {
			if(t == null) return false;
			// Any of the split-denture input parts is enough on its own to allow drawing the
			// curve.
			if(t.GetPartByType(ToothPartTypeCollection.SplitDentureInputPartsForCurve) != null) return true;
			if(t[ToothPartType.VirtualGingiva] != null && t[ToothPartType.VirtualGingivaAnchorMarginLine] != null) {
				if(Config.ApplicationSettings.BarSplitDentureDesignAllowForVirtualGingiva) return true;
				// The thimble path requires the param to be set above
				// CreateBasedOnLibrarySettings, which is also its value when the param is unset.
				if(Config.ApplicationSettings.BarSplitDentureDesignAllowForThimbleGingiva && t.GetConstructionParamAsEnum<ThimbleCrownDesignMode>(ConstructionParam.ThimbleGingivaDesignAllowed, ThimbleCrownDesignMode.CreateBasedOnLibrarySettings) > ThimbleCrownDesignMode.CreateBasedOnLibrarySettings) return true;
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Returns <b>true</b> if this part is a part of a denture that was split up in <b>multiple</b> restorations.
		/// It may include the following restorations: VirtualGingiva, BarTop, Healthy, MaterialGap, Bar.
		/// </summary>
		public static bool IsSplitDentureBar(ToothPart tp) {
			if(tp != null && ToothPartTypeCollection.BarPartsWithMerged.Contains(tp.PartType) && tp.TriangleCount > 0) {
				// A missing mesh value is read as 0, so only parts that carry a positive flag and
				// have triangles count as split.
				return tp.GetMeshData_Int("BarControlSplitDenture").GetValueOrDefault(0) > 0;
			}
			return false;
		}
	}
}
