/*
 * Gives a WPF user control an online-help keyword that callers can read and replace.
 */
using System.Windows.Controls;
using DentalGUIHelper;

namespace DentalHelperLib {
    public class UserControlWithOnlineHelp : UserControl, IOnlineHelp {
        private string _onlineHelpKeyword;
        public UserControlWithOnlineHelp() {
            // GetType returns the runtime type, so a subclass named A.B starts with the keyword
            // "A.B.OnlineHelp".
            _onlineHelpKeyword = GetType().ToString() + ".OnlineHelp";
        }
        public string OnlineHelpKeyword { 
            get => _onlineHelpKeyword;
            set => _onlineHelpKeyword = value;
        }
    }
}
