/*
 * Decides how an implant planning tooth part is drawn. UpdateRenderEffect is the entry point:
 * implants and anchor pins first get a render effect from SetRenderEffect, and every item then has
 * its colors refreshed. SetRenderEffect reads the 3D-surface setting, using the opened view whose
 * secondary scene is the item's viewer when there is one. It then picks an effect in priority
 * order: report outlining, then outlining views, then Metal.
 */
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalData.ToothPartConstruction;
using DentalData.ImplantPlanning;
using DentalData.Implants;
using DentalData.DesignObjects;
using DentalData.DesignObjects.PeriImplantDefects.Gingiva;
using DentalData.Scans;

namespace DentalHelperLib
{
    public partial class ImplantPlanningToothPartVisualizationUpdater
    {
        /// <summary>
        /// set render effect for given implant or anchor pin corresponding to current situation
        /// </summary>
        /// <param name="administrationItem"></param>
        public static void UpdateRenderEffect(ImplantPlanningToothPart administrationItem)
        {
            if (administrationItem is PlanningImplant || administrationItem is AnchorPin)
            {
                SetRenderEffect(administrationItem);
                SetColorOfAdministrationItem(administrationItem);
            }
            else
            {
                // Other part types keep their current render effect; only their color is
                // refreshed.
                SetColorOfAdministrationItem(administrationItem);
            }
        }


        public static void SetColorOfAdministrationItem(ImplantPlanningToothPart administrationItem)
        {
            // Ambient, diffuse and specular all take the same diffuseColor.
            administrationItem.ColorAmbient = administrationItem.diffuseColor;
            administrationItem.SetColorDiffuseAndSpecular(administrationItem.diffuseColor);
        }

        /// <summary>
        /// set render effect for given implant or anchor pin corresponding to current situation
        /// </summary>
        /// <param name="administrationItem"></param>
        public static void SetRenderEffect(ImplantPlanningToothPart administrationItem)
        {
            // find currently opened views every time
            var viewForSecondaryScene = ImplantPlanningHelper.OpenedImplantPlanningViews
                .FirstOrDefault(ipv => ipv.SceneSecondary == administrationItem.Viewer);
            // Global default, replaced below by the matching view's own flag when such a view is
            // open.
            var showImplantInImplantCrossViewsAs3DSurface = ApplicationSettingsProviderImplantPlanning.Instance.ShowImplantInImplantCrossViewsAs3DSurface;
            if (viewForSecondaryScene != null)
                showImplantInImplantCrossViewsAs3DSurface = viewForSecondaryScene.ShowInvasivePartAs3DSurface;

            if (administrationItem.IsReportOutlining)
            {
                administrationItem.SetRenderEffect("ThickIntersectionLine");
                return;
            }

            else if (administrationItem.IsInOutliningView)
            {
                // The thin line is kept unless all three hold: an invasive part shown as a
                // surface, in an implant cross-section view, and focused. Such a part falls
                // through to the Metal branch.
                if (!(ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(administrationItem.PartType) && showImplantInImplantCrossViewsAs3DSurface)
                    || !administrationItem.IsInImplantCrossSectionView || !administrationItem.IsFocused)
                {
                    administrationItem.SetRenderEffect("IntersectionLine");
                    return;
                }
            }
            // An outlined item that reaches here gets no new effect and keeps its previous one.
            if (!administrationItem.Outline)
            {
                administrationItem.SetRenderEffect("Metal");
                ImplantPlanningToothPartVisualizationUpdater.SetRenderParameters(administrationItem);
            }
        }
    }
}
