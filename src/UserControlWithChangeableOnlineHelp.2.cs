using DentalGUIHelper;
using System.Runtime.CompilerServices;
using System.Windows.Input;
#nullable enable

namespace DentalHelperLib
{
    /// <summary>
    /// Basisklasse für beliebige UserControls die eine "OnlineHelpButton"-Eigenschaft zum Setzen einer SmartSearch-Online-Hilfe haben.
    /// </summary>
    public class UserControlWithChangeableOnlineHelp : UserControlWithOnlineHelp, IChangeableOnlineHelp
    {
        /// <summary>
        /// The null-forgiving initialiser only silences the compiler. The getter returns null until
        /// a button is assigned, so callers must not assume a button exists.
        /// </summary>
        OnlineHelpButton _onlineHelpButton = null!;

        /// <summary>
        /// Der Online-Hilfe-Button
        /// Wird der Button mit Click registriert, wird beim Klicken der Online-Hilfe-Button, bzw. SmartSearch aufgerufen.
        /// Es sollte nur beim Click auf der Hilfe-Button der SmartSearch aufgerufen werden
        ///     Rechter-Klick oder ähnliches ist zuviel, da sonst versehentlich die Online-Hilfe geöffnet wird zum falschen UserControl.
        ///     Bei Touch (wo es keinen Rechter-Klick gibt) dadurch auch kein praktikable Bedienung mehr möglich.
        /// </summary>
        /// <value>Der Online-Hilfe-Button</value>
        public OnlineHelpButton OnlineHelpButton
        {
            // This is a plain field accessor with no registration. Wiring the click to open the
            // help is left to whoever assigns the button.
            get => _onlineHelpButton;
            set => _onlineHelpButton = value;
        }
    }
}
