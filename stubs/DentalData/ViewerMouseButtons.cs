// Stand-in for the host program's DentalData.ViewerMouseButtons; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ViewerMouseButtons
    {
        All,
        Left,
        LeftPressed,
        None,
        NonePressed,
        Right,
        left
    }
}
