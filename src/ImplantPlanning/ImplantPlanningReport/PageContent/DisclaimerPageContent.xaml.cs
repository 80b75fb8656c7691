/*
 * Supplies the disclaimer page of a planning report with its header, its disclaimer text and a
 * list of notes. The constructor makes the control its own data context, so its XAML binds
 * straight to these properties, and picks the surgical guide or the implant planning disclaimer
 * text. Code building the report then sets the flags for the cases the user accepted; every flag
 * setter raises a change of Notes, whose getter turns each set flag into one translated line.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using DentalConfig;
using DentalData;
using DentalHelperLib.PlanningReport.Interfaces;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent
{
    /// <summary>
    /// Disclaimer page of the planning reports: the disclaimer text and one note for each case
    /// the user accepted during planning or guide design.
    /// </summary>
    public partial class DisclaimerPageContent : UserControl, IContentInfo, INotifyPropertyChanged
    {
        public DisclaimerPageContent(Jaw jaw, bool isSurgicalGuideReport)
        {
            // Set before InitializeComponent, so bindings created from the XAML already see this
            // control as their source.
            DataContext = this;
            InitializeComponent();
            ContentInformation = ConfigBase.Translation["ImplantPlanningReport.DisclaimerHeader"];
            // isSurgicalGuideReport only chooses between the two disclaimer keys; the header key
            // is the same for both reports.
            DisclaimerText = ConfigBase.Translation[isSurgicalGuideReport ? "SurgicalGuideReport.DisclaimerText" : "ImplantPlanningReport.DisclaimerText"];
        }

        /// <summary>
        /// Get-only and filled once in the constructor, so it never raises a change.
        /// </summary>
        public string DisclaimerText { get; }

        private bool _isEdentulousCaseWithoutAnchorPinsButUserProceeds;
        public bool IsEdentulousCaseWithoutAnchorPinsButUserProceeds
        {
            get { return _isEdentulousCaseWithoutAnchorPinsButUserProceeds; }
            // Raises a change of Notes rather than of this flag, so a view bound to Notes rebuilds
            // its lines; the event fires on every assignment, even when the value stays the same.
            set { _isEdentulousCaseWithoutAnchorPinsButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasIntersectionsWithBottomButUserProceeds;
        public bool HasIntersectionsWithBottomButUserProceeds
        {
            get { return _hasIntersectionsWithBottomButUserProceeds; }
            // Same pattern as every flag below: store the value, then notify Notes.
            set { _hasIntersectionsWithBottomButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasCollissionWithInvasivPartsButUserProceeds;
        public bool HasCollissionWithInvasivPartsButUserProceeds
        {
            get { return _hasCollissionWithInvasivPartsButUserProceeds; }
            // No flag depends on another; any combination can be set, and each adds only its own
            // note.
            set { _hasCollissionWithInvasivPartsButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasIntersectionsWithClearanceObjectsButUserProceeds;
        public bool HasIntersectionsWithClearanceObjectsButUserProceeds
        {
            get { return _hasIntersectionsWithClearanceObjectsButUserProceeds; }
            set { _hasIntersectionsWithClearanceObjectsButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _baseMeshesForGuideDesignWereModifiedByUser;
        public bool BaseMeshesForGuideDesignWereModifiedByUser
        {
            get { return _baseMeshesForGuideDesignWereModifiedByUser; }
            set { _baseMeshesForGuideDesignWereModifiedByUser = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _mergedMeshesWereModifiedByUser;
        public bool MergedMeshesWereModifiedByUser
        {
            get { return _mergedMeshesWereModifiedByUser; }
            set { _mergedMeshesWereModifiedByUser = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _sleeveHasCollisionWithJawScansButUserProceeds;
        public bool SleeveHasCollisionWithJawScansButUserProceeds
        {
            get { return _sleeveHasCollisionWithJawScansButUserProceeds; }
            set { _sleeveHasCollisionWithJawScansButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _anchorPinSafetyDistanceVeryLowButUserProceeds;
        public bool AnchorPinSafetyDistanceVeryLowButUserProceeds
        {
            get { return _anchorPinSafetyDistanceVeryLowButUserProceeds; }
            set { _anchorPinSafetyDistanceVeryLowButUserProceeds = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport;
        public bool HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport
        {
            get { return _hasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport; }
            set { _hasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasUserDefinedBoneSupportedMeshForLowerJaw;
        public bool HasUserDefinedBoneSupportedMeshForLowerJaw
        {
            get { return _hasUserDefinedBoneSupportedMeshForLowerJaw; }
            set { _hasUserDefinedBoneSupportedMeshForLowerJaw = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _surgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject;
        /// <summary>
        /// Upper and lower jaw have separate flags and separate notes, and both can be set at once.
        /// </summary>
        public bool SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject
        {
            get { return _surgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject; }
            set { _surgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _surgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject;
        public bool SurgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject
        {
            get { return _surgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject; }
            set { _surgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide;
        public bool HasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide
        {
            get { return _hasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide; }
            // Setting a flag back to false drops its note at the next enumeration of Notes.
            set { _hasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide = value; RaisePropertyChanged(nameof(Notes)); }
        }

        private bool _hasDrillProtocol;
        public bool HasDrillProtocol
        {
            get { return _hasDrillProtocol; }
            // Its note, when set, is always the last line of the list.
            set { _hasDrillProtocol = value; RaisePropertyChanged(nameof(Notes)); }
        }

        /// <summary>
        /// One line per flag that is set, in the order of the flags above.
        /// </summary>
        public IEnumerable<string> Notes
        {
            // An iterator, so each enumeration reads the flags and translations afresh. Example:
            // with MergedMeshesWereModifiedByUser and HasDrillProtocol set and all others clear,
            // it yields two lines, the merged-mesh note first; with no flag set it yields nothing.
            get
            {
                // Each key is ImplantPlanningReport.Disclaimer. followed by the flag's own
                // property name.
                if (IsEdentulousCaseWithoutAnchorPinsButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.IsEdentulousCaseWithoutAnchorPinsButUserProceeds"];
                if (HasIntersectionsWithBottomButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasIntersectionsWithBottomButUserProceeds"];
                if (HasCollissionWithInvasivPartsButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasCollissionWithInvasivPartsButUserProceeds"];
                if (HasIntersectionsWithClearanceObjectsButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasIntersectionsWithClearanceObjectsButUserProceeds"];
                if (BaseMeshesForGuideDesignWereModifiedByUser)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.BaseMeshesForGuideDesignWereModifiedByUser"];
                if (MergedMeshesWereModifiedByUser)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.MergedMeshesWereModifiedByUser"];
                if (SleeveHasCollisionWithJawScansButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.SleeveHasCollisionWithJawScansButUserProceeds"];
                if (AnchorPinSafetyDistanceVeryLowButUserProceeds)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.AnchorPinSafetyDistanceVeryLowButUserProceeds"];
                if (HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport"];
                if (HasUserDefinedBoneSupportedMeshForLowerJaw)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasUserDefinedBoneSupportedMeshForLowerJaw"];
                if (SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject"];
                if (SurgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.SurgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject"];
                if (HasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide"];
                if (HasDrillProtocol)
                    yield return ConfigBase.Translation["ImplantPlanningReport.Disclaimer.HasDrillProtocol"];
            }
        }

        /// <summary>
        /// Raised only with the name Notes, because no other property of this class notifies.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            // Without subscribers nothing happens.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IContentInfo members
        /// <summary>
        /// The IContentInfo header of the page, filled with the disclaimer header translation in
        /// the constructor and left settable.
        /// </summary>
        public string ContentInformation { get; set; }
        #endregion IContentInfo members
    }
}
