using DentalData;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;

namespace DentalHelperLib.ImplantPlanning.Utility
{
    /// <summary>
    /// Represents the Information of the Implant Planning Analysis Tool as collection of data.
    /// Allows a wide view on the different angles calculations. Each row denotes a "main" Angle.
    /// </summary>
    public class AngleRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the tooth part connection parents of an angle.
        /// Each object in the items list represents a field in the row with the same first index in the parents set.
        /// </summary>
        public ToothPart TP { get; set; }
        /// <summary>
        /// Calculated angles from one "main" angle to other teeth in the provided jaw.
        /// </summary>
        public List<AngleItem> Angles { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tp">the tooth part of this row</param>
        /// <param name="angles">the to be added angles items</param>
        public AngleRow(ToothPart tp, IEnumerable<AngleItem> angles)
        {
            // TP and Angles raise no change notification when set, so bound views pick up new
            // values only when rebound.
            TP = tp;
            // When a List<AngleItem> is passed, Angles is that same list. Any other IEnumerable
            // is copied into a new list.
            Angles = angles as List<AngleItem> ?? (angles == null ? null : new List<AngleItem>(angles));
        }

        /// <summary>
        /// PropertyChanged Event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires PropertyChanged Event
        /// </summary>
        /// <param name="propertyName"></param>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
