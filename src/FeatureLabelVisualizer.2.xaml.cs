/*
 * A user control that colors mesh objects in a scene by one feature label chosen from a combo box.
 * Objects enter the active set in two ways: clicking meshes while select mode is checked, or the
 * all button, which picks tooth parts. Every change first turns off vertex coloring on the current
 * set, then reapplies the selected label to the new set. While the on/off toggle is checked, a
 * TruSmile disabled lock is held. Closing the window releases the lock, clears the coloring,
 * unsubscribes from the scene and drops the scene and jaw references.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    public partial class FeatureLabelVisualizer : UserControl
    {
        private Scene _scene;
        private Jaw _jaw;
        /// <summary>
        /// Objects currently colored by the selected label; each one has the label reapplied
        /// whenever the selection or the set changes.
        /// </summary>
        private List<ViewerObject> _activeObjects = new List<ViewerObject>();
        /// <summary>
        /// Held only while the on/off toggle is checked, and null otherwise.
        /// </summary>
        private RenderEffectProvider.TruSmileTemporaryDisabledLock _truSmileLock;
        public FeatureLabelVisualizer(Scene scene, Jaw jaw)
        {
            InitializeComponent();

            _scene = scene;
            _jaw = jaw;

            List<FeatureLabel> labels = new List<FeatureLabel>()
            {
                FeatureLabel.RotationAxis,
                FeatureLabel.ToothDirection,
                FeatureLabel.TranslationLatLeft,
                FeatureLabel.TranslationLatRight,
                FeatureLabel.TranslationNeutral,
                FeatureLabel.TranslationProtRetr,
                FeatureLabel.ArchHalf,
                FeatureLabel.ArchRadialEnd,
                FeatureLabel.ArchRadialStart,
                FeatureLabel.ArchTangentialEnd,
                FeatureLabel.ArchTangentialStart,
                FeatureLabel.ArchCenter,
                FeatureLabel.BoundaryAllEdgeAdjacentToTool,
                FeatureLabel.BoundaryAllEdgeAdjacentToToolNoSSTrim,
                FeatureLabel.NormalDirectionForToolEdgeAdjacentNormals,
            };

            // A name such as "UNDEFINED, ArchHalf" is shown as "ArchHalf"; names without this
            // prefix are shown unchanged.
            string prefix = "UNDEFINED, ";
            foreach (var label in labels)
            {
                var name = label.ToString();
                if (name.StartsWith(prefix))
                {
                    name = name.Substring(prefix.Length);
                }

                ComboBoxItem item = new ComboBoxItem();
                item.Content = name;
                // The enum value is kept in Tag so ShowFeatureLabels can cast it back, independent
                // of the displayed text.
                item.Tag = label;
                LabelComboBox.Items.Add(item);

                // Preselects this label as the default.
                if (label == FeatureLabel.TranslationLatRight)
                {
                    LabelComboBox.SelectedItem = item;
                }
            }

            OnOffButton.IsChecked = true;

            _scene.OnMouseDownObject += OnMouseDownObject;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded rather than in the constructor, because the control only sits
            // inside a window once it is loaded.
            Window.GetWindow(this).Closing += OnWindowClosing;
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Coloring is reset and the lock disposed while the scene and jaw references are still
            // set, and only then are those references cleared.
            RemoveAllActiveObjects();
            _scene.OnMouseDownObject -= OnMouseDownObject;
            TruSmileDisabled(false);
            _scene = null;
            _jaw = null;
        }

        /// <summary>
        /// Toggles the clicked mesh in or out of the active set, and only does so while select mode
        /// is checked.
        /// </summary>
        private void OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (!SelectObjectButton.IsChecked.GetValueOrDefault(false))
            {
                return;
            }

            if (argsMayBeNull == null || argsMayBeNull.ViewerObject == null || !argsMayBeNull.ViewerObject.IsMeshObject)
            {
                return;
            }

            // RemoveAllActiveObjects clears the list, so a copy is kept to restore the set after
            // coloring is reset. Example: with set {A, B}, clicking B resets both, restores {A,
            // B}, removes B, then recolors only A.
            var activeObjectsBackup = new List<ViewerObject>(_activeObjects);

            RemoveAllActiveObjects();

            _activeObjects = activeObjectsBackup;

            if (_activeObjects.Contains(argsMayBeNull.ViewerObject))
            {
                _activeObjects.Remove(argsMayBeNull.ViewerObject);
            }
            else
            {
                _activeObjects.Add(argsMayBeNull.ViewerObject);
            }

            UpdateAllActiveObjects();

            // Set on the args once the click has changed the selection.
            argsMayBeNull.IgnoreFurtherEvents = true;
        }

        private void OnOnOffChanged(object sender, RoutedEventArgs e)
        {
            // An indeterminate toggle counts as on.
            var on = OnOffButton.IsChecked.GetValueOrDefault(true);
            ControlGrid.IsEnabled = on;

            TruSmileDisabled(on);

            foreach (var vobj in _activeObjects)
            {
                ShowFeatureLabels(vobj, on);
            }
        }

        private void OnAllClicked(object sender, RoutedEventArgs e)
        {
            // Leaves click-selection mode so later scene clicks don't change the set built here.
            SelectObjectButton.IsChecked = false;

            // Acts as a toggle: with anything selected it clears the set; with nothing selected it
            // selects all tooth parts.
            if (_activeObjects.Count > 0)
            {
                RemoveAllActiveObjects();
            }
            else
            {
                RemoveAllActiveObjects();

                // Disposed tooth parts are skipped.
                _activeObjects = _scene.ViewerObjects.Where(x => x is ToothPart && !x.IsDisposedViewerObject).ToList();

                // Unless this debug setting is set, the selection is narrowed to constructed and
                // ortho part types.
                if (!Config.ApplicationSettings.DebugShowVisualizeToothModelFeatureLabelIgnorePartTypesWhenSelectingAll)
                {
                    var autoSelectTypes = ToothPartTypeCollection.ConstructedParts;
                    autoSelectTypes.AddRange(ToothPartTypeCollection.OrthoParts);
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
        /// With no label item selected, this falls back to off, so it never casts a null Tag.
        /// </summary>
        private void ShowFeatureLabels(ViewerObject vobj, bool on)
        {
            var item = LabelComboBox.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null)
            {
                on = false;
            }

            if (on)
            {
                vobj.VisualizeFeatureLabels((FeatureLabel)item.Tag);
            }
            else
            {
                // Turning a label off means disabling vertex coloring on the object.
                vobj.UseVertexColoring = false;
            }
        }

        private void UpdateAllActiveObjects()
        {
            foreach (var vobj in _activeObjects)
            {
                ShowFeatureLabels(vobj, true);
            }
        }

        private void RemoveAllActiveObjects()
        {
            foreach (var vobj in _activeObjects)
            {
                ShowFeatureLabels(vobj, false);
            }

            _activeObjects.Clear();
        }

        /// <summary>
        /// True creates a new lock. False disposes any held lock; the null check makes repeated off
        /// calls harmless.
        /// </summary>
        private void TruSmileDisabled(bool on)
        {
            if (on)
            {
                _truSmileLock = new RenderEffectProvider.TruSmileTemporaryDisabledLock(_jaw, _scene);
            }
            else
            {
                if (_truSmileLock != null)
                {
                    _truSmileLock.Dispose();
                    _truSmileLock = null;
                }
            }
        }
    }
}
