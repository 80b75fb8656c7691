using DentalGUIHelper;
using System.Runtime.CompilerServices;
using System.Windows.Media.TextFormatting;
#nullable enable

namespace DentalHelperLib
{
    /// <summary>
    /// Basisklasse für beliebige UserControls die eine eigene Online-Hilfe haben.
    /// </summary>
    public class UserControlWithOnlineHelp : System.Windows.Controls.UserControl, IOnlineHelp
    {
        /// <summary>
        /// This is set once in the constructor, so it is non-null unless a caller assigns null
        /// through the property.
        /// </summary>
        string _onlineHelpKeyword;
        /// <summary>
        /// Konstruktormethode. Setzt das Schlüsselwort für die SmartSearch auf Klassenname namespace.full.Package.Class.OnlineHelp
        /// </summary>
        public UserControlWithOnlineHelp() : base()
        {
            // GetType() gives the runtime type even inside the base constructor, so each subclass
            // gets its own keyword. For example, a derived class A.B.MyControl yields
            // "A.B.MyControl.OnlineHelp".
            _onlineHelpKeyword = GetType().ToString() + ".OnlineHelp";
        }
        /// <summary>
        /// Das Schlüsselwort für die SmartSearch.
        /// </summary>
        /// <value>Das Schlüsselwort für die SmartSearch.</value>
        public string OnlineHelpKeyword { get => _onlineHelpKeyword; set => _onlineHelpKeyword = value; }
    }
}
