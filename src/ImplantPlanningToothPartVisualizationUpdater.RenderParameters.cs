using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
    public partial class ImplantPlanningToothPartVisualizationUpdater
    {
        /// <summary>
        /// Gives the metal render effect of the item its parameters from the item's colour.
        /// </summary>
        public static void SetRenderParameters(ImplantPlanningToothPart administrationItem)
        {
            administrationItem.SetRenderEffectColor(administrationItem.diffuseColor);
        }
    }
}
