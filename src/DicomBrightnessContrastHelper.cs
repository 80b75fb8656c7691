/*
 * Maps the display window of the jaw's first DICOM head scan to a brightness (the window center)
 * and a contrast (half the window width). Both are exposed as inverted relative values measured
 * against the full-range window of the loaded series. Setters convert back to real values and
 * bound them so the window stays inside the full range. UpdateWindow then rewrites the window's
 * Min and Max and notifies the scan. Without a jaw, a head scan or a current window, the setters
 * do nothing and the raw values fall back to zero.
 */
using DentalBaseDotNet;
using DentalConfig.MathUtils;
using DentalData;
using System;
using System.Linq;

namespace DentalHelperLib
{
    public class DicomBrightnessContrastHelper
    {
        Jaw Jaw { get; }
        /// <summary>
        /// Uses only the first entry of DicomHeadScans; returns null when there is no jaw, the list
        /// is empty or that entry is null.
        /// </summary>
        DicomScan PatientHeadScan
        {
            get
            {
                if (Jaw == null || !Jaw.DicomHeadScans.Any() || Jaw.DicomHeadScans[0] == null)
                {
                    return null;
                }

                return Jaw.DicomHeadScans[0];
            }
        }
        DicomWindow FullRangeDicomWindow => (PatientHeadScan?.LoadedSeries?.FullRangeWindow);
        DicomWindow CurrentDicomWindow
        {
            get => PatientHeadScan?.CurrentWindow;
            set
            {
                if (PatientHeadScan == null)
                {
                    return;
                }

                PatientHeadScan.CurrentWindow = value;
            }
        }

        double BrightnessMin => FullRangeDicomWindow != null ? FullRangeDicomWindow.Min : 0.0;
        double BrightnessMax => FullRangeDicomWindow != null ? FullRangeDicomWindow.Max : 0.0;

        double ContrastMin => 0.0;
        double ContrastMax
        {
            get
            {
                if (FullRangeDicomWindow != null)
                {
                    // Largest possible half width: a full range of -1000..3000 gives 2000.
                    return (FullRangeDicomWindow.Max - FullRangeDicomWindow.Min) / 2;
                }

                return 0.0;
            }
        }

        /// <summary>
        /// MinBrightness + halfContrastWith
        /// </summary>
        double CurrentBrightnessMin
        {
            get
            {
                if (PatientHeadScan != null)
                {
                    // Lowest center that keeps half the current Width above the full-range
                    // minimum: a full range of -1000..3000 with Width 1000 gives -500.
                    return FullRangeDicomWindow.Min + PatientHeadScan.CurrentWindow.Width / 2.0;
                }

                return BrightnessMin;
            }
        }

        /// <summary>
        /// MaxBrightness - halfContrastWith
        /// </summary>
        double CurrentBrightnessMax
        {
            get
            {
                if (PatientHeadScan != null)
                {
                    return FullRangeDicomWindow.Max - PatientHeadScan.CurrentWindow.Width / 2.0;

                }

                return BrightnessMax;
            }
        }

        double CurrentContrastMin => ContrastMin;
        double CurrentContrastMax
        {
            get
            {
                if (PatientHeadScan != null)
                {
                    // The half width is limited by the nearer full-range edge, measured from the
                    // center shifted by half a unit each way. A full range of -1000..3000 and a
                    // current window of 0..1000 (center 500) give min(1499.5, 2499.5) = 1499.5.
                    return Math.Min(Math.Abs(FullRangeDicomWindow.Min - (PatientHeadScan.CurrentWindow.Max + PatientHeadScan.CurrentWindow.Min - 1.0) / 2.0), Math.Abs(FullRangeDicomWindow.Max - (PatientHeadScan.CurrentWindow.Max + PatientHeadScan.CurrentWindow.Min + 1.0) / 2.0));
                }

                return ContrastMax;
            }
        }

        double Brightness
        {
            get
            {
                if (CurrentDicomWindow == null)
                {
                    return 0.0;
                }

                return (CurrentDicomWindow.Max + CurrentDicomWindow.Min) / 2;
            }
        }

        double Contrast
        {
            get
            {
                if (CurrentDicomWindow == null)
                {
                    return 0.0;
                }

                double contrast = (CurrentDicomWindow.Max - CurrentDicomWindow.Min) / 2;

                // A window whose Max lies below its Min reports zero contrast.
                return contrast > 0 ? contrast : 0.0;
            }
        }

