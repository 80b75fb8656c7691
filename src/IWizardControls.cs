using DentalGUIHelper;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DentalHelperLib;

/// <summary>
/// Provides several controls (see TDAControlHostGrid.xaml) that are usually surrounding a main content control.
/// Usually also provides a control host to host a processing controls.
/// </summary>
public interface IWizardControls : IProcessorControlHost
{
    /// <summary>
    /// Read-only reference to the help text control itself, not its string, so callers change the
    /// text on the returned TextBlock.
    /// </summary>
    TextBlock NextHelpText
    {
        get;
    }

    string ControlTitle
    {
        set;
    }

    /// <summary>
    /// Label of the Next Button
    /// </summary>
    string NextLabel
    {
        // The only label here with a getter; BackLabel, ControlTitle and NextLabelToolTip are
        // write-only, so callers must keep their own copy of what they set.
        get; set;
    }
    string NextLabelToolTip // writeonly
    {
        set;
    }

    /// <summary>
    /// Label of the Back Button
    /// </summary>
    string BackLabel
    {
        set;
    }

    /// <summary>
    /// The Back Button
    /// </summary>
    Button BackButton
    {
        get;
    }

    /// <summary>
    /// The Next Button
    /// </summary>
    Button NextButton
    {
        get;
    }

    /// <summary>
    /// Control Host of placed processor control are usually shown
    /// </summary>
    Grid ControlHost
    {
        get;
    }

    /// <summary>
    /// Gets the defined help button that is always visible at the left button control border.<br></br>
    /// </summary>
    OnlineHelpButton OnlineHelpButton
    {
        get;
    }

    #region Header icon and its tooltip
    /// <summary>
    /// Sets the icon resource keyword of a control header if non-empty.<br></br>
    /// Note that also the header tooltip visual state and content per resource keywords is automaticly adjusted.<br></br>
    /// The tooltip resource keyword is of the form: HeaderIconKeyword + "Tooltip"
    /// </summary>
    String HeaderIconKeyword
    {
        get;
        set;
    }

    /// <summary>
    /// Control that has a defined tooltip for the header. Can be used to override automatic visibility and content handling if an icon keyword is specified
    /// </summary>
    FrameworkElement HeaderToolTipHost
    {
        // Exposed so callers can replace the automatic tooltip handling that HeaderIconKeyword
        // sets up.
        get;
    }
    #endregion

    /// <summary>
    /// Button to call the use of key strokes that are usefull on particular control.<br></br>
    /// Means, perform mouse clicks via key strokes
    /// </summary>
    ToggleButton HotKeysButton
    {
        get;
    }

    /// <summary>
    /// A single method both subscribes and unsubscribes: pass true to add the handler and false
    /// with the same handler to remove it.
    /// </summary>
    void RegisterOnClosedEvent(ControlHostClosedHandler h, bool addEvent_otherwise_remove);

    /// <summary>
    /// Sets a generic text for this wizard page
    /// </summary>
    /// <param name="text">text content</param>
    /// <returns>Busy control that automatically starts a spinning animation while the text control is invisible</returns>
    IBusyControl SetDescription(string text);
    /// <summary>
    /// Returns a Task even when runSynchronously is true, so callers still await it to get the
    /// result.
    /// </summary>
    Task<bool> CloseControlHostsIfRequired(Window mainwindow, bool runSynchronously, bool acceptOrReject, Type checkAgainstThisProcessorType);

}
