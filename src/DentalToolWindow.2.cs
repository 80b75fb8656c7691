/*
 * A WPF tool window that hosts a control and can be tied to a Scene, which it holds only through a
 * weak reference. The constructor strips a trailing "!" from the position keyword and uses the
 * rest to look for a window border XAML file in the application's config folder; when that file
 * exists, it attaches a RoundWindow border manager. It then hooks the closing, source-initialized,
 * key and mouse events. OnApplyTemplate connects the online help button and header tooltip to the
 * hosted control. A scene gets a mouse-wheel forwarder, which Dispose releases along with the
 * border manager.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using DentalBaseDotNet;
using DentalData;
using DentalGUIHelper;
using Key= System.Windows.Input.Key;
using Application= System.Windows.Application;
using System.IO;
using Control = System.Windows.Controls.Control;
using StackPanel = System.Windows.Controls.StackPanel;
using Grid = System.Windows.Controls.Grid;


namespace DentalHelperLib
{
	[TemplatePart(Name = PART_OnlineHelp, Type = typeof(OnlineHelpButton))]
	public class DentalToolWindow : DentalToolWindowBase
	{
		private const string PART_OnlineHelp = "PART_OnlineHelp";

		// Templated parts:
		private OnlineHelpButton _onlineHelpButton;

		/// <summary>
		/// The default style key is overridden only when the application resources already hold a
		/// Style keyed by this type; otherwise the base class style stays in effect.
		/// </summary>
		static DentalToolWindow()
		{
			//This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
			var style = Application.Current.TryFindResource(typeof(DentalToolWindow));
			if (style is Style)
			{
				DefaultStyleKeyProperty.OverrideMetadata(typeof(DentalToolWindow), new FrameworkPropertyMetadata(typeof(DentalToolWindow)));
			}
		}

		private RoundWindow m_RoundWindowManager;

		public bool ClosingCurrentProjectNow = false;

		public SceneWindowMouseWheelForwarder _SceneWindowMouseWheelForwarder;

		public
		DentalToolWindow(Window owner, Scene scene, FrameworkElement ctrlToHold, string title, string keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start, bool showTitleBar = true)
			:
			base(owner, ctrlToHold, title, keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start)
		{
			this.Scene = scene;
			string fnRoundWindowBorder = null;
			this.ShowTitleBar = showTitleBar;
			
			//Round window testing
			if (keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start != null)
			{
				// For example, "Implant!" becomes "Implant", so the border file looked up is
				// AppDir\config\windowborder.Implant.xaml. The base constructor still gets the
				// keyword with the "!".
				if (keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.EndsWith("!")) keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start = keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.Substring(0, keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.Length - 1);
				fnRoundWindowBorder = Config.ApplicationSettings.AppDir + "\\config\\windowborder." + keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start + ".xaml";
			}
			if (fnRoundWindowBorder != null && File.Exists(fnRoundWindowBorder))
			{
				// Without a matching border file, m_RoundWindowManager stays null, and Dispose
				// checks for that.
				m_RoundWindowManager = new RoundWindow(this) { RoundWindowFileName = fnRoundWindowBorder };
				#region Solution for window position not staying on second desktop if opened via object designer -> Don't know if it is helpful in other environments
				
				// Any exception from reassigning the owner is swallowed, so construction goes on.
				try
				{
				  this.Owner = null; //Resetting the owner solves the position problem
				  this.Owner = owner;
				}
				catch { }
				#endregion
			}
			this.Closed += DentalToolWindow_Closed;
			this.Closing += DentalToolWindow_Closing;
			this.SourceInitialized += DentalToolWindow_SourceInitialized;
			this.PreviewKeyDown += DentalToolWindow_PreviewKeyDown;
			this.PreviewMouseDown += DentalToolWindow_PreviewMouseDown;
			this.CreateKeyPressedCommandAndInitializeKeyBindings(this);
		}

		public override void OnApplyTemplate()
		{
			//This is the default workflow to retrieve template parts.
			//In this case we get a button in the titlebar to show our help. 
			base.OnApplyTemplate();
			//find the named element that we want the style to inject into.
			_onlineHelpButton = Template.FindName(PART_OnlineHelp, this) as OnlineHelpButton;
			// The keyword defaults to the hosted control's full type name plus ".OnlineHelp", so a
			// control of type A.B gives "A.B.OnlineHelp".
			if (this.Control != null && _onlineHelpButton != null)
			{
				_onlineHelpButton.Keyword = this.Control.GetType().ToString() + ".OnlineHelp";
			}
			UserControlWithOnlineHelp c = this.Control as UserControlWithOnlineHelp;
			if (c != null)
			{
				// Replaces the default keyword with the control's own keyword. A changeable-help
				// control is also handed the button so it can update it later.
				if (OnlineHelpButton != null) OnlineHelpButton.Keyword = c.OnlineHelpKeyword;
				if (c is UserControlWithChangeableOnlineHelp)
				{
					(c as UserControlWithChangeableOnlineHelp).OnlineHelpButton = this.OnlineHelpButton;
				}
			}
			var headerToolTip = Template.FindName("PART_HeaderToolTip", this) as FrameworkElement;
			IHeaderToolTip ihtt = this.Control as IHeaderToolTip;
			if (ihtt != null)
			{
				// Bindings are made only when the current HeaderToolTip value is a
				// FrameworkElement. The header part and the help button share the same two
				// bindings, and visibility follows HeaderToolTipEnabled through
				// BooleanToVisibilityConverter.
				if (ihtt.HeaderToolTip is FrameworkElement)
				{
					var bindingEnabled = new Binding("HeaderToolTipEnabled") { Source = ihtt, Converter = new BooleanToVisibilityConverter() };
					var bindingToolTip = new Binding("HeaderToolTip") { Source = ihtt };
					if (headerToolTip != null)
					{
						headerToolTip.SetBinding(ToolTipProperty, bindingToolTip);
						headerToolTip.SetBinding(VisibilityProperty, bindingEnabled);
					}
					if (this._onlineHelpButton != null)
					{
						// The help button's tooltip stacks the control's header tooltip above the
						// default help tooltip template, with a bottom margin of 4 between them.
						var tt = new ContentControl() { Margin = new Thickness(0, 0, 0, 4) };
						tt.SetBinding(ContentProperty, bindingToolTip);
						tt.SetBinding(VisibilityProperty, bindingEnabled);
						var cd = new Control { Template = Application.Current.TryFindResource("OnlineHelpDefaultToolTip") as ControlTemplate };
						var grid = new StackPanel();
						grid.Children.Add(tt);
						grid.Children.Add(cd);
						_onlineHelpButton.ToolTip = grid;
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Managed helpers are released and nulled only on an explicit dispose, so a repeated
			// call skips them.
			if (disposing)
			{
				if (m_RoundWindowManager != null)
				{
					m_RoundWindowManager.Dispose();
					m_RoundWindowManager = null;
				}
				if (_SceneWindowMouseWheelForwarder != null)
				{
					_SceneWindowMouseWheelForwarder.Dispose();
					_SceneWindowMouseWheelForwarder = null;
				}
			}
			base.Dispose(disposing);
		}

		void DentalToolWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// When the base helper cancels or re-emits the close, nothing is logged. Failures
			// while logging the session event are ignored.
			if (this.CancelCloseOrReEmitClosingEventWhenDoWPFRedrawEventsActive(e)) return;
			try
			{
				DentalConfig.ErrorReporting.AddSessionEvent("DentalToolWindowClosing(Title=" + this.Title + ", Cancel=" + (e != null ? e.Cancel.ToString() : "?") + ", Keyword=" + this.KeywordWindowPosition + ")");
			}
			catch { }
		}

		void DentalToolWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Every preview mouse press is passed to the shared command, with the element that was
			// actually hit.
			DentalGUIHelper.CommonCommands.WindowPreviewMouseDown.Execute(e.OriginalSource);
		}

		void DentalToolWindow_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e==null) 
				return;
			// Arrow and page keys move focus to the scene only when the scene is not already
			// focused and keyboard view movement is enabled. The keys stay with sliders, text,
			// list and items controls. The event is not marked handled, so it keeps routing.
			if (e.Key == Key.Left || e.Key == Key.Right || e.Key==Key.Up || e.Key==Key.Down || e.Key==Key.PageDown || e.Key==Key.PageUp)
			{
				if (this.Scene != null && !this.Scene.Focused && this.Scene.KeyboardViewMove != DentalBaseDotNet.Viewer.TKeyboardViewMove.None)
				{
					var elementWithFocus = Keyboard.FocusedElement;
					try {
						if (elementWithFocus == null 
						|| (!(elementWithFocus is IValueSlider) && !(elementWithFocus is Slider) && !(elementWithFocus is TextBlock) && !(elementWithFocus is TextBox) && !(elementWithFocus is System.Windows.Controls.ListView) && !(elementWithFocus is System.Windows.Controls.ListViewItem) && !(elementWithFocus is System.Windows.Controls.ItemsControl))
							)
						{
							this.Scene.Focus();
						}
					}
					catch (Exception) {
					}
				}
			}
		}

		void DentalToolWindow_SourceInitialized(object sender, EventArgs e)
		{
			if (this.Scene != null)
			{
				// Runs once the native window exists, creating a forwarder for a scene that is
				// already set.
				_SceneWindowMouseWheelForwarder = new SceneWindowMouseWheelForwarder(this, this.Scene);
			}
		}

		[NonSerialized]
		public OnDentalToolWindowClosedDoneEventHandler OnDentalToolWindowClosedDone;

		void DentalToolWindow_Closed(object sender, EventArgs e)
		{
			// Passes both this window and its hosted control to subscribers after the window has
			// closed.
			if (this.OnDentalToolWindowClosedDone != null)
			{
				this.OnDentalToolWindowClosedDone(this, this.Control);
			}
		}

		#region Scene (Own public property)

		/// <summary>
		/// If a Scene was set before Show() or ShowDialog() is called, a special keyboard handler is initialized which handles arrow up and arrow down while the moveMouse button is not released
		/// </summary>
		public virtual Scene Scene //Normally it would be good to put this property to a new DentalToolWindow3D class. 
		{
			get
			{
				// Returns null when no scene was set or the referenced scene has been garbage
				// collected.
				return m_SceneRef == null ? null : (m_SceneRef.Target as Scene);
			}
			set
			{
				// Assigning the same scene does nothing. Otherwise the old forwarder is disposed,
				// and a new one is made for a non-null scene.
				if ((m_SceneRef == null ? null : (m_SceneRef.Target as Scene)) == value) return;
				if (this._SceneWindowMouseWheelForwarder != null) _SceneWindowMouseWheelForwarder.Dispose();
				m_SceneRef = new System.WeakReference(value);
				if (value != null)
				{
					this._SceneWindowMouseWheelForwarder = new SceneWindowMouseWheelForwarder(this, value);
				}
			}
		}
		private System.WeakReference m_SceneRef;

		#endregion

		/// <summary>
		/// Help button from Template. Can be null. If not null, you can access the online Help from Code
		/// </summary>
		public OnlineHelpButton OnlineHelpButton
		{
			get
			{
				// Null until the template is applied, or when the template has no PART_OnlineHelp
				// button.
				if (this._onlineHelpButton != null) return this._onlineHelpButton;
				return null;
			}
		}
	}
}
