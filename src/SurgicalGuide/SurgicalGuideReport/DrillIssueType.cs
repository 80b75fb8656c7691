/*
 * Classifies drill issues for surgical guide reports; None is the default zero value.
 */
namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport;

public enum DrillIssueType { None, Overdrilling, Underdrilling }
