/*
 * Holds the data behind a surgical guide report. One SurgicalGuideProtocolInformationItem per
 * implant carries preformatted display strings, images and signature flags for the implant,
 * sleeve, drill, kit and drill protocol, plus an ordered list of DrillProtocolStepInformationItem
 * steps. Each step is filled from surgical kit components and a Tooth through AddToolSize,
 * AssignColor and AddToolDescriptionWithIcon, which append to the step's lists and set its colors.
 * ToolDescriptionWithIcon reads its icon size and margin from a static dictionary shared by all
 * instances, which its constructor extends with a default entry for any new keyword.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.Constants;
using DentalData.Plugins;
using DentalData.Prosthesis;
using DentalData.Surgery;
using DentalData.SurgicalGuide;
using DentalData.Texts;
using DentalHelperLib.Drawing;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalHelperLib.MultilingualText.Utility;
using DentalHelperLib.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using LibraryPartInfoNS = DentalData.LibraryPartInfoNS;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// Per-implant report record; most values are set by the caller as ready-to-show strings, while
    /// the image properties convert their System.Drawing sources again on every read.
    /// </summary>
    public class SurgicalGuideProtocolInformationItem
    {
        /// <summary>
        /// Initialized to an empty list so the line-height properties below can read Count without
        /// a null check.
        /// </summary>
        public List<DrillProtocolStepInformationItem> DrillProtocolStepInformationItems { get; set; } =
            new List<DrillProtocolStepInformationItem>();

        #region implant information
        public string ToothNumberForDisplay { get; set; }

        public string ImplantModel { get; set; }

        public string ImplantManufacturer { get; set; }

        public string ImplantArticleNumber { get; set; }

        public string ImplantLengthForDisplay { get; set; }

        public string ImplantBodyDiameterForDisplay { get; set; }

        public string ImplantPlatformDiameterForDisplay { get; set; }

        public bool ImplantWasSigned { get; set; }

        public string ImplantLegalInformation { get; set; }

        public string ImplantComment { get; set; }

        public string ImplantPartName { get; set; }

        public bool HasInconsistentImplantSignatureAfterImport { get; set; }

        public string ImplantSignedInfoText { get; set; }

        /// <summary>
        /// Builds a new WPF Image control on each access, or returns null when ImplantDrawingImage
        /// is null.
        /// </summary>
        public Image ImplantImage => GetImage(ImplantDrawingImage);

        /// <summary>
        /// The null check lets a missing drawing produce no control at all; otherwise the source is
        /// converted through ImageHelper.ConvertToWpfImage.
        /// </summary>
        private Image GetImage(System.Drawing.Image drawingImage)
        {
            if (drawingImage == null)
            {
                return null;
            }

            return new Image()
            {
                Source = ImageHelper.ConvertToWpfImage(drawingImage)
            };
        }

        public System.Drawing.Image ImplantDrawingImage { get; set; }

        public bool IsPlaceholderImplant { get; set; }

        public System.Drawing.Color? ImplantReferenceColor { get; set; }

        #endregion

        #region sleeve information

        public string SleeveModel { get; set; }

        public string SleeveManufacturer { get; set; }

        public string SleeveArticleNumber { get; set; }

        public string SleeveHeightForDisplay { get; set; }

        public string SleeveInnerDiameterForDisplay { get; set; }

        public string OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay { get; set; }

        public bool SleeveWasSigned { get; set; }

        public string SleeveSignedInfoText { get; set; }

        /// <summary>
        /// Same conversion as ImplantImage, applied to SleeveDrawingImage.
        /// </summary>
        public Image SleeveImage => GetImage(SleeveDrawingImage);

        public System.Drawing.Image SleeveDrawingImage { get; set; }

        public double SleeveReferenceToApicalImplantEnd { get; set; }

        public string SleeveReferenceToApicalImplantEndForDisplay { get; set; }

        public string SleeveDisplayInformation { get; set; }

        public string SleeveLegalInformation { get; set; }

        public string SleeveComment { get; set; }

        public bool HasChangedSleeveConfigurationAfterImport { get; set; }

        public System.Drawing.Color? SleeveReferenceColor { get; set; }

        #endregion

        #region drill information

        public string DrillLengthForDisplay { get; set; }

        public string DrillDiameterForDisplay { get; set; }

        public System.Windows.Media.Brush DrillColor { get; set; }

        public string DrillManufacturer { get; set; }

        public string DrillArticleName { get; set; }

        public string DrillArticleNumber { get; set; }

        public string DrillHandleDescription { get; set; }

        public string DrillHandleOuterDiameterForDisplay { get; set; }

        public string DrillHandleInnerDiameterForDisplay { get; set; }

        public string DrillHandleDepthOffsetForDisplay { get; set; }

        public Image DrillHandleIcon { get; set; }

        public string DrillDisplayInformation { get; set; }

        public string DrillLegalInformation { get; set; }

        public bool IsGenericKitSelected { get; set; }

        public bool IsFreelyPositioned { get; set; }

        public bool KitWasSigned { get; set; }

        public string KitSignedInfoText { get; set; }

        public bool HasChangedKitConfigurationAfterImport { get; set; }

        public string DrillHandleLegalInformation { get; set; }

        public string DrillComment { get; set; }

        public string DrillHandleComment { get; set; }

        public string DrillProtocolInformation { get; set; }

        #endregion

        #region drill protocol information

        public string DrillProtocolKitDescription { get; set; }

        public string DrillProtocolManufacturer { get; set; }

        public bool DrillProtocolWasSigned { get; set; }

        public string DrillProtocolSignedText { get; set; }

        /// <summary>
        /// Unlike ImplantImage, this passes the drawing image straight to
        /// ImageHelper.ConvertToWpfImage without GetImage's null check, and converts again on each
        /// read.
        /// </summary>
        public BitmapImage ImplantOverviewImageForDrillProtocol =>
            ImageHelper.ConvertToWpfImage(ImplantOverviewDrawingImageForDrillProtocol);


        public System.Drawing.Image ImplantOverviewDrawingImageForDrillProtocol { get; set; }

        public BitmapImage SleeveOverviewImageForDrillProtocol =>
            ImageHelper.ConvertToWpfImage(SleeveOverviewDrawingImageForDrillProtocol);

        public System.Drawing.Image SleeveOverviewDrawingImageForDrillProtocol { get; set; }

        public List<CrossSectionImage> ImplantCrossSectionImagesForDrillProtocol { get; set; }

        public IEnumerable<string> DrillProtocolTags { get; set; }

        public BitmapSource DrillProtocolSupplierImage { get; set; }

        public BitmapSource ImplantSupplierImage { get; set; }

        public BitmapSource SleeveSupplierImage { get; set; }


        /// <summary>
        /// All three line heights come from the first step only, so later steps' values are
        /// ignored; with no steps each reads 0, e.g. an item whose step list is empty reports
        /// SleeveTopLineHeight 0.
        /// </summary>
        public double SleeveTopLineHeight => DrillProtocolStepInformationItems.Count > 0
            ? DrillProtocolStepInformationItems[0].SleeveTopLineHeight
            : 0;

        public double ImplantTopLineHeight => DrillProtocolStepInformationItems.Count > 0
            ? DrillProtocolStepInformationItems[0].ImplantTopLineHeight
            : 0;

        public double ImplantBottomLineHeight => DrillProtocolStepInformationItems.Count > 0
            ? DrillProtocolStepInformationItems[0].ImplantBottomLineHeight
            : 0;

        #endregion
    }

    public class DrillProtocolStepInformationItem
    {
        public uint Id { get; set; }

        public string Comment { get; set; }

        public Color? SleeveColor { get; set; }

        /// <summary>
        /// Converted from DrawingImage on every read, so each access yields a new BitmapImage.
        /// </summary>
        public BitmapImage Image => ImageHelper.ConvertToWpfImage(DrawingImage);


        public System.Drawing.Image DrawingImage { get; set; }

        /// <summary>
        /// Has no initializer; the caller must assign a list before calling AddToolSize, otherwise
        /// the Add call throws a NullReferenceException.
        /// </summary>
        public List<ToolSize> ToolSizes { get; set; }

        /// <summary>
        /// Also uninitialized; a list must be assigned before AddToolDescriptionWithIcon inserts
        /// into it.
        /// </summary>
        public List<ToolDescriptionWithIcon> ToolDescriptionWithIcons { get; set; }

        public Color? DrillHandleColor { get; set; }

        public Color? DrillHandleColor2 { get; set; }

        public Color? ImplantColor { get; set; }

        public Color? ToolColor { get; set; }

        public Color? ToolColor2 { get; set; }

        public string DrillHandleDepthOffset { get; set; }

        public double SleeveTopLineHeight { get; set; }

        public double ImplantTopLineHeight { get; set; }

        public double ImplantBottomLineHeight { get; set; }

        public bool IsFirstStepWithTissuePunch { get; set; }

        public bool IsLastStepWithImplantDriver { get; set; }

        public bool IsLastDrillStep { get; set; }

        public bool IsSingleStep { get; set; }

        /// <summary>
        /// Appends size entries for one component: a tissue punch with a specified diameter adds
        /// one "Ø" entry and stops; a drill adds "Ø" then "L" for whichever values are specified,
        /// so a drill with both yields two entries in that order; an implant driver adds its length
        /// name as whole text.
        /// </summary>
        public void AddToolSize(ISurgicalKitComponent component)
        {
            if (component == null)
            {
                return;
            }

            // A tissue punch without a specified diameter is not handled here and falls through to
            // the type checks below.
            if (component is TissuePunch tissuePunch && tissuePunch.TissuePunchDiameterSpecified)
            {
                ToolSizes.Add(new ToolSize { Measure = "Ø", Value = SurgicalGuideReport.ConvertDoubleToStringForReport(tissuePunch.TissuePunchDiameter, ""), Units = "mm" });
                return;
            }
            if (component is Drill inst)
            {
                if (inst.DrillDiameterSpecified)
                {
                    ToolSizes.Add(new ToolSize { Measure = "Ø", Value = SurgicalGuideReport.ConvertDoubleToStringForReport(inst.DrillDiameter, ""), Units = "mm" });
                }
                if (inst.DrillLengthSpecified)
                {
                    ToolSizes.Add(new ToolSize { Measure = "L", Value = SurgicalGuideReport.ConvertDoubleToStringForReport(inst.DrillLength, ""), Units = "mm" });
                }
            }
            else if (component is ImplantDriver impDriver)
            {
                // Only FullSizeText is set, so Measure, Value and Units keep their empty-string
                // defaults.
                ToolSizes.Add(new ToolSize { FullSizeText = impDriver.ImplantDriverLengthName });
            }
        }

        /// <summary>
        /// Converts the component's two reference colors only when flagged as specified; an
        /// unspecified color is written as null and clears any earlier value. Drill handles fill
        /// the DrillHandleColor pair, and every other component type fills the ToolColor pair, so a
        /// later non-handle component replaces the tool colors of an earlier one.
        /// </summary>
        public void AssignColor(ISurgicalKitComponent component)
        {
            if (component == null)
            {
                return;
            }

            Color? color = null, color2 = null;
            if (component.ReferenceColorSpecified)
            {
                color = component.ReferenceColor.Value.ToWPFColor();
            }
            if (component.ReferenceColor2Specified)
            {
                color2 = component.ReferenceColor2.Value.ToWPFColor();
            }
            if (component is DrillHandle)
            {
                DrillHandleColor = color;
                DrillHandleColor2 = color2;
                return;
            }
            ToolColor = color;
            ToolColor2 = color2;
        }

        /// <summary>
        /// Looks up the localized part info for the component on the given tooth and adds nothing
        /// when none is found. The description reads "PartName (PartNumber)"; drill handles use the
        /// handle icon and are inserted at index 0 so they lead the list, and all other components
        /// use the drill icon and are appended in call order.
        /// </summary>
        public void AddToolDescriptionWithIcon(ISurgicalKitComponent component, Tooth tooth)
        {
            if(component == null)
            {
                return;
            }
            var partInfo = GetPartInfo(component, tooth);
            if (partInfo != null)
            {
                bool isDrillHandle = component is DrillHandle;
                string keyword = isDrillHandle ? "DrillHandle_64x64" : "Drill_128x128";
                ToolDescriptionWithIcons.Insert(isDrillHandle ? 0 : ToolDescriptionWithIcons.Count, new ToolDescriptionWithIcon(keyword, partInfo.PartName + " (" + partInfo.PartNumber + ")"));
            }
        }

        /// <summary>
        /// Maps the component type to the tooth part slot it is planned in; any type other than the
        /// four handled here yields null.
        /// </summary>
        private LibraryPartInfoNS.PartInfo GetPartInfo(ISurgicalKitComponent component, Tooth tooth)
        {
            if (component is DrillHandle)
            {
                return GetPartInfo(tooth[ToothPartType.SurgicalDrillHandle]);
            }
            else if (component is Drill)
            {
                return GetPartInfo(tooth[ToothPartType.SurgicalDrill]);
            }
            else if (component is TissuePunch)
            {
                return GetPartInfo(tooth[ToothPartType.TissuePunch]);
            }
            else if (component is ImplantDriver)
            {
                return GetPartInfo(tooth[ToothPartType.ManualImplantDriver]);
            }
            return null;
        }

        /// <summary>
        /// Reads only the first entry of LibraryPartInfo.Parts, indexed by the application's
        /// language id, and returns null when the part, its library info, its parts or the
        /// localized entry is null.
        /// </summary>
        private LibraryPartInfoNS.PartInfo GetPartInfo(ToothPart part)
        {
            LibraryPartInfoNS.PartInfo partInfo = null;
            if (part != null && part.LibraryPartInfo != null && part.LibraryPartInfo.Parts != null && part.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
            {
                partInfo = part.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
            return partInfo;
        }
    }

    public class ToolDescriptionWithIcon
    {
        /// <summary>
        /// Registers an unknown keyword with a default size of 20 and a right margin of 3 in the
        /// shared dictionary, so IconSize and IconMargin find the keyword passed here; an existing
        /// entry, such as the preset drill icon, is left unchanged.
        /// </summary>
        public ToolDescriptionWithIcon(string iconKeyword, string description)
        {
            IconKeyword = iconKeyword;
            Description = description;
            if (!iconSizes.ContainsKey(IconKeyword))
            {
                iconSizes.Add(IconKeyword, (20, new Thickness(0, 0, 3, 0)));
            }
        }

        /// <summary>
        /// Static and shared by all instances; it starts with only the drill icon, at size 35 with
        /// negative side margins, so "DrillHandle_64x64" receives the default entry the first time
        /// it is used.
        /// </summary>
        private static Dictionary<string, (double, Thickness)> iconSizes = new Dictionary<string, (double, Thickness)>()
        {
            { "Drill_128x128", (35, new Thickness(-10, 0, -2, 0)) }
        };


        public string IconKeyword { get; set; }

        /// <summary>
        /// Both lookups use the dictionary indexer, so assigning IconKeyword later to an
        /// unregistered key makes them throw KeyNotFoundException.
        /// </summary>
        public double IconSize => iconSizes[IconKeyword].Item1;
        public Thickness IconMargin => iconSizes[IconKeyword].Item2;

        public string Description { get; set; }
    }

    /// <summary>
    /// A size is shown either as one FullSizeText or as Measure, Value and Units parts; every field
    /// defaults to an empty string rather than null.
    /// </summary>
    public class ToolSize
    {
        public string FullSizeText { get; set; } = string.Empty;
        public string Measure { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
    }

    /// <summary>
    /// Flags stored as public fields, each false until the caller sets it.
    /// </summary>
    public class OptionalPropertiesForReport
    {
        public bool HasSignedLibraries;

        public bool HasFreelyPositionedSleeves;

        public bool SurgicalGuideSleeveConfigurationWasChangedAfterImport;

        public bool HasDrillColors;

        public bool HasDrillHandles;

        public bool HasDrillHandleIcons;

        public bool SurgicalGuideKitConfigurationWasChangedAfterImport;

        public bool SurgicalGuideDrillProtocolWasChangedAfterImport;

        public bool HasDrillProtocol;
    }
}
