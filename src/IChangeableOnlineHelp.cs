using DentalGUIHelper;

namespace DentalHelperLib
{
    /// <summary>
    /// Interface controls that are IOnlineHelp and can also set the owning help button explicitely.
    /// </summary>
    public interface IChangeableOnlineHelp
    {
        /// <summary>
        /// Settable, so the owning help button can be assigned after the control exists.
        /// </summary>
        OnlineHelpButton OnlineHelpButton { set; get; }
    }
}
