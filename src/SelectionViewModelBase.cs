/*
 * Base view model that keeps a list of selectable models of one type and the current selection,
 * exposing both untyped for data binding. Subclasses supply the items through OnCreateSelectables,
 * decide through IsSelectionEnabled whether the selection may change, and react in
 * OnSelectionChanged; CreateSelectables rebuilds the list.
 */
using DentalConfig.ViewModels;
using EnumerableExtensions;
using GalaSoft.MvvmLight;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DentalHelperLib
{
    public abstract class SelectionViewModelBase<TSelectableModel> : ViewModel, ISelectionViewModel where TSelectableModel : class
    {
        #region MVVM Model
        protected ObservableCollection<TSelectableModel> SelectableModels { get; } = new ObservableCollection<TSelectableModel>();
        protected TSelectableModel SelectedModel { get; private set; }
        #endregion

        #region MVVM bindings
        public ICollection Selectables => SelectableModels;
        public object SelectedItem
        {
            get => SelectedModel;
            set
            {
                // While selection is disabled, assignments are ignored, with no callback and no
                // change notification.
                if (IsSelectionEnabled == false)
                {
                    return;
                }

                // A value of another type becomes null through the as-cast, so it clears the
                // selection rather than throwing.
                SelectedModel = value as TSelectableModel;
                OnSelectionChanged();
                RaisePropertyChanged(nameof(SelectedItem));
            }
        }
        #endregion

        public abstract bool IsSelectionEnabled { get; }

        protected abstract IReadOnlyCollection<TSelectableModel> OnCreateSelectables();
        protected abstract void OnSelectionChanged();

        protected void CreateSelectables()
        {
            // Goes through the setter so OnSelectionChanged runs before the list is emptied; if
            // selection is disabled at that moment, the old selection is kept.
            if (SelectedItem != null)
            {
                SelectedItem = null;
            }

            SelectableModels.Clear();

            var selectables = OnCreateSelectables();

            // A null result from the subclass is treated as an empty list.
            if (selectables == null)
            {
                selectables = Array.Empty<TSelectableModel>();
            }

            selectables.ForEach(item => SelectableModels.Add(item));

            RaisePropertyChanged(nameof(Selectables));
        }
    }
}
