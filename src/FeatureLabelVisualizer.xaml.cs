/*
 * Shows per-vertex feature labels as vertex colors on chosen mesh objects in a scene and, where
 * allowed, lets the user paint or grow and shrink one label on them. The constructor fills the
 * label combo box and subscribes to scene mouse-downs. Clicks or the All button change the set in
 * _activeObjects. Each change first resets every active object and then recolors the set through
 * ShowFeatureLabels and UpdatePaintSettings. The on/off button holds a TruSmile lock while
 * enabled, and closing the host window undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for FeatureLabelVisualizer.xaml
    /// </summary>
    public partial class FeatureLabelVisualizer : UserControl
    {
        private Scene _scene;
        private Jaw _jaw;
        /// <summary>
        /// Objects currently colored by label; OnMouseDownObject and OnAllClicked replace the list
        /// instance rather than only mutating it.
        /// </summary>
        private List<ViewerObject> _activeObjects = new List<ViewerObject>();

        public FeatureLabelVisualizer(Scene scene, Jaw jaw)
        {
            _scene = scene;
            _jaw = jaw;

            this.InitializeComponent();

            // The order here is the combo box order; each item's Tag keeps the enum value that
            // SelectedLabel reads back.
            List<FeatureLabel> labels = new List<FeatureLabel>();
            labels.Add(FeatureLabel.TEETH_GINGIVA);
            labels.Add(FeatureLabel.ROOT);
            labels.Add(FeatureLabel.INCISAL_REGION);
            labels.Add(FeatureLabel.CUSP_TIP);
            labels.Add(FeatureLabel.CEJ);
            labels.Add(FeatureLabel.BUCCAL);
            labels.Add(FeatureLabel.MESIAL);
            labels.Add(FeatureLabel.DISTAL);
            labels.Add(FeatureLabel.LINGUAL);
            labels.Add(FeatureLabel.OCCLUSAL);
            labels.Add(FeatureLabel.GINGIVA);
            labels.Add(FeatureLabel.UNDEFINED);
            labels.Add(FeatureLabel.INVALID_PLACE);
            labels.Add(FeatureLabel.PROPAGATED_NO);
            labels.Add(FeatureLabel.CLUTTER);

            // A name that starts with this prefix is shown without it, e.g. "UNDEFINED, ROOT"
            // would display as "ROOT"; other names are shown unchanged.
            string prefix = "UNDEFINED, ";
            foreach (FeatureLabel l in labels)
            {
                string name = l.ToString();
                if (name.StartsWith(prefix))
                    name = name.Substring(prefix.Length);

                ComboBoxItem item = new ComboBoxItem();
                item.Content = name;
                item.Tag = l;
                LabelComboBox.Items.Add(item);

                // Preselecting CUSP_TIP means SelectedLabel is non-null from the start.
                if (l == FeatureLabel.CUSP_TIP)
                    LabelComboBox.SelectedItem = item;
            }

            OnOffButton.IsChecked = true;

            // Paired with the unsubscription in OnWindowClosing.
            scene.OnMouseDownObject += new OnMouseDownObjectEvent(OnMouseDownObject);

            Loaded += new RoutedEventHandler(OnLoaded);

            // Painting controls are revealed only when editing is allowed; otherwise they keep
            // their markup visibility.
            if (IsLabelPaintingAllowed)
                PaintControls.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The window is looked up on Loaded because the control is not in a window's tree during
        /// construction; it assumes the control is hosted inside a Window.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // we need the window ref to catch the close event:
            var window = Window.GetWindow(this);
            window.Closing += new System.ComponentModel.CancelEventHandler(OnWindowClosing);
        }

        void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs while _scene and _jaw are still set, because resetting colors and disabling
            // painting write to both.
            RemoveAllActiveObjects();

            // A fresh delegate removes the earlier one because delegate equality compares target
            // and method.
            _scene.OnMouseDownObject -= new OnMouseDownObjectEvent(OnMouseDownObject);

            TruSmileDisabled(false);

            _scene = null;
            _jaw   = null;
        }

        /// <summary>
        /// Toggles the clicked mesh object in or out of the active set; right clicks, non-mesh hits
        /// and clicks while Select Object is unchecked are ignored.
        /// </summary>
        private void OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (!SelectObjectButton.IsChecked.GetValueOrDefault(false))
                return;

            if (argsMayBeNull != null && argsMayBeNull.MouseEventArgs.Button == System.Windows.Forms.MouseButtons.Right)
                return;

            if (argsMayBeNull == null || argsMayBeNull.ViewerObject == null || !argsMayBeNull.ViewerObject.IsMeshObject)
                return;

            // RemoveAllActiveObjects clears the list, so a copy is kept to restore the set after
            // every object has been reset and painting detached.
            List<ViewerObject> activeObjects = new List<ViewerObject>(_activeObjects);

            RemoveAllActiveObjects();

            _activeObjects = activeObjects;

            // E.g. active {A}, clicking B gives {A, B} and both are recolored; clicking A again
            // gives {B}, and A stays uncolored because it was reset above and not re-shown.
            if (_activeObjects.Contains(argsMayBeNull.ViewerObject))
                _activeObjects.Remove(argsMayBeNull.ViewerObject);
            else
                _activeObjects.Add(argsMayBeNull.ViewerObject);

            UpdateAllActiveObjects();

            // Set only after a toggle; clicks that return early leave the flag untouched.
            argsMayBeNull.IgnoreFurtherEvents = true;
        }

        private void OnOnOffChanged(object sender, RoutedEventArgs e)
        {
            // An indeterminate state counts as on.
            bool enabled = OnOffButton.IsChecked.GetValueOrDefault(true);

            ControlGrid.IsEnabled = enabled;

            TruSmileDisabled(enabled);

            foreach (ViewerObject vobj in _activeObjects)
                ShowFeatureLabels(vobj, enabled);

            UpdatePaintSettings();
        }

        private void OnAllClicked(object sender, RoutedEventArgs e)
        {
            // Unchecking Select Object stops mouse-downs from toggling the set that this button
            // builds.
            SelectObjectButton.IsChecked = false;

            // Acts as a toggle: any active objects are cleared; an empty set is filled with every
            // live ToothPart.
            if (_activeObjects.Count > 0)
            {
                RemoveAllActiveObjects();
            }
            else
            {
                RemoveAllActiveObjects();

                _activeObjects = _scene.ViewerObjects.Where(x => x is ToothPart && !x.IsDisposedViewerObject).ToList();

                // Unless the debug setting skips it, only parts whose PartType is in the union of
                // the three type collections are kept.
                if (!ApplicationSettings.DebugShowVisualizeToothModelFeatureLabelIgnorePartTypesWhenSelectingAll)
                {
                    var autoSelectTypes = ToothPartTypeCollection.ConstructedParts;
                    autoSelectTypes.AddRange(ToothPartTypeCollection.OrthoParts);
                    autoSelectTypes.AddRange(ToothPartTypeCollection.SegmentedToothPartTypesIncludingOrthoPlannedTooth);

                    _activeObjects = _activeObjects.Where(x => autoSelectTypes.Contains((x as ToothPart).PartType)).ToList();
                }
            }

            UpdateAllActiveObjects();
        }

        private void OnLabelChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAllActiveObjects();
        }

        /// <summary>
        /// Turning on colors by the selected label; turning off just drops vertex coloring, and a
        /// missing label always means off.
        /// </summary>
        private void ShowFeatureLabels(ViewerObject vobj, bool on)
        {
            FeatureLabel? label = SelectedLabel;

            if (label == null)
                on = false;

            if (on)
                vobj.VisualizeFeatureLabels((FeatureLabel)label);
            else
                vobj.UseVertexColoring = false;
        }

        private FeatureLabel? SelectedLabel
        {
            get
            {
                ComboBoxItem selectedItem = LabelComboBox.SelectedItem as ComboBoxItem;
                if (selectedItem == null || selectedItem.Tag == null)
                    return null;

                return (FeatureLabel)selectedItem.Tag;
            }
        }

        private void UpdateAllActiveObjects()
        {
            foreach (ViewerObject vobj in _activeObjects)
                ShowFeatureLabels(vobj, true);

            UpdatePaintSettings();
        }

        /// <summary>
        /// Painting is disabled before Clear so handlers are detached from objects still in the
        /// list; after Clear DisablePainting would no longer reach them.
        /// </summary>
        private void RemoveAllActiveObjects()
        {
            DisablePainting();

            foreach (ViewerObject vobj in _activeObjects)
                ShowFeatureLabels(vobj, false);

            _activeObjects.Clear();
        }

        /// <summary>
        /// Non-null only between enabling and disabling; disposing releases the lock on _jaw and
        /// _scene.
        /// </summary>
        private RenderEffectProvider.TruSmileTemporaryDisabledLock _truSmileLock = null;
        private void TruSmileDisabled(bool on)
        {
            if (on)
            {
                _truSmileLock = new RenderEffectProvider.TruSmileTemporaryDisabledLock(_jaw, _scene);
            }
            else if (_truSmileLock != null)
            {
                _truSmileLock.Dispose();
                _truSmileLock = null;
            }
        }
        private bool IsLabelPaintingAllowed { get { return Viewer.IsInternalOrPrototypeVersion && ApplicationSettings.DebugShowVisualizeToothModelFeatureLabelAllowEditing; } }
        private void slider_brush_size_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            UpdatePaintSettings();
        }

        /// <summary>
        /// Called on every update, so the handler is removed before it is added to avoid stacking
        /// duplicate subscriptions.
        /// </summary>
        private void EnablePainting()
        {
            if (_activeObjects == null)
                return;

            foreach (ViewerObject vobj in _activeObjects)
            {
                vobj.FreeformStaticFeatureLabels = default(FeatureLabel);
                vobj.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_viewerObject_OnMouseMoveOverObject);
                vobj.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(_viewerObject_OnMouseMoveOverObject);
                vobj.FreeformingAllowed = true;
            }

            FreeformSettings settings = FreeformSettings.GetDefaultSettings();
            settings.type = FreeformType.SMOOTH;
            // Brush size comes from the slider, 1 when it has no value; the same value sets the
            // paint neighborhood in the mouse-move handler.
            settings.wfnc = WeightFunction.equalDistribution(this.slider_brush_size.Value.GetValueOrDefault(1), 1);
            _scene.FreeformSettings = settings;
            _scene.ShowFreeformBrushOnMesh = false;
            _scene.ShowBrushOnMeshes = true;
            _scene.BrushClipValue = 1.0f;
            // Left-button drags drive the freeform brush, which triggers the mouse-move painting.
            _scene.FreeformButtons = ViewerMouseButtons.LeftPressed;
        }

        /// <summary>
        /// Detaches painting from each active object and sets the scene to no brush buttons.
        /// </summary>
        private void DisablePainting()
        {
            foreach (ViewerObject vobj in _activeObjects)
            {
                vobj.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_viewerObject_OnMouseMoveOverObject);
                vobj.FreeformingAllowed = false;
            }

            FreeformSettings settings = FreeformSettings.GetDefaultSettings();
            settings.type = FreeformType.SMOOTH;
            _scene.FreeformSettings = settings;
            _scene.ShowFreeformBrushOnMesh = true;
            _scene.ShowBrushOnMeshes = true;
            _scene.FreeformButtons = ViewerMouseButtons.NonePressed;
        }

        private void UpdatePaintSettings()
        {
            // Painting needs all three: a selected label, the painting checkbox checked and the
            // visualizer switched on.
            if (SelectedLabel != null && PaintingEnabledCheckbox.IsChecked.GetValueOrDefault(false) && OnOffButton.IsChecked.GetValueOrDefault(true))
                EnablePainting();
            else
                DisablePainting();
        }

        /// <summary>
        /// Left-button moves over an object set the selected label on every vertex near the hit
        /// vertex, or clear it when the modifier keys equal Shift alone, then recolor that object.
        /// </summary>
        private void _viewerObject_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            FeatureLabel? label = SelectedLabel;

            if (label == null || argsMayBeNull == null || argsMayBeNull.ViewerObject == null || argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            Vertex hitVert = argsMayBeNull.ObjectPartInfo.Vertex;
            // The slider value, 1 by default, is passed as the second argument, so the painted
            // area follows the brush size.
            foreach (Vertex nbor in hitVert.GetNeighborhood(int.MaxValue, this.slider_brush_size.Value.GetValueOrDefault(1)))
                if (argsMayBeNull.ModifierKeys == System.Windows.Forms.Keys.Shift)
                {
                    label = SelectedLabel;
                    nbor.DeactivateFeatureLabel(label.Value);
                }
                else
                {
                    label = SelectedLabel;
                    nbor.ActivateFeatureLabel(label.Value);
                }

            ShowFeatureLabels(argsMayBeNull.ViewerObject, true);
        }

        private void growLabelsClicked(object sender, RoutedEventArgs e)
        {
            if (_activeObjects == null)
                return;

            FeatureLabel? label = SelectedLabel;

            if (label == null)
                return;

            int amount;
            // If parsing fails, amount is 0, e.g. "3" gives 3 and "abc" gives 0.
            int.TryParse(this.growShrinkSize.Text, out amount);

            // Dilation runs on each active object for the selected label only, and the objects are
            // recolored afterwards.
            foreach (ViewerObject vobj in _activeObjects)
                MeshFactoryDotNet.morphological_feature_label_dilation(vobj, label.Value, amount);

            UpdateAllActiveObjects();
        }

        private void shrinkLabelsClicked(object sender, RoutedEventArgs e)
        {
            if (_activeObjects == null)
                return;

            FeatureLabel? label = SelectedLabel;

            if (label == null)
                return;

            int amount;
            int.TryParse(this.growShrinkSize.Text, out amount);

            // Erosion mirrors growLabelsClicked, with the same parsed amount.
            foreach (ViewerObject vobj in _activeObjects)
                MeshFactoryDotNet.morphological_feature_label_erosion(vobj, label.Value, amount);

            UpdateAllActiveObjects();
        }

        private void PaintingEnabledCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking Select Object makes OnMouseDownObject return early, so left clicks paint
            // instead of toggling the selection.
            SelectObjectButton.IsChecked = false;
            UpdatePaintSettings();
        }
    }
}
