/*
 * Wraps one merged-guide record for a stacked layout, where the base layer sits at a fixed left
 * margin and every other layer is indented by an eighth of the base layer's image width. Each
 * setter notifies its own property and the computed properties that depend on it, and
 * RaisePropertyChanged passes a Margin change on to PanelTotalHeight and LineX2. The overview page
 * fills PanelHeight, BaseLayerWidth and ImageMaxWidth from measured sizes, so the geometry
 * bindings stay current.
 */
using DentalConfig;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
	public class MergedGuideOverviewInfoViewModel : INotifyPropertyChanged
	{
		private MergedGuideOverviewInfo _info;
		public MergedGuideOverviewInfo Info
		{
			get => _info;
			set
			{
				_info = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(Caption));
			}
		}

		/// <summary>
		/// Base-layer captions get a second line holding the translated base-guide label in
		/// parentheses; other layers show Info.Caption unchanged.
		/// </summary>
		public string Caption => IsBaseLayer ? $"{Info.Caption}{System.Environment.NewLine}({ConfigBase.Translation["SurgicalGuideReport.SurgicalGuideReportMergedGuidesOverviewPage.BaseGuide"]})" : Info.Caption;

		private const double _baseMarginLeft = 30;


		//margin = left, top, right, bottom
		public Thickness Margin => new Thickness(IsBaseLayer ? _baseMarginLeft : _baseMarginLeft + (BaseLayerWidth / 8), 12, 0, 12);

		private double _panelHeight;
		public double PanelHeight
		{
			// The getter is private, so bindings read PanelTotalHeight instead, which adds the 24
			// of vertical margin: a panel of 100 gives 124.
			private get => _panelHeight;
			set
			{
				_panelHeight = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(PanelTotalHeight));
			}
		}

		public double PanelTotalHeight => PanelHeight + Margin.Top + Margin.Bottom;

		/// <summary>
		/// Starts at positive infinity, so the first measured width is always smaller and becomes
		/// the cap.
		/// </summary>
		private double _imageMaxWidth = double.PositiveInfinity;
		public double ImageMaxWidth
		{
			get => _imageMaxWidth;
			set
			{
				_imageMaxWidth = value;
				RaisePropertyChanged();
			}
		}

		private double _lineY;
		public double LineY
		{
			get => _lineY; set
			{
				_lineY = value;
				RaisePropertyChanged();
			}
		}

		private bool _isBaseLayer;
		public bool IsBaseLayer
		{
			get => _isBaseLayer;
			set
			{
				_isBaseLayer = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(Margin));
				RaisePropertyChanged(nameof(Caption));
			}
		}

		private double _baseLayerWidth;
		public double BaseLayerWidth { 
			get => _baseLayerWidth; 
			set
			{
				_baseLayerWidth = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(Margin));
			}
		}
		private const double _marginBetweenArrowAndImage = 5;
		public double LineX1 => SurgicalGuideReportMergedGuidesOverviewPage._verticaArrowlLineX;
		/// <summary>
		/// The connector ends 5 short of the image's left edge, for example at 25 for the base
		/// layer.
		/// </summary>
		public double LineX2 => Margin.Left - _marginBetweenArrowAndImage;


		public event PropertyChangedEventHandler PropertyChanged;
		private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			// Margin is computed, so a notification for it must also cover the values derived from
			// it; this is why the IsBaseLayer and BaseLayerWidth setters only need to raise
			// Margin.
			if(propertyName == nameof(Margin))
			{
				RaisePropertyChanged(nameof(PanelTotalHeight));
				RaisePropertyChanged(nameof(LineX2));
			}
		}
	}
}
