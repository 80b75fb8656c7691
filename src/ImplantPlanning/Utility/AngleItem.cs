using DentalData;
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace DentalHelperLib.ImplantPlanning.Utility
{
    /// <summary>
    /// Based on the tuple of 2 ToothParts an angle is calculated based on the current implant data.
    /// </summary>
    public class AngleItem : INotifyPropertyChanged
    {
        /// <summary>
        /// default if no plan has been set yet and we didn't receive an edit_plan xml file yet
        /// otherwise: plan xml saved or Loaded angle values (ost)
        /// </summary>
        private double _angle = double.NaN;

        /// <summary>
        /// Gets or sets the angle.
        /// </summary>
        public double Angle
        {
            get
            {
                return _angle;
            }

            set
            {
                // Raises PropertyChanged on every set, even when the value is unchanged.
                _angle = value;
                RaisePropertyChanged("Angle");
            }
        }

        /// <summary>
        /// Gets or sets the tooth parts which span this angle.
        /// First == auxiliary line;
        /// Second = main direction of angle measurement (increasing the angle in mesial direction)
        /// </summary>
        public Tuple<ToothPart, ToothPart> Parents { get; set; }

        /// <summary>
        /// If ToothParts are not used for the calculation, there is also a Brush object.
        /// </summary>
        private Brush _color = Brushes.LightGray;
        public Brush Color
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
                RaisePropertyChanged("Color");
            }
        }

        /// <summary>
        /// If true all possible additional lines for calculating the angle are used.
        /// Identically to same bool in dental core data model!
        /// </summary>
        private bool _useSecondaryConnection;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tp1">Gingiva Reference point</param>
        /// <param name="tp2">ToothPart Axis end</param>
        public AngleItem(ToothPart tp1, ToothPart tp2, bool useSecondaryConnection_)
        {
            _useSecondaryConnection = useSecondaryConnection_;
            // Item1 is the auxiliary line and Item2 the main direction. This order is passed
            // unchanged to the angle helper.
            Parents = new Tuple<ToothPart, ToothPart>(tp1, tp2);
            // Runs before any handler can subscribe, so this first change notification reaches no
            // one.
            CalculateAngleBetweenToothParts();
        }

        public void CalculateAngleBetweenToothParts()
        {
            ToothPart tp1 = Parents.Item1;
            ToothPart tp2 = Parents.Item2;

            // If either part or its tooth is missing, Angle keeps its previous value, which is NaN
            // if it was never calculated.
            if (tp1 != null && tp2 != null && tp1.Tooth != null && tp2.Tooth != null)
            {
                Angle = ImplantPlanningHelper.CalculateAngleBetweenToothParts(tp1, tp2, _useSecondaryConnection);
            }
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
