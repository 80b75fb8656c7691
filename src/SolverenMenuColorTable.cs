/*
 * Gives WinForms menus drawn with a ProfessionalColorTable their own palette. The image margin
 * stays transparent and the drop-down background comes from a resource color. The selected-button
 * highlight and the border come from XAML or configuration lookups made on each read.
 */
using System.Drawing;
using System.Windows.Forms;
using DentalConfig;
using DentalData;

namespace DentalHelperLib
{
    public class SolverenMenuColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Filled on the first read of ToolStripDropDownBackground and shared by every instance, so
        /// the resource lookup runs once per process and a later change of that resource is not
        /// seen.
        /// </summary>
        private static Color? _ToolStripDropDownBackground;

        /// <summary>
        /// All three margin gradient stops are transparent, so no gradient strip is drawn beside
        /// the menu items.
        /// </summary>
        public override Color ImageMarginGradientBegin
        {
            get
            {
                return Color.Transparent;
            }
        }

        public override Color ImageMarginGradientMiddle
        {
            get
            {
                return Color.Transparent;
            }
        }

        public override Color ImageMarginGradientEnd
        {
            get
            {
                return Color.Transparent;
            }
        }
        
        public override Color ToolStripDropDownBackground
        {
            get
            {
                if (_ToolStripDropDownBackground == null)
                    _ToolStripDropDownBackground = SolverenToolStripRenderer.GetResourceColor("MaterialDesignContextMenuBackground", "MenuBackgroundColorUnselected");

                return _ToolStripDropDownBackground.Value;
            }
        }

        public override Color ButtonSelectedHighlight
        {
            // use the hover color of a drop down menu item
            get
            {
                return DentalData.Config.ColorParams.GetColorFromXamlOrConfig("MenuCheckboxBackground");
            }
        }

        public override Color MenuBorder
        {
            get
            {
                return DentalData.Config.ColorParams.GetColorFromXamlOrConfig("MenuBorderColor");
            }
        }
    }
}
