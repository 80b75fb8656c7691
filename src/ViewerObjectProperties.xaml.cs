/*
 * A WPF inspection panel for a scene and a jaw. It shows property grids for the scene, the jaw,
 * one chosen viewer object and one chosen tooth. The object is picked by a one-shot click in the
 * scene or from a filtered list. Choosing an object runs UpdateFreeformSettings, which merges
 * three checkbox/combo pairs into one active feature label and hooks the object's mouse-move
 * event, so that dragging paints or erases that label on mesh vertices. Construction takes a
 * tooth-selection lock from the jaw and subscribes to scene clicks, and the Unloaded handler
 * undoes both. The panel also loads meshes into teeth, grows or shrinks labels, and saves a
 * panorama image as PNG.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalConfig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using DentalGUIHelper;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport;
using System.Security.Cryptography;
using System.Windows.Input;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ViewerObjectProperties.xaml
    /// </summary>
    public partial class ViewerObjectProperties : UserControl
    {
        /// <summary>
        /// An assembly that is already loaded with exactly the requested full name is returned as
        /// is. Apart from that, only non-resource requests for Xceed.Wpf.Toolkit are served, by
        /// loading a DLL three folders above the entry assembly's directory. Every other request
        /// gets null, so normal resolution goes on and may fail.
        /// </summary>
        public static Assembly viewerObjectProperties_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Search for the assembly in the current AppDomain (it might be loaded already).
            Assembly assembly =
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
            if (assembly != null)
            {
                return assembly;
            }

            if (!args.Name.StartsWith("Xceed.Wpf.Toolkit"))
            {
                return null;
            }

            // Satellite resource requests get null so the runtime can fall back to the neutral
            // resources instead of loading the main DLL in their place.
            if (args.Name.Contains(".resources"))
            {
                return null;
            }

            assembly = Assembly.LoadFile(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                "..\\..\\..\\dll\\Xceed.Wpf.Toolkit-do-not-deliver.dll"
                )
                );

            return assembly;
        }

        /// <summary>
        /// Held for the whole life of the control and disposed in ViewerObjectProperties_Unloaded.
        /// </summary>
        IDisposable toothSelectionDisabledLock = null;

        Scene _scene;
        Jaw _jaw;
        ViewerObject _viewerObject;
        /// <summary>
        /// When true, the next scene click that hits an object selects it and then clears this
        /// flag. The flag is set by the constructor and by ToggleButton_Checked.
        /// </summary>
        bool _selectObject;
        /// <summary>
        /// Set by UpdateFreeformSettings when any of the three colour checkboxes is checked. It
        /// gates painting in _viewerObject_OnMouseMoveOverObject.
        /// </summary>
        private bool AnyFeatureLabelsSelectedForPainting = false;
        /// <summary>
        /// OR-combination of the labels chosen in the checked colour boxes. Painting and
        /// grow/shrink act on it.
        /// </summary>
        private FeatureLabel activeFeatureLabel= FeatureLabel.None;
        


        public ViewerObjectProperties(Scene scene, Jaw jaw)
        {
            InitializeComponent();
            
            _selectObject = true;

            _scene = scene;
            _jaw = jaw;

            // The lock is taken before any UI is bound to the jaw, and it is released only when
            // the control unloads.
            toothSelectionDisabledLock = _jaw.ToothSelectionDisabledLock();

            viewerPropertyGrid.SelectedObject = _scene;    
            jawPropertyGrid.SelectedObject = _jaw;
            
            
            _scene.MouseDown += _scene_MouseDown;
            init_feature_label_comboboxes();

            loadMeshToothPartTypeSelection.ItemsSource = Enum.GetValues(typeof(ToothPartType));
            toothComboBox.ItemsSource = _jaw.Teeth;

            // This must run after _scene and _jaw are assigned, because the list is built from
            // both.
            UpdateViewerObjectList();

            //Removing event handlers in unload
            this.Unloaded += ViewerObjectProperties_Unloaded;
        }

        /// <summary>
        /// SelectViewerObject(null) runs first so the mouse-move handler is detached from the
        /// current object while _viewerObject is still set. The handler then removes itself, so
        /// this teardown runs once.
        /// </summary>
        private void ViewerObjectProperties_Unloaded(object sender, RoutedEventArgs e)
        {
            //Deselect selected object to free memory if object is deleted otherwise
            this.SelectViewerObject(null);

            if (_scene != null)
            {
                _scene.MouseDown -= _scene_MouseDown;    
            }
            _scene = null;

            toothSelectionDisabledLock?.Dispose();
            toothSelectionDisabledLock = null;
            
            _jaw = null;

            viewerPropertyGrid.SelectedObject = null;
            jawPropertyGrid.SelectedObject = null;
            toothComboBox.ItemsSource = null;
            
            //Remove event handler
            this.Unloaded -= ViewerObjectProperties_Unloaded;
        }
        




        /// <summary>
        /// Rebuilds the list. Scene objects come first, then jaw parts missing from the scene, then
        /// recursive children missing from both, and each missing object raises a warning. The
        /// HashSet keeps every object to a single entry.
        /// </summary>
        void UpdateViewerObjectList()
        {
            // The selection is cleared before the list is emptied.
            // viewerObjectListBox_SelectionChanged ignores a null item, so the selected object
            // stays in the grid while the list is rebuilt.
            viewerObjectListBox.SelectedItem = null;
            viewerObjectListBox.Items.Clear();
            HashSet<ViewerObject> set = new HashSet<ViewerObject>();
            foreach (ViewerObject vobj in _scene.ViewerObjects)
            {
                if (set.Add(vobj))
                { 
                    viewerObjectListBox.Items.Add(vobj);
                }
            }

            if (_jaw != null)
            {
                foreach (ToothPart pv in _jaw.AllParts)
                {
                    if (set.Add(pv))
                    {
                        viewerObjectListBox.Items.Add(pv);
                        SolverenNotification.Show("Warning: Object in Jaw is not added to viewer: " + pv.Name);
                    }
                }
            }
            
            // ToList takes a snapshot because the loop body adds to the set, and changing a
            // HashSet while enumerating it would throw.
            foreach (var vobj in set.ToList())
            {
                foreach (var child in vobj.ChildObjectsRecursiveInAnyViewer)
                {
                    if (set.Add(child))
                    {
                        viewerObjectListBox.Items.Add(child);
                        SolverenNotification.Show("Warning: Child object " + child.Name + " of " + vobj.Name + " was not in Viewer or Jaw");
                    }
                }
            }

            // The filter keeps items whose ToString contains the filter text, ignoring case. For
            // example, filter "Mol" keeps "molar". The loop walks backwards so that RemoveAt never
            // shifts an index not yet visited.
            for (int i = viewerObjectListBox.Items.Count - 1; i >= 0; i--)
            {
                if (!viewerObjectListBox.Items[i].ToString().ToLower().Contains(viewerObjectListBoxFilter.Text.ToLower()))
                {
                    viewerObjectListBox.Items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only the first collision from the mouse ray is used. A miss returns before the
        /// _selectObject check, so the armed selection stays armed until a click hits something.
        /// </summary>
        private void _scene_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var collisions = _scene.castRay(_scene.MouseRay, false);
            if (collisions.Count == 0 || collisions[0].obj == null)
                return;

            if (!_selectObject)
                return;

            SelectViewerObject(collisions[0].obj);
            _selectObject = false;
            // Both toggles are reset after one successful pick, so picking again needs the toggle
            // to be checked again.
            ViewerObjectSelectButton.IsChecked = false;
            FeatureLabelToggleButton.IsChecked = false;
            // The label colouring is refreshed only while the feature-label tab is visible.
            if(FeatureLabelTab.IsSelected)
            {
                update_feature_labels(this, null);
            }
            UpdateControls();
        }

        /// <summary>
        /// The previous object's mouse-move handler is detached so painting reacts only to the
        /// current object. The new object is hooked later, in UpdateFreeformSettings, and only when
        /// painting is enabled. Passing null empties the object grid.
        /// </summary>
        void SelectViewerObject(ViewerObject vobj)
        {
            if (_viewerObject != null)
            {
                _viewerObject.OnMouseMoveOverObject -= _viewerObject_OnMouseMoveOverObject;
            }

            _viewerObject = vobj;
            viewerObjectpropertyGrid.SelectedObject = _viewerObject;

            UpdateFreeformSettings();
        }

        /// <summary>
        /// Pairs an object with one reflected property. b_Click and cb_Checked read it from the
        /// sender's Tag.
        /// </summary>
        class VobjProperty
        {
            public ViewerObject vobj;
            public PropertyInfo pi;

            public VobjProperty(ViewerObject v, PropertyInfo i)
            {
                vobj = v;
                pi = i;
            }
        }

        void UpdateControls()
        {
        }

        /// <summary>
        /// Wraps one FeatureLabel value as a combo-box item, with a shorter display text.
        /// </summary>
        public class FeatureLabelItem
        {
            public FeatureLabel _label;

            public FeatureLabelItem(FeatureLabel label)
            {
                _label = label;
            }

        

            public static implicit operator FeatureLabel(FeatureLabelItem i)
            {
                return i._label;
            }

            /// <summary>
            /// When the enum text holds a comma, as in a combined value "X, Y", only the text after
            /// the first ", " is shown, so here "Y".
            /// </summary>
            public override string ToString()
            {
                string text = _label.ToString();
                int indxOfComma = text.IndexOf(',');
                if (indxOfComma >= 0)
                {
                    text = text.Substring(indxOfComma + 2);
                }
                return text;
            }
        }

        /// <summary>
        /// Opens a modal editor chosen by the property's type: a ColorPicker for Color, one TextBox
        /// for numeric types, or three TextBoxes for Vec3. Other types return without writing. In
        /// every handled case the setter runs after the dialog closes, with the old value if
        /// nothing parsed.
        /// </summary>
        private void b_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b == null)
                return;
            VobjProperty vp = b.Tag as VobjProperty;
            if (vp == null)
                return;

            object value = vp.pi.GetGetMethod().Invoke(vp.vobj, null);
            object[] args = new object[1];

            Window w = new Window();
            w.Width = 400;
            w.Height = 100;

            if (vp.pi.PropertyType == typeof(System.Drawing.Color))
            {
                ColorPicker cp = new ColorPicker();
                cp.Value = (System.Drawing.Color)vp.pi.GetGetMethod().Invoke(vp.vobj, null);
                w.Height = 400;
                w.Content = cp;
                w.ShowDialog();
                args[0] = cp.Value;
            }
            else if (vp.pi.PropertyType == typeof(float) || vp.pi.PropertyType == typeof(double) ||
                vp.pi.PropertyType == typeof(int) || vp.pi.PropertyType == typeof(uint) ||
                vp.pi.PropertyType == typeof(byte) || vp.pi.PropertyType == typeof(short) ||
                vp.pi.PropertyType == typeof(ushort) || vp.pi.PropertyType == typeof(long) ||
                vp.pi.PropertyType == typeof(ulong))
            {
                TextBox t = new TextBox();
                t.Width = 400;
                t.Text = value.ToString();
                w.Content = t;
                w.ShowDialog();
                // The original value is the default, so a failed parse writes back the unchanged
                // value.
                args[0] = value;
                // The converter for the exact property type parses the text. For example, "3.5"
                // fails for an int property, and the old value is kept.
                var convertTo = TypeDescriptor.GetConverter(vp.pi.PropertyType);

                if (convertTo != null)
                {
                    try
                    {
                        args[0] = convertTo.ConvertFromString(t.Text);
                    }
                    catch
                    {
                        Console.WriteLine("unable to parse " + t.Text);
                    }
                }
            }
            else if (vp.pi.PropertyType == typeof(Vec3))
            {
                Vec3 v = (Vec3)value;

                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;

                TextBox[] texts = new TextBox[3];

                for (int i = 0; i < 3; i++)
                {
                    texts[i] = new TextBox();
                    texts[i].MinWidth = 100;
                    sp.Children.Add(texts[i]);
                    texts[i].Text = v[i].ToString();
                }

                w.Content = sp;

                w.ShowDialog();
                args[0] = value;

                // Components are parsed in order, and the first one that fails stops the loop. The
                // whole vector is then discarded, so a partly edited Vec3 is never written.
                Vec3 v2 = Vec3.Zero;
                bool parsed = true;
                for (int i = 0; i < 3; i++)
                {
                    double d;
                    if (!double.TryParse(texts[i].Text, out d))
                    {
                        Console.WriteLine("unable to parse " + texts[i].Text);
                        parsed = false;
                        break;
                    }
                    v2[i] = d;
                }

                if (parsed)
                {
                    args[0] = v2;
                }
            }
            else
            {
                return;
            }

            
            vp.pi.GetSetMethod().Invoke(vp.vobj, args);

            UpdateControls();
        }

        /// <summary>
        /// Writes the checkbox state to the tagged property through its setter.
        /// </summary>
        private void cb_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null)
                return;
            VobjProperty vp = cb.Tag as VobjProperty;
            if (vp == null)
                return;

            object[] args = new object[1];
            args[0] = cb.IsChecked.Value;

            vp.pi.GetSetMethod().Invoke(vp.vobj, args);

            UpdateControls();
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            _selectObject = true;
        }
       

        private void filter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                UpdateControls();
            }
        }

        /// <summary>
        /// Every FeatureLabel value is added to all three boxes. Index 0 is the first value
        /// Enum.GetValues returns, and that method orders values by their underlying number.
        /// </summary>
        private void init_feature_label_comboboxes()
        {
            foreach (FeatureLabel label in Enum.GetValues(typeof(FeatureLabel)))
            {
                feature_label_box_red.Items.Add(new FeatureLabelItem(label));
                feature_label_box_green.Items.Add(new FeatureLabelItem(label));
                feature_label_box_blue.Items.Add(new FeatureLabelItem(label));
            }

            feature_label_box_red.SelectedIndex = 0;
            feature_label_box_green.SelectedIndex = 0;
            feature_label_box_blue.SelectedIndex = 0;
        }

        /// <summary>
        /// Does nothing without a selected object. If all three boxes show None, vertex colouring
        /// is turned off. Otherwise the three labels are drawn as red, green and blue, and
        /// UpdateFreeformSettings re-applies the painting hooks. Painting and grow/shrink call this
        /// with null arguments to redraw.
        /// </summary>
        private void update_feature_labels(object sender, RoutedEventArgs e)
        {
            if(_viewerObject == null)
            {
                return;
            }
            if(feature_label_box_red.SelectedItem is FeatureLabelItem red_item && feature_label_box_green.SelectedItem is FeatureLabelItem green_item && feature_label_box_blue.SelectedItem is FeatureLabelItem blue_item)
            {
                FeatureLabel red_label = (feature_label_box_red.SelectedItem as FeatureLabelItem)._label;
                FeatureLabel green_label = (feature_label_box_green.SelectedItem as FeatureLabelItem)._label;
                FeatureLabel blue_label = (feature_label_box_blue.SelectedItem as FeatureLabelItem)._label;
                if(red_label == FeatureLabel.None && green_label == FeatureLabel.None && blue_label == FeatureLabel.None)
                {
                    _viewerObject.UseVertexColoring = false;
                    return;
                }
                
                _viewerObject.DebugVisualizeFeatureLabels(red_label, green_label, blue_label);
                UpdateFreeformSettings();
            }
        }

        /// <summary>
        /// Loads a mesh as the chosen ToothPartType, or Default if nothing is selected, and adds it
        /// to each tooth number typed as a comma-separated list. For example, "11,12" adds it to
        /// teeth 11 and 12.
        /// </summary>
        private void LoadToothPartClicked(object sender, RoutedEventArgs e)
        {
            ToothPartType toothPartType = ToothPartType.Default;
            if (loadMeshToothPartTypeSelection.SelectedItem is ToothPartType)
            {
                toothPartType = (ToothPartType)loadMeshToothPartTypeSelection.SelectedItem;
            }

            var vobj = _scene.LoadToothPartByDialogOrFileName("LoadMesh", toothPartType);
            if (vobj == null)
                return;

            try
            {
                // ToList parses every number before any tooth is touched. Input like "11,x", or an
                // empty box, therefore throws into the empty catch, and no tooth receives the
                // part.
                foreach(int toothNumber in AddMeshToothNumberBox.Text.Split(',').Select(x => int.Parse(x)).ToList())
                {
                    _jaw.GetOrCreateByNumber(toothNumber).AddPart(vobj);
                }


                
            }
            catch
            {
            }
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Assigning null before the same object again makes the property change register, so
            // the grid rebuilds its rows.
            viewerObjectpropertyGrid.SelectedObject = null;
            viewerObjectpropertyGrid.SelectedObject = _viewerObject;
            UpdateViewerObjectList();
        }

        private void viewerObjectListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection is ignored, which covers the null that UpdateViewerObjectList sets
            // while it rebuilds.
            if (viewerObjectListBox.SelectedItem != null)
            {
                SelectViewerObject(viewerObjectListBox.SelectedItem as ViewerObject);
            }
        }

        private void viewerObjectListBoxFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateViewerObjectList();
        }

        private void toothComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            toothPropertyGrid.SelectedObject = toothComboBox.SelectedItem;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
           UpdateFreeformSettings();
        }

        /// <summary>
        /// Acts only while painting is enabled and the left button is down. The vertex under the
        /// cursor and its neighbourhood come from the brush slider, which counts as 1 when empty.
        /// The neighbourhood gets activeFeatureLabel added, or removed when Control is the only
        /// modifier, because the check compares for equality. The colouring is then redrawn.
        /// </summary>
        private void _viewerObject_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (AnyFeatureLabelsSelectedForPainting && argsMayBeNull != null && argsMayBeNull.Button == System.Windows.Forms.MouseButtons.Left)
            {
                var clickedVertex = argsMayBeNull.ObjectPartInfo.Vertex;

                IEnumerable<Vertex> neighborhood = clickedVertex.GetNeighborhood(int.MaxValue, slider_brush_size.Value ?? 1);

                foreach (var affectedVertex in neighborhood)
                {
                    if (argsMayBeNull.ModifierKeys == System.Windows.Forms.Keys.Control)
                    {
                        affectedVertex.DeactivateFeatureLabel(activeFeatureLabel);
                    }
                    else
                    {
                        affectedVertex.ActivateFeatureLabel(activeFeatureLabel);
                    }
                }

                update_feature_labels(null, null);
            }
        }

        private void slider_brush_size_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            UpdateFreeformSettings();
        }

        /// <summary>
        /// Merges the labels of the checked colour boxes with a bitwise OR. For example, red
        /// checked on A, green unchecked, and blue checked on B gives A|B. A checked box whose
        /// combo shows None still enables painting, with no label added.
        /// </summary>
        private void UpdateFreeformSettings()
        {
            AnyFeatureLabelsSelectedForPainting = (checkbox_red.IsChecked ?? false) || (checkbox_green.IsChecked ?? false) || (checkbox_blue.IsChecked ?? false);

            FeatureLabel newlyActiveFeatureLabel = FeatureLabel.None;

            FeatureLabelItem selectedRed = null;
            selectedRed = feature_label_box_red.SelectedItem as FeatureLabelItem;
            if (selectedRed != null)
            {
                if (checkbox_red.IsChecked ?? false)
                {
                    newlyActiveFeatureLabel |= selectedRed._label;
                }
            }

            FeatureLabelItem selectedGreen = null;
            selectedGreen = feature_label_box_green.SelectedItem as FeatureLabelItem;
            if (selectedGreen != null)
            {
                if (checkbox_green.IsChecked ?? false)
                {
                    newlyActiveFeatureLabel |= selectedGreen._label;
                }
            }

            FeatureLabelItem selectedBlue = null;
            selectedBlue = feature_label_box_blue.SelectedItem as FeatureLabelItem;
            if (selectedBlue != null)
            {
                if (checkbox_blue.IsChecked ?? false)
                {
                    newlyActiveFeatureLabel |= selectedBlue._label;
                }
            }

            activeFeatureLabel = newlyActiveFeatureLabel;

            // Without an object, or with no box checked, the label is still stored, but brush
            // settings and hooks are left as they were.
            if (_viewerObject == null || !AnyFeatureLabelsSelectedForPainting)
            {
                return;
            }
            _viewerObject.FreeformStaticFeatureLabels = FeatureLabel.None;

            // The handler is removed before it is added because this method runs on every
            // checkbox, slider and selection change. Adding alone would stack duplicate handlers.
            _viewerObject.OnMouseMoveOverObject -= _viewerObject_OnMouseMoveOverObject;
            _viewerObject.OnMouseMoveOverObject += _viewerObject_OnMouseMoveOverObject;
            _viewerObject.FreeformingAllowed = true;

            var freeform = DentalBaseDotNet.FreeformSettings.GetDefaultSettings();
            freeform.type = FreeformType.Constant;
            // The same slider value, 1 when empty, sizes both this brush weight and the painted
            // vertex neighbourhood.
            freeform.wfnc = WeightFunction.equalDistribution(slider_brush_size.Value ?? 1d, 1);
            var viewer = _viewerObject.Viewer;
            viewer.FreeformSettings = freeform;
            viewer.ShowFreeformBrushOnMesh = false;
            viewer.ShowBrushOnMeshes = true;
            viewer.BrushClipValue = 1;
            viewer.FreeformButtons = ViewerMouseButtons.Left;
        }

        private void growLabelsClicked(object sender, RoutedEventArgs e)
        {
            if (_viewerObject == null)
            {
                return;
            }

            // Text that is not a whole number leaves 0 steps. The dilation acts on the combined
            // activeFeatureLabel.
            int growSteps = 0;
            int.TryParse(growShrinkSize.Text, out growSteps);

            MeshFactoryDotNet.morphological_feature_label_dilation(_viewerObject, activeFeatureLabel, growSteps);

            update_feature_labels(null, null);
        }

        private void shrinkLabelsClicked(object sender, RoutedEventArgs e)
        {
            if (_viewerObject == null)
            {
                return;
            }

            // Text that is not a whole number leaves 0 steps. The erosion acts on the combined
            // activeFeatureLabel, and the colouring is redrawn afterwards.
            int shrinkSteps = 0;
            int.TryParse(growShrinkSize.Text, out shrinkSteps);

            MeshFactoryDotNet.morphological_feature_label_erosion(_viewerObject, activeFeatureLabel, shrinkSteps);

            update_feature_labels(null, null);
        }

        private void GenerateAndSaveOPG_Clicked(object sender, RoutedEventArgs e)
        {
            // The using declaration disposes the offscreen scene pool when the method returns,
            // after the image is saved.
            using var offscreenScenesManager = new OffscreenScenesManager(DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.OffscreenScenesPoolSize, _scene, Dispatcher);
            ImplantPlanningReportImageCreator _imageCreator = new ImplantPlanningReportImageCreator(_jaw,_scene, offscreenScenesManager);

            int imageWidth = 0;
            int.TryParse(imageWidthOfOPG.Text, out imageWidth);
            double unifiedImageDensityInDotsPerMilimeter = ReportImageGeneratorHelper.dpiToDpmm(300);
            // The entered width is divided by the dots-per-millimetre value for 300 dpi, then
            // rounded, to give the pixel height passed to the panorama generator. A width that
            // does not parse leaves 0.
            int imageHeightInPx =(int)Math.Round(imageWidth / unifiedImageDensityInDotsPerMilimeter);
            var generator = _imageCreator.GetXRayPanoramaImageWithoutImplants(imageHeightInPx);
            
            // The target path is taken from the text box exactly as typed.
            var file = filePathWithName.Text;
            DentalConfig.ImageHelper.SaveAsPNG(generator.Image,file);

        }
    }
}
