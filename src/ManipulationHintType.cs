/*
 * Kinds of manipulation hint, with None as the zero default.
 */
namespace DentalHelperLib;

public enum ManipulationHintType
{
    None,
    ManipulationArrows,
    SideScrollingArrows,
    StopSign,
    ManipulatingRectangle,
    ManipulatingDougty
}
