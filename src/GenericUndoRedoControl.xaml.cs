/*
 * Hosts undo and redo buttons for an undo/redo engine and enables each button from the engine's
 * HasUndo or HasRedo. Setting UndoRedoEngine moves the Changed subscription from the old engine to
 * the new one and then refreshes the buttons, so they keep tracking the current engine's state.
 * The IUndoRedo calls act only when the control and the matching button are visible and enabled,
 * and they reuse the click handlers.
 */
using DentalConfig;
using DentalHelperLib.UndoRedo;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for GenericUndoRedoControl.xaml
    /// </summary>
	public partial class GenericUndoRedoControl : UserControl, IUndoRedo
	{
		UndoRedo.IUndoRedoEngine _engine;
		/// <summary>
		/// Returns false without undoing when the control or the undo button is hidden or disabled.
		/// The handler is called with null arguments, which it does not read.
		/// </summary>
		bool IUndoRedo.Undo()
		{
            if (IsVisible == false
				|| IsEnabled == false
				|| buttonUndo.IsVisible == false
				|| buttonUndo.IsEnabled == false)
			{
				return false;
			}
			buttonUndo_Click(null, null);
			return true;
		}

		bool IUndoRedo.Redo()
		{
            if (IsVisible == false
				|| IsEnabled == false
				|| buttonRedo.IsVisible == false
				|| buttonRedo.IsEnabled == false)
			{
				return false;
			}
			buttonRedo_Click(null, null);
			return true;
		}
		public GenericUndoRedoControl()
        {
            InitializeComponent();
			UpdateButtonState();
        }

        public UndoRedo.IUndoRedoEngine UndoRedoEngine
        {
			get
			{
				return _engine;
			}
			set
			{
                // Unsubscribing first stops a replaced engine from still refreshing this control.
                if (_engine != null)
                {
					_engine.Changed -= OnChanged;
                }
				_engine = value;
				if (_engine != null)
				{
					_engine.Changed += OnChanged;
				}
				UpdateButtonState();
			}
        }

		void OnChanged(object sender)
		{
			UpdateButtonState();
		}

		void UpdateButtonState()
		{
			buttonUndo.IsEnabled = _engine != null && _engine.HasUndo;
			buttonRedo.IsEnabled = _engine != null && _engine.HasRedo;
		}

 		void buttonUndo_Click(object sender, RoutedEventArgs e)
		{
			if (_engine == null)
			{
				return;
			}
			_engine.Undo();
		}
        void buttonRedo_Click(object sender, RoutedEventArgs e)
        {
			if (_engine == null)
			{
				return;
			}
            _engine.Redo();
        }
	}
}
