/*
 * An observable color entry that holds a main color and keyword, passed on to ColorFileEntry, plus
 * two observable lists of property entries. The constructor upper-cases the main color, copies the
 * given lists into ObservableCollections and subscribes to each property's PropertyChanged and to
 * each collection's CollectionChanged. As a result, editing or adding a property raises
 * PropertyChanged on the owning entry. Clone rebuilds the entry from clones of each property, so
 * the copy shares no property objects with its source.
 */
#nullable enable
#pragma warning disable 1591

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DentalHelperLib
{
    public class PrimaryColorFileEntry : ColorFileEntry
    {
        private ObservableCollection<ColorFileEntry> _colorProperties;
        public ObservableCollection<ColorFileEntry> ColorProperties
        {
            get { return _colorProperties; }
            set
            {
                // Notifies only when a different collection instance is assigned; the change
                // handlers are attached in the constructor to the initial collections.
                if (_colorProperties != value)
                {
                    _colorProperties = value;
                    OnPropertyChanged(nameof(ColorProperties));
                }
            }
        }

        private ObservableCollection<ColorFileEntry> _numericProperties;
        public ObservableCollection<ColorFileEntry> NumericProperties
        {
            get { return _numericProperties; }
            set
            {
                if (_numericProperties != value)
                {
                    _numericProperties = value;
                    OnPropertyChanged(nameof(NumericProperties));
                }
            }
        }

        /// <summary>
        /// Example: "#ff00aa" is stored as "#FF00AA"; null property lists give empty collections.
        /// </summary>
        public PrimaryColorFileEntry(string ColorCode, string Keyword, List<ColorFileEntry>? ColorProperties = null, List<ColorFileEntry>? NumericProperties = null) : base(ColorCode.ToUpper(), Keyword)
        {
            // The collections copy the given lists, so later changes to the caller's lists are not
            // reflected.
            this.ColorProperties = new ObservableCollection<ColorFileEntry>(ColorProperties ?? new List<ColorFileEntry>());
            this.NumericProperties = new ObservableCollection<ColorFileEntry>(NumericProperties ?? new List<ColorFileEntry>());

            // ColorProperties here is the List parameter rather than the property; its items are
            // the same objects now held in the collection, and a null list skips the loop.
            ColorProperties?.ForEach(property =>
            {
                property.PropertyChanged += ColorPropertyChanged;
            });

            NumericProperties?.ForEach(property =>
            {
                property.PropertyChanged += NumericPropertyChanged;
            });

            // The collection handlers go on the instances created above; a collection assigned
            // later through the setter gets none.
            this.NumericProperties.CollectionChanged += NumericProperties_CollectionChanged;
            this.ColorProperties.CollectionChanged += ColorProperties_CollectionChanged;
        }

        public PrimaryColorFileEntry Clone()
        {
            var cloneColor = new List<ColorFileEntry>();
            foreach (var property in ColorProperties)
            {
                cloneColor.Add(property.Clone());
            }
            var cloneNumeric = new List<ColorFileEntry>();
            foreach(var property in NumericProperties)
            {
                cloneNumeric.Add(property.Clone());
            }

            // Value is already upper-case, so upper-casing it again in the constructor leaves it
            // unchanged.
            return new PrimaryColorFileEntry(Value, Keyword, cloneColor, cloneNumeric);
        }

        #region Event Handlers

        private void ColorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ColorProperties));
        }

        private void NumericPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ColorProperties));
        }

        private void ColorProperties_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ColorProperties));
            // NewItems is null for removals and resets, which only need the notification raised
            // above.
            if (e.NewItems == null)
            {
                return;
            }

            // A new element was added: also enable property change notifications
            foreach (ColorFileEntry changedObject in e.NewItems)
            {
                changedObject.PropertyChanged += ColorPropertyChanged;
            }
        }

        private void NumericProperties_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(NumericProperties));
            if (e.NewItems == null)
            {
                return;
            }

            // A new element was added: also enable property change notifications
            foreach (ColorFileEntry changedObject in e.NewItems)
            {
                changedObject.PropertyChanged += NumericPropertyChanged;
            }
        }

        #endregion
    }
}
