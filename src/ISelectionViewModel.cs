using DentalConfig.ViewModels;
using System.Collections;
using System.ComponentModel;

namespace DentalHelperLib;

/// <summary>
/// A view model that shows a list of selectable items.
/// </summary>
public interface ISelectionViewModel : IViewModel, INotifyPropertyChanged
{
    /// <summary>
    /// All items available for selection
    /// </summary>
    ICollection Selectables
    {
        // Untyped ICollection, so callers cannot rely on an item type; SelectedItem is untyped
        // object for the same reason.
        get;
    }

    /// <summary>
    /// Currently selected item
    /// </summary>
    object SelectedItem
    {
        // Settable on an INotifyPropertyChanged view model, so bound views follow changes made
        // here.
        get;
        set;
    }

    /// <summary>
    /// Whether the selectables shouldn't be changed by the user (sometimes due to parallel open windows such as a MessageBox)
    /// </summary>
    bool IsSelectionEnabled
    {
        get;
    }

}
