/*
 * Sets color and render effect on implant planning tooth parts. Planning implants and anchor pins
 * get a render effect and a color; every other part gets only a color. The effect is chosen in
 * order: report outlining uses a thick intersection line; outlining views use a thin intersection
 * line unless the part is a focused invasive part drawn as a 3D surface in an implant
 * cross-section view; otherwise non-outlined parts get Metal.
 */
using System.Linq;

using DentalBaseDotNet;

using DentalConfig;

using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;

namespace DentalHelperLib {
  public partial class ImplantPlanningToothPartVisualizationUpdater {
    public static void UpdateRenderEffect(ImplantPlanningToothPart administrationItem) {
      if (administrationItem is PlanningImplant || administrationItem is AnchorPin) {
        SetRenderEffect(administrationItem);
        SetColorOfAdministrationItem(administrationItem);
      } else {
        SetColorOfAdministrationItem(administrationItem);
      }
    }

    public static void SetColorOfAdministrationItem(ImplantPlanningToothPart administrationItem) {
      // Ambient, diffuse and specular all take the same diffuseColor.
      administrationItem.ColorAmbient = administrationItem.diffuseColor;
      administrationItem.SetColorDiffuseAndSpecular(administrationItem.diffuseColor);
    }

    public static void SetRenderEffect(ImplantPlanningToothPart administrationItem) {
      // The view whose secondary scene hosts the item overrides the global 3D-surface setting.
      var ipv = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(ipv => ipv.SceneSecondary == administrationItem.Viewer);
      bool showAs3DSurface = ApplicationSettingsProviderImplantPlanning.Instance.ShowImplantInImplantCrossViewsAs3DSurface;
      if (ipv != null) {
        showAs3DSurface = ipv.ShowInvasivePartAs3DSurface;
      }

      if (administrationItem.IsReportOutlining) {
        administrationItem.SetRenderEffect("ThickIntersectionLine");
        return;
      }

      if (administrationItem.IsInOutliningView) {
        if (!ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(administrationItem.PartType) || !showAs3DSurface || !administrationItem.IsInImplantCrossSectionView || !administrationItem.IsFocused) {
          administrationItem.SetRenderEffect("IntersectionLine");
          return;
        }
      }

      // Outlined parts that matched none of the cases above keep whatever effect they already had.
      if (!administrationItem.Outline) {
        administrationItem.SetRenderEffect("Metal");
        SetRenderParameters(administrationItem);
      }
    }
  }
}
