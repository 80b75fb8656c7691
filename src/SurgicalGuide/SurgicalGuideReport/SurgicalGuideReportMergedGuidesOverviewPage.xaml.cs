/*
 * Lays out an overview of merged surgical guides for one jaw in up to two sections: standalone
 * guides, and a stack made of a base guide followed by stacked guides, each layer wrapped in a
 * MergedGuideOverviewInfoViewModel. Setting the lists or the base guide raises notifications, and
 * RaisePropertyChanged cascades them to the availability flags, section count, column count,
 * divider thicknesses and arrow end points. As the panels and images are measured, the SizeChanged
 * handlers push heights and widths into the view models and recompute each layer's connector
 * height. They also cap stacked image widths at the narrowest width seen.
 */
using DentalConfig;
using DentalData;
using DentalHelperLib.PlanningReport.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
	public partial class SurgicalGuideReportMergedGuidesOverviewPage : UserControl, INotifyPropertyChanged, IContentInfo
	{

		private List<MergedGuideOverviewInfo> _standaloneGuideInfos;
		public List<MergedGuideOverviewInfo> StandaloneGuideInfos 
		{ 
			get => _standaloneGuideInfos;
			set
			{
				_standaloneGuideInfos = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(AreStandaloneGuidesAvailable));
				RaisePropertyChanged(nameof(StandaloneSectionCoulumns));
			}
		}

		private List<MergedGuideOverviewInfo> _stackedGuideInfos;
		public List<MergedGuideOverviewInfo> StackedGuideInfos 
		{ 
			get => _stackedGuideInfos; 
			set
			{
				_stackedGuideInfos = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(IsStackableGuideAvailable));
				RaisePropertyChanged(nameof(StackableGuideAllParts));
			}
		}

		private MergedGuideOverviewInfo _baseGuideInfo;
		public MergedGuideOverviewInfo BaseGuideInfo 
		{ 
			get => _baseGuideInfo; 
			set
			{
				_baseGuideInfo = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(IsStackableGuideAvailable));
				RaisePropertyChanged(nameof(StackableGuideAllParts));
			}
		}

		private List<MergedGuideOverviewInfoViewModel> _stackableGuideAllParts;
		public List<MergedGuideOverviewInfoViewModel> StackableGuideAllParts
		{
			get
			{
				if (!IsStackableGuideAvailable)
				{
					return new List<MergedGuideOverviewInfoViewModel>();
				}
				// The cache is rebuilt when its count differs from the number of stacked guides
				// plus one for the base; for example, 3 stacked guides give 4 parts.
				if (_stackableGuideAllParts == null || _stackableGuideAllParts.Count != StackedGuideInfos.Count + 1)
				{
					_stackableGuideAllParts = StackedGuideInfos.Select((MergedGuideOverviewInfo info, int i) => new MergedGuideOverviewInfoViewModel() { Info = info }).ToList();
					// The base goes in at index 0, so it comes first and keeps the unindented
					// margin.
					_stackableGuideAllParts.Insert(0, new MergedGuideOverviewInfoViewModel() { Info = BaseGuideInfo, IsBaseLayer = true });
				}
				return _stackableGuideAllParts;
			}
		}

		public const double _verticaArrowlLineX = 10;
		public double VerticalArrowLineX => _verticaArrowlLineX;

		/// <summary>
		/// Example: three panels with a total height of 124 each give Y1 = 61 and Y2 = 372 - 62 + 1
		/// = 311. The vertical arrow therefore runs from the centre of the first layer to the
		/// centre of the last, extending one unit past each end.
		/// </summary>
		public double VerticalArrowLineY1 => !IsStackableGuideAvailable ? 0 : (StackableGuideAllParts.First().PanelTotalHeight / 2) - 1;
		public double VerticalArrowLineY2 => !IsStackableGuideAvailable ? 0 : StackableGuideAllParts.Sum(i => i.PanelTotalHeight) - (StackableGuideAllParts.Last().PanelTotalHeight / 2) + 1;


		public bool AreStandaloneGuidesAvailable => StandaloneGuideInfos != null && StandaloneGuideInfos.Count > 0;
		public bool IsStackableGuideAvailable => BaseGuideInfo != null && StackedGuideInfos != null && StackedGuideInfos.Count > 0;
		public bool IsStandaloneOnly => AreStandaloneGuidesAvailable && !IsStackableGuideAvailable;
		public bool IsStackableOnly => !AreStandaloneGuidesAvailable && IsStackableGuideAvailable;
		public bool IsStandaloneAndStackable => AreStandaloneGuidesAvailable && IsStackableGuideAvailable;
		public int SectionsCount => IsStandaloneAndStackable ? 2 : 1;
		/// <summary>
		/// Example: with both sections shown there is 1 column; with standalone guides only, 1 or 2
		/// guides give 1 column and 3 or more give 2; with no standalone guides there are 0
		/// columns.
		/// </summary>
		public int StandaloneSectionCoulumns => !AreStandaloneGuidesAvailable ? 0 : (IsStandaloneAndStackable ? 1 : (StandaloneGuideInfos.Count <= 2 ? 1 : 2));

		/// <summary>
		/// The 1-unit divider is drawn on the right of the stackable section and on the left of the
		/// standalone section, and only when both sections are shown.
		/// </summary>
		public Thickness StackableSectionDividerThickness => new Thickness(0, 0, IsStandaloneAndStackable ? _sectionDividerLineThickness : 0, 0);
		public Thickness StandaloneSectionDividerThickness => new Thickness(IsStandaloneAndStackable ? _sectionDividerLineThickness : 0, 0, 0, 0);
		private const int _sectionDividerLineThickness = 1;


		private JawType _jawTypeForThisPage;
		public JawType JawTypeForThisPage
		{
			get => _jawTypeForThisPage;
			set
			{
				_jawTypeForThisPage = value;
				RaisePropertyChanged();
				RaisePropertyChanged(nameof(JawTypeLabel));
			}
		}

		/// <summary>
		/// Any jaw type other than Mandible gets the upper-jaw label.
		/// </summary>
		public string JawTypeLabel => ConfigBase.Translation[JawTypeForThisPage == JawType.Mandible ? "LowerJaw" : "UpperJaw"];


		public SurgicalGuideReportMergedGuidesOverviewPage()
		{
			InitializeComponent();
		}

		private void ImagePanel_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Shared by every layer's panel; the panel's DataContext identifies the layer. The
			// arrow end points are renotified because they sum PanelTotalHeight.
			if (sender is FrameworkElement panel && panel.DataContext is MergedGuideOverviewInfoViewModel info)
			{
				Trace.WriteLine(panel.ActualHeight);
				info.PanelHeight = panel.ActualHeight;
				RaisePropertyChanged(nameof(VerticalArrowLineY1));
				RaisePropertyChanged(nameof(VerticalArrowLineY2));
				UpdateStackableLines();
			}
		}

		private void UpdateStackableLines()
		{
			if(!IsStackableGuideAvailable)
			{
				return;
			}
			// Each LineY is the running total minus half of the current panel, which is that
			// panel's vertical centre. With panels of 124 this gives 62, 186 and 310, matching the
			// arrow's end points.
			double currentLineY = 0;
			for(int i=0; i<StackableGuideAllParts.Count; i++)
			{
				var item = StackableGuideAllParts[i];
				currentLineY += item.PanelTotalHeight;
				StackableGuideAllParts[i].LineY = currentLineY - (item.PanelTotalHeight / 2);
			}
		}


		public event PropertyChangedEventHandler PropertyChanged;
		private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			// Cascades to the computed properties that read the property just named, so one setter
			// call refreshes all dependent bindings.
			if(propertyName == nameof(StackableGuideAllParts))
			{
				RaisePropertyChanged(nameof(VerticalArrowLineY1));
				RaisePropertyChanged(nameof(VerticalArrowLineY2));
			}
			else if(propertyName == nameof(AreStandaloneGuidesAvailable))
			{
				RaisePropertyChanged(nameof(IsStandaloneOnly));
				RaisePropertyChanged(nameof(IsStackableOnly));
				RaisePropertyChanged(nameof(IsStandaloneAndStackable));
			}
			else if(propertyName == nameof(IsStackableGuideAvailable))
			{
				RaisePropertyChanged(nameof(IsStandaloneOnly));
				RaisePropertyChanged(nameof(IsStackableOnly));
				RaisePropertyChanged(nameof(IsStandaloneAndStackable));
				RaisePropertyChanged(nameof(VerticalArrowLineY1));
				RaisePropertyChanged(nameof(VerticalArrowLineY2));
			}
			else if(propertyName == nameof(IsStandaloneAndStackable))
			{
				RaisePropertyChanged(nameof(SectionsCount));
				RaisePropertyChanged(nameof(StandaloneSectionCoulumns));
				RaisePropertyChanged(nameof(StackableSectionDividerThickness));
				RaisePropertyChanged(nameof(StandaloneSectionDividerThickness));
			}
			
		}

		private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (sender is FrameworkElement image && image.DataContext is MergedGuideOverviewInfoViewModel info)
			{
				if (info.IsBaseLayer)
				{
					// The base image width goes to every part, so each stacked layer indents by
					// that width divided by 8.
					foreach (var item in StackableGuideAllParts)
					{
						item.BaseLayerWidth = image.ActualWidth;
					}
				}
				else
				{
					// Only narrowing is applied: a smaller width becomes the cap for every
					// non-base layer, so all stacked images share the smallest width seen, and the
					// cap never grows back.
					if(image.ActualWidth < info.ImageMaxWidth)
					{
						foreach (var item in StackableGuideAllParts)
						{
							if (!item.IsBaseLayer) {
								item.ImageMaxWidth = image.ActualWidth;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Translated once when the page is created; the ContentInformation setter discards
		/// assigned values.
		/// </summary>
		private readonly string _contentInformation = ConfigBase.Translation["SurgicalGuideReport.SurgicalGuideReportMergedGuidesOverviewPage.Title"];
		public string ContentInformation { get => _contentInformation; set { } }
	}
}
