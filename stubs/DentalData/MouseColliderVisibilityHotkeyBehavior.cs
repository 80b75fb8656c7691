// Stand-in for the host program's DentalData.MouseColliderVisibilityHotkeyBehavior; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum MouseColliderVisibilityHotkeyBehavior
    {
        OnlyIfMouseCollider,
        UnifyWithParent
    }
}