        public double RelativeBrightness
        {
            get
            {
                return ConvertToInvertedRelativeValue(Brightness, BrightnessMin, BrightnessMax);
            }

            set
            {
                if (CurrentDicomWindow == null)
                {
                    return;
                }

                // The relative value is converted back to a center and passed through Clamp with
                // the centers that keep the current width inside the full range; the contrast
                // stays unchanged.
                double realValue_Brightness = ConvertBackToRealValue(value, BrightnessMin, BrightnessMax);
                realValue_Brightness = realValue_Brightness.Clamp(CurrentBrightnessMin, CurrentBrightnessMax);

                double current_contrast = Contrast;
                UpdateWindow(realValue_Brightness, current_contrast);
            }
        }

        public double RelativeContrast
        {
            get
            {
                return ConvertToInvertedRelativeValue(Contrast, ContrastMin, ContrastMax);
            }

            set
            {
                if (CurrentDicomWindow == null)
                {
                    return;
                }

                double current_brightness = Brightness;

                double realValue_Contrast = ConvertBackToRealValue(value, ContrastMin, ContrastMax);
                // The contrast is bounded so the widened window does not cross the nearer
                // full-range edge, while the center stays fixed.
                realValue_Contrast = realValue_Contrast.Clamp(CurrentContrastMin, CurrentContrastMax);

                UpdateWindow(current_brightness, realValue_Contrast);
            }
        }

        public int RelativeBrightness1000
        {
            get
            {
                // Integer form scaled by 1000. The cast truncates toward zero, so 0.4567 becomes
                // 456, and setting 456 gives 0.456.
                return (int)(RelativeBrightness * 1000);
            }
            set
            {
                RelativeBrightness = value / 1000.0;
            }
        }

        public int RelativeContrast1000
        {
            get
            {
                return (int)(RelativeContrast * 1000);
            }

            set
            {
                RelativeContrast = value / 1000.0;
            }
        }
        /// <summary>
        /// The inverted mapping swaps the ends, so the relative minimum is computed from the real
        /// maximum and vice versa; the results are rounded to RelativeValueDecimals.
        /// </summary>
        public double CurrentRelativeBrightnesstMin  => Math.Round(ConvertToInvertedRelativeValue(CurrentBrightnessMax, BrightnessMin, BrightnessMax), RelativeValueDecimals);

        public double CurrentRelativeBrightnessMax => Math.Round(ConvertToInvertedRelativeValue(CurrentBrightnessMin, BrightnessMin, BrightnessMax), RelativeValueDecimals);

        public double CurrentRelativeContrastMin => Math.Round(ConvertToInvertedRelativeValue(CurrentContrastMax, ContrastMin, ContrastMax), RelativeValueDecimals);

        public double CurrentRelativeContrastMax => Math.Round(ConvertToInvertedRelativeValue(CurrentContrastMin, ContrastMin, ContrastMax),RelativeValueDecimals);

        public int RelativeValueDecimals => Config.ApplicationSettings.DicomViewControlBrightnessContrastDecimals;
        public double RelativeValueSmallChange => Config.ApplicationSettings.DicomViewControlBrightnessContrastSmallChange;
        public DicomBrightnessContrastHelper(Jaw jaw)
        {
            Jaw = jaw;
        }

        /// <summary>
        /// Simplifies to (max - value) / (max - min), so max maps to 0 and min maps to 1: with a
        /// range of -1000..3000, a value of 2000 gives 0.25. Equal min and max make the divisor
        /// zero.
        /// </summary>
        double ConvertToInvertedRelativeValue(double value, double min, double max)
        {
            return (min + max - value - min) / (max - min);
        }

        /// <summary>
        /// Inverse of ConvertToInvertedRelativeValue, equal to max - relative * (max - min): 0.25
        /// over -1000..3000 gives 2000.
        /// </summary>
        double ConvertBackToRealValue(double invertedRelativeValue, double min, double max)
        {
            double realValue = invertedRelativeValue * (max - min);
            realValue = realValue + min;
            return min + max - realValue;
        }

        void UpdateWindow(double brightness, double contrast)
        {
            if (PatientHeadScan == null)
            {
                return;
            }

            // Min is set before Max on the existing window object; a center of 500 with a contrast
            // of 500 gives 0..1000.
            CurrentDicomWindow.Min = brightness - contrast;
            CurrentDicomWindow.Max = brightness + contrast;

            CurrentDicomWindow = CurrentDicomWindow; // call DicomWindow setter

            // The scan's visualization change notification is raised after the window has been
            // written back.
            PatientHeadScan.InvokeVisualizationParameterChangedEvent();
        }
    }
}
