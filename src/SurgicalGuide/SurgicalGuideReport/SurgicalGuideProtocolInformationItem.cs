/*
 * Data classes behind one row of the surgical guide report. SurgicalGuideProtocolInformationItem
 * holds one tooth's implant, sleeve, drill and drill protocol display values, and its protocol
 * list holds one DrillProtocolStepInformationItem per step. Each step is filled from
 * ISurgicalKitComponent objects through AddToolSize, AssignColor and AddToolDescriptionWithIcon,
 * which produce ToolSize entries, WPF colors and ToolDescriptionWithIcon entries. Images are
 * stored as System.Drawing images and converted to WPF on each read, and the item's line heights
 * come from its first step. A step's ToolSizes and ToolDescriptionWithIcons lists start unset, so
 * the caller must assign them before calling the add methods.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.LibraryPartInfoNS;
using DentalData.SurgicalGuide;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Config = DentalData.Config;
using Image = System.Drawing.Image;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
  /// <summary>
  /// One tooth's entry in the protocol table. Callers set every value, and the class itself only
  /// converts images and reads line heights from the protocol steps.
  /// </summary>
  public class SurgicalGuideProtocolInformationItem
  {
    public SurgicalGuideProtocolInformationItem()
    {
    }

    public string ToothNumberForDisplay
    {
      get;
      set;
    }

    #region Implant Properties

    public string ImplantModel
    {
      get;
      set;
    }

    public string ImplantManufacturer
    {
      get;
      set;
    }

    public string ImplantArticleNumber
    {
      get;
      set;
    }

    public string ImplantLengthForDisplay
    {
      get;
      set;
    }

    public string ImplantBodyDiameterForDisplay
    {
      get;
      set;
    }

    public string ImplantPlatformDiameterForDisplay
    {
      get;
      set;
    }

    public bool ImplantWasSigned
    {
      get;
      set;
    }

    public string ImplantLegalInformation
    {
      get;
      set;
    }

    public string ImplantComment
    {
      get;
      set;
    }

    public string ImplantPartName
    {
      get;
      set;
    }

    public bool HasInconsistentImplantSignatureAfterImport
    {
      get;
      set;
    }

    public string ImplantSignedInfoText
    {
      get;
      set;
    }

    /// <summary>
    /// A null drawing image gives null, and otherwise each read builds a new Image control around a
    /// fresh conversion.
    /// </summary>
    public System.Windows.Controls.Image ImplantImage
    {
      get
      {
        return this.GetImage(this.ImplantDrawingImage);
      }
    }

    public Image ImplantDrawingImage
    {
      get;
      set;
    }

    public bool IsPlaceholderImplant
    {
      get;
      set;
    }

    /// <summary>
    /// Unlike the step colors below, this uses System.Drawing.Color rather than the WPF Color
    /// alias.
    /// </summary>
    public System.Drawing.Color? ImplantReferenceColor
    {
      get;
      set;
    }

    #endregion

    #region Sleeve Properties
    public string SleeveModel
    {
      get;
      set;
    }

    public string SleeveManufacturer
    {
      get;
      set;
    }

    public string SleeveArticleNumber
    {
      get;
      set;
    }

    public string SleeveHeightForDisplay
    {
      get;
      set;
    }

    public string SleeveInnerDiameterForDisplay
    {
      get;
      set;
    }

    public string OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay
    {
      get;
      set;
    }

    public bool SleeveWasSigned
    {
      get;
      set;
    }

    public string SleeveSignedInfoText
    {
      get;
      set;
    }

    public System.Windows.Controls.Image SleeveImage
    {
      get
      {
        return this.GetImage(this.SleeveDrawingImage);
      }
    }

    public Image SleeveDrawingImage
    {
      get;
      set;
    }

    public double SleeveReferenceToApicalImplantEnd
    {
      get;
      set;
    }

    public string SleeveReferenceToApicalImplantEndForDisplay
    {
      get;
      set;
    }

    public string SleeveDisplayInformation
    {
      get;
      set;
    }

    public string SleeveLegalInformation
    {
      get;
      set;
    }

    public string SleeveComment
    {
      get;
      set;
    }

    public bool HasChangedSleeveConfigurationAfterImport
    {
      get;
      set;
    }

    public System.Drawing.Color? SleeveReferenceColor
    {
      get;
      set;
    }
    #endregion

    #region Drill Properties

    public string DrillLengthForDisplay
    {
      get;
      set;
    }

    public string DrillDiameterForDisplay
    {
      get;
      set;
    }

    public Brush DrillColor
    {
      get;
      set;
    }

    public string DrillManufacturer
    {
      get;
      set;
    }

    public string DrillArticleName
    {
      get;
      set;
    }

    public string DrillArticleNumber
    {
      get;
      set;
    }

    public string DrillHandleDescription
    {
      get;
      set;
    }

    public string DrillHandleOuterDiameterForDisplay
    {
      get;
      set;
    }

    public string DrillHandleInnerDiameterForDisplay
    {
      get;
      set;
    }

    public string DrillHandleDepthOffsetForDisplay
    {
      get;
      set;
    }

    public System.Windows.Controls.Image DrillHandleIcon
    {
      get;
      set;
    }

    public string DrillDisplayInformation
    {
      get;
      set;
    }

    public string DrillLegalInformation
    {
      get;
      set;
    }


    public bool IsGenericKitSelected
    {
      get;
      set;
    }

    public bool IsFreelyPositioned
    {
      get;
      set;
    }

    public bool KitWasSigned
    {
      get;
      set;
    }

    public string KitSignedInfoText
    {
      get;
      set;
    }

    public bool HasChangedKitConfigurationAfterImport
    {
      get;
      set;
    }

    public string DrillHandleLegalInformation
    {
      get;
      set;
    }

    public string DrillComment
    {
      get;
      set;
    }

    public string DrillHandleComment
    {
      get;
      set;
    }

    #endregion

    #region Drill Protocol

    /// <summary>
    /// The list starts empty rather than null, so the three line-height getters below return 0
    /// until steps are added.
    /// </summary>
    public List<DrillProtocolStepInformationItem> DrillProtocolStepInformationItems { get; set; } = new List<DrillProtocolStepInformationItem>();
    public string DrillProtocolInformation
    {
      get;
      set;
    }

    public string DrillProtocolKitDescription
    {
      get;
      set;
    }

    public string DrillProtocolManufacturer
    {
      get;
      set;
    }

    public bool DrillProtocolWasSigned
    {
      get;
      set;
    }

    public string DrillProtocolSignedText
    {
      get;
      set;
    }

    /// <summary>
    /// This is recomputed from ImplantOverviewDrawingImageForDrillProtocol on each read, and
    /// nothing is cached.
    /// </summary>
    public BitmapImage ImplantOverviewImageForDrillProtocol
    {
      get
      {
        return ImageHelper.ConvertToWpfImage(ImplantOverviewDrawingImageForDrillProtocol);
      }
    }

    public Image ImplantOverviewDrawingImageForDrillProtocol
    {
      get;
      set;
    }

    public BitmapImage SleeveOverviewImageForDrillProtocol
    {
      get
      {
        return ImageHelper.ConvertToWpfImage(SleeveOverviewDrawingImageForDrillProtocol);
      }
    }

    public Image SleeveOverviewDrawingImageForDrillProtocol
    {
      get;
      set;
    }

    public List<CrossSectionImage> ImplantCrossSectionImagesForDrillProtocol
    {
      get;
      set;
    }

    public IEnumerable<string> DrillProtocolTags
    {
      get;
      set;
    }

    public BitmapSource DrillProtocolSupplierImage
    {
      get;
      set;
    }

    public BitmapSource ImplantSupplierImage
    {
      get;
      set;
    }

    public BitmapSource SleeveSupplierImage
    {
      get;
      set;
    }

    /// <summary>
    /// Only the first step counts: steps with sleeve top heights 4.5 and 6 give 4.5, and no steps
    /// give 0.
    /// </summary>
    public double SleeveTopLineHeight
    {
      get
      {
        if(DrillProtocolStepInformationItems.Count > 0)
          return DrillProtocolStepInformationItems[0].SleeveTopLineHeight;
        return 0;
      }
    }

    /// <summary>
    /// This follows the same rule as SleeveTopLineHeight: the first step's value, or 0 when there
    /// are no steps.
    /// </summary>
    public double ImplantTopLineHeight
    {
      get
      {
        if(DrillProtocolStepInformationItems.Count > 0)
          return DrillProtocolStepInformationItems[0].ImplantTopLineHeight;
        return 0;
      }
    }

    /// <summary>
    /// This follows the same rule as SleeveTopLineHeight: the first step's value, or 0 when there
    /// are no steps.
    /// </summary>
    public double ImplantBottomLineHeight
    {
      get
      {
        if(DrillProtocolStepInformationItems.Count > 0)
          return DrillProtocolStepInformationItems[0].ImplantBottomLineHeight;
        return 0;
      }
    }

    public DrillIssueType DrillIssueType { get; set; }

    #endregion

    #region Helper methods
    /// <summary>
    /// A null input returns null instead of an empty control, so a missing drawing yields no image
    /// at all.
    /// </summary>
    private System.Windows.Controls.Image GetImage(Image drawingImage)
    {
      if(drawingImage == null)
        return null;
      return new System.Windows.Controls.Image
      {
        Source = ImageHelper.ConvertToWpfImage(drawingImage)
      };
    }
    #endregion

  }

  /// <summary>
  /// One drill protocol step. It has tool sizes, colors and labelled icons collected from kit
  /// components, plus flags for the step's position in the protocol and for drill issues.
  /// </summary>
  public class DrillProtocolStepInformationItem
  {
    public uint Id { get; set; }

    public string Comment { get; set; }

    /// <summary>
    /// Color here is the WPF System.Windows.Media.Color, through the file's using alias.
    /// </summary>
    public Color? SleeveColor { get; set; }

    public BitmapImage Image
    {
      get
      {
        return ImageHelper.ConvertToWpfImage(DrawingImage);
      }
    }

    public Image DrawingImage { get; set; }
    /// <summary>
    /// This list is not created here, and AddToolDescriptionWithIcon inserts into it, so it must be
    /// assigned first.
    /// </summary>
    public List<ToolDescriptionWithIcon> ToolDescriptionWithIcons
    {
      get;
      set;
    }

    public Color? DrillHandleColor { get; set; }
    public Color? DrillHandleColor2 { get; set; }
    public Color? ImplantColor { get; set; }

    public Color? ToolColor { get; set; }
    public Color? ToolColor2 { get; set; }
    /// <summary>
    /// This list is not created here, and AddToolSize adds to it, so it must be assigned first. The
    /// two getters below accept null.
    /// </summary>
    public List<ToolSize> ToolSizes { get; set; }

    /// <summary>
    /// The getter returns null when the list is null or empty. Otherwise it returns the first
    /// entry, which is the diameter for a drill that has one.
    /// </summary>
    public ToolSize FirstToolSize
    {
      get
      {
        if(this.ToolSizes == null || this.ToolSizes.Count < 1)
          return null;
        return this.ToolSizes[0];
      }
    }

    /// <summary>
    /// The getter returns null unless at least two sizes exist. A drill with both diameter and
    /// length gives Ø first and L second, so this returns the length.
    /// </summary>
    public ToolSize SecondToolSize
    {
      get
      {
        if(this.ToolSizes == null || this.ToolSizes.Count < 2)
          return null;
        return this.ToolSizes[1];
      }
    }

    public string DrillHandleDepthOffset { get; set; }
    public double SleeveTopLineHeight { get; set; }
    public double ImplantTopLineHeight { get; set; }
    public double ImplantBottomLineHeight { get; set; }
    public bool IsFirstStepWithTissuePunch { get; set; }
    public bool IsLastStepWithImplantDriver { get; set; }
    public bool IsLastDrillStep { get; set; }
    public bool IsSingleStep { get; set; }
    public bool IsDrillStep { get; set; }

    public DrillIssueType DrillIssueType { get; set; }

    public double DrillIssueDistance { get; set; }

    public bool HasOverdrilling { get => DrillIssueType == DrillIssueType.Overdrilling; }

    public bool IsFurthestDrillInUnderdrillingProtocol { get; set; }

    /// <summary>
    /// True for an overdrilling step or a step marked as the furthest drill in an underdrilling
    /// protocol. Among DrillIssueType values, only Overdrilling makes it true by itself.
    /// </summary>
    public bool HasDrillIssue => HasOverdrilling || IsFurthestDrillInUnderdrillingProtocol;

    #region Methods
    /// <summary>
    /// Adds measures in a fixed order. A tissue punch adds one Ø entry, a drill adds up to two (Ø
    /// then L), and an implant driver adds one text-only entry. Measures whose Specified flag is
    /// false are skipped, and null or other component types add nothing.
    /// </summary>
    public void AddToolSize(ISurgicalKitComponent component)
    {
      if(component == null)
        return;

      if(component is TissuePunch tissuePunch && tissuePunch.TissuePunchDiameterSpecified)
      {
        // Numbers are formatted by SurgicalGuideReport.ConvertDoubleToStringForReport and are
        // always labelled in mm.
        ToolSizes.Add(new ToolSize
        {
          Measure = @"Ø",
          Value = SurgicalGuideReport.ConvertDoubleToStringForReport(tissuePunch.TissuePunchDiameter),
          Units = "mm"
        });
      }
      else if(component is Drill drill)
      {
        if(drill.DrillDiameterSpecified)
        {
          ToolSizes.Add(new ToolSize
          {
            Measure = @"Ø",
            Value = SurgicalGuideReport.ConvertDoubleToStringForReport(drill.DrillDiameter),
            Units = "mm"
          });
        }

        // This check comes after the diameter check, so a drill with both measures yields Ø at
        // index 0 and L at index 1. FirstToolSize and SecondToolSize rely on that order.
        if(drill.DrillLengthSpecified)
        {
          ToolSizes.Add(new ToolSize
          {
            Measure = "L",
            Value = SurgicalGuideReport.ConvertDoubleToStringForReport(drill.DrillLength),
            Units = "mm"
          });
        }
      }
      else if(component is ImplantDriver implantDriver)
      {
        // An implant driver has only a length name, so only FullSizeText is set and Measure, Value
        // and Units stay empty.
        ToolSizes.Add(new ToolSize { FullSizeText = implantDriver.ImplantDriverLengthName });
      }
    }

    /// <summary>
    /// Converts the component's reference colors to WPF colors, and a color that is not specified
    /// stays null. A drill handle sets only the handle colors. Any other component overwrites
    /// ToolColor and ToolColor2, so a later call replaces earlier colors, nulls included.
    /// </summary>
    public void AssignColor(ISurgicalKitComponent component)
    {
      if(component == null)
        return;

      Color? color1 = null;
      Color? color2 = null;

      if(component.ReferenceColorSpecified)
        color1 = ColorUtil.ToWPFColor(component.ReferenceColor.Value);
      if(component.ReferenceColor2Specified)
        color2 = ColorUtil.ToWPFColor(component.ReferenceColor2.Value);

      if(component is DrillHandle)
      {
        DrillHandleColor = color1;
        DrillHandleColor2 = color2;
        return;
      }

      ToolColor = color1;
      ToolColor2 = color2;
    }

    /// <summary>
    /// Adds a "PartName (PartNumber)" label taken from the tooth's matching library part. A drill
    /// handle is inserted at index 0 and other tools are appended, so the handle comes first
    /// whatever the call order. Nothing is added when no part info is found.
    /// </summary>
    public void AddToolDescriptionWithIcon(ISurgicalKitComponent component, Tooth tooth)
    {
      if(component == null)
        return;

      var partInfo = GetPartInfo(component, tooth);

      if(partInfo != null)
      {
        var isDrillHandle = component is DrillHandle;
        // These keywords must match keys in ToolDescriptionWithIcon.iconSizes, because IconSize
        // and IconMargin look them up and throw KeyNotFoundException for any other key.
        var iconKeyword = isDrillHandle ? "DrillHandle_64x64" : "Drill_128x128";

        ToolDescriptionWithIcons.Insert(
          isDrillHandle ? 0 : ToolDescriptionWithIcons.Count, 
          new ToolDescriptionWithIcon(iconKeyword, $"{partInfo.PartName} ({partInfo.PartNumber})"));
      }
    }
    #endregion

    #region Helper methods
    /// <summary>
    /// Chooses the tooth part slot by component type and reads part info from the tooth, not from
    /// the component. Other component types return null.
    /// </summary>
    private PartInfo GetPartInfo(ISurgicalKitComponent component, Tooth tooth)
    {
      if(component is DrillHandle)
        return GetPartInfo(tooth[ToothPartType.DrillHandle]);

      if(component is Drill)
        return GetPartInfo(tooth[ToothPartType.Drill]);

      if(component is TissuePunch)
        return GetPartInfo(tooth[ToothPartType.TissuePunch]);

      if(component is ImplantDriver)
        return GetPartInfo(tooth[ToothPartType.ImplantDriver]);

      return null;
    }

    /// <summary>
    /// Uses only the first library part, localized with the application's current LanguageId. Null
    /// comes back when the part, its library info or its Parts is null, or when no entry exists for
    /// that language. An empty Parts collection makes First throw InvalidOperationException.
    /// </summary>
    private PartInfo GetPartInfo(ToothPart part)
    {
      PartInfo result = null;
      if(part != null)
      {
        if(part.LibraryPartInfo != null && part.LibraryPartInfo.Parts != null)
        {
          if(part.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
          {
            result = part.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
          }
        }
      }

      return result;
    }
    #endregion
  }

  public class ToolDescriptionWithIcon
  {
    /// <summary>
    /// Maps each icon keyword to its display size and margin. The two keys are the only keywords
    /// AddToolDescriptionWithIcon produces.
    /// </summary>
    private static readonly Dictionary<string, (double IconSize, Thickness IconMargin)> iconSizes = new Dictionary<string, (double IconSize, Thickness IconMargin)>
    {
      {"Drill_128x128", (35, new Thickness(-10, 0, -2, 0)) },
      {"DrillHandle_64x64", (20, new Thickness(0, 0, 3, 0)) }
    };

    public ToolDescriptionWithIcon(string iconKeyword, string description)
    {
      IconKeyword = iconKeyword;
      Description = description;
    }

    public string IconKeyword { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// The dictionary is looked up on every read, and an unknown IconKeyword throws
    /// KeyNotFoundException.
    /// </summary>
    public double IconSize => iconSizes[IconKeyword].IconSize;

    public Thickness IconMargin => iconSizes[IconKeyword].IconMargin;
  }

  /// <summary>
  /// One tool can have maximum 2 sizes.
  /// </summary>
  public class ToolSize
  {
    /// <summary>
    /// A size uses either FullSizeText alone (implant driver) or Measure, Value and Units together
    /// (for example Ø, 2.8, mm). Unused fields stay empty strings rather than null.
    /// </summary>
    public string FullSizeText { get; set; } = string.Empty;

    public string Measure { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Units { get; set; } = string.Empty;
  }
}
