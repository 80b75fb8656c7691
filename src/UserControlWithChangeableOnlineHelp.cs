/*
 * Extends the online-help user control with a settable OnlineHelpButton reference, which is stored
 * in a field with no further logic.
 */
using System.Windows.Controls;
using DentalGUIHelper;

namespace DentalHelperLib {
    public class UserControlWithChangeableOnlineHelp : UserControlWithOnlineHelp, IChangeableOnlineHelp {
        private OnlineHelpButton _onlineHelpButton;
        public OnlineHelpButton OnlineHelpButton {
            get => _onlineHelpButton;
            set => _onlineHelpButton = value;
        }
    }
}
