/*
 * Builds and drives an editor panel for the render-effect parameters of a viewer object.
 * updateFromObject reads the viewer's settings and SetSettings builds one picker or slider per
 * parameter, or one per list element, then sorts them and fills settingsContainer. Each control's
 * Tag holds its parameter object, or a tuple of list parameter and index. The change handlers
 * write the new value into that object, push it to the viewer, set "forceRefresh", force a redraw
 * and raise RenderEffectSettingsChanged with the shared settings field. The load, save and refresh
 * buttons move settings between .renderEffect files, the viewer and the panel.
 */
using DentalBaseDotNet;
using DentalConfig.RenderEffectSettings;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DentalConfig;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using RenderEffectSettingsChangedHandler = DentalHelperLib.RenderEffectSettingsChangedHandler;

namespace DentalBaseDotNetCSharp
{
    /// <summary>
    /// Interaction logic for RenderEffectConfigurator.xaml
    /// </summary>
    public partial class RenderEffectConfigurator : UserControl
    {
        /// <summary>
        /// The viewer is held only weakly, so this control does not keep it alive. Once it is
        /// collected, ViewerObject returns null, the handlers do nothing and the next update
        /// empties the panel.
        /// </summary>
        private WeakReference m_ViewerObjectRef;
        /// <summary>
        /// Dialog filter in "description|pattern" form, shared by the open and save dialogs.
        /// </summary>
        private string FILTER_STRING = "render settings|*.renderEffect";

        /// <summary>
        /// Settings last read from the viewer or loaded from a file. SetSettings builds its
        /// controls from these same parameter objects, so handler edits change this object, and the
        /// changed event passes it on.
        /// </summary>
        private RenderEffectSettings settings;

        /// <summary>
        /// When set, both file dialogs open in this folder and restore the previous working
        /// directory afterwards.
        /// </summary>
        public string LibDir;

        public RenderEffectConfigurator()
        {
            InitializeComponent();
        }

        public ViewerObject ViewerObject
        {
            get { return m_ViewerObjectRef == null ? null : (m_ViewerObjectRef.Target as ViewerObject); }
            // Any assignment, including the same viewer or null, rebuilds the panel right away.
            set
            {
                m_ViewerObjectRef = null;
                if (value != null)
                    m_ViewerObjectRef = new WeakReference(value);
                updateFromObject();
            }
        }

        /// <summary>
        /// Read settings from the viewer object and update the UI component.
        /// </summary>
        public void updateFromObject()
        {
            // Reads the weak reference once, so the viewer cannot be collected between the check
            // and its use below.
            ViewerObject vo = ViewerObject;

            if (vo == null)
            {
                // Clearing the panel leaves `settings` untouched. Save still gets past its null
                // check, but getFromObject then returns null, so no file is written.
                if (settingsContainer != null)
                    settingsContainer.Children.Clear();
                return;
            }
            
            // Replaces the shared settings, so parameter objects from earlier controls no longer
            // feed the changed event.
            settings = RenderEffectSettingsHelper.GetRenderEffectSettings(vo);
            SetSettings(settings);
        }

        /// <summary>
        /// Read settings from the viewer object.
        /// </summary>
        public RenderEffectSettings getFromObject()
        {
            ViewerObject vo = ViewerObject;

            // Each call builds a fresh settings object from the viewer, apart from the one held in
            // `settings`.
            return vo == null ? null : RenderEffectSettingsHelper.GetRenderEffectSettings(vo);
        }

        /// <summary>
        /// Serves int, double and double-list sliders, and tells them apart by Tag and Decimals.
        /// The event args are never read, which is why SetSettings can pass null when re-applying.
        /// </summary>
        private void valueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            ValueSlider vs = sender as ValueSlider;

            if (vs == null || !vs.Value.HasValue)
                return;

            if (ViewerObject == null)
                return;

            // A tuple Tag marks one element of a double list. That element is changed in place,
            // and the whole list is then sent to the viewer.
            Tuple<DoubleListParameter, int> t = vs.Tag as Tuple<DoubleListParameter, int>;
            if (t != null)
            {
                t.Item1.values[t.Item2] = vs.Value.Value;
                ViewerObject.SetRenderEffectParameter(t.Item1.ShortName, t.Item1.values);
            }
            else
            {
                // This relies on int sliders being the only ones built with zero decimals; double
                // sliders always get at least one decimal.
                if (vs.Decimals == 0)
                {
                    // The cast truncates toward zero, so 3.7 becomes 3 and -3.7 becomes -3.
                    int _val = (int)vs.Value.Value;

                    IntParameter p = vs.Tag as IntParameter;
                    if(p != null)
                    {
                        p.TypedValue = _val;
                        ViewerObject.SetRenderEffectParameter(p.ShortName, _val);
                    }
                }
                else
                {
                    DoubleParameter p = vs.Tag as DoubleParameter;
                    if (p != null)
                    {
                        p.TypedValue = vs.Value.Value;
                        ViewerObject.SetRenderEffectParameter(p.ShortName, vs.Value.Value);
                    }
                }
            }

            // Runs after every handled change, even when the Tag matched no parameter type.
            ViewerObject.SetRenderEffectParameter("forceRefresh", 1);
            ViewerObject.Viewer.EnforceDrawNow();

            OnRenderEffectSettingsChanged();
        }

        /// <summary>
        /// The newColor argument is not used; the picker's own Value is read instead.
        /// </summary>
        private void colorPicker_ColorPickerValueChanged(object sender, System.Drawing.Color newColor)
        {
            ColorPicker cp = sender as ColorPicker;
            if (cp == null)
                return;

            if (ViewerObject == null)
                return;

            // As with double lists, a tuple Tag means one list entry. SetColor updates that entry,
            // and the full colors list is sent.
            Tuple<ColorListParameter, int> t = cp.Tag as Tuple<ColorListParameter, int>;
            if (t != null)
            {
                t.Item1.SetColor(t.Item2, cp.Value);
                ViewerObject.SetRenderEffectParameter(t.Item1.ShortName, t.Item1.colors);
            }
            else
            {
                ColorParameter p = cp.Tag as ColorParameter;
                if(p != null)
                {
                    p.TypedValue = cp.Value;
                    ViewerObject.SetRenderEffectParameter(p.ShortName, cp.Value);
                }
            }

            ViewerObject.SetRenderEffectParameter("forceRefresh", 1);
            ViewerObject.Viewer.EnforceDrawNow();

            OnRenderEffectSettingsChanged();
        }

        private void vec4Picker_VectorPickerValueChanged(VectorPicker sender)
        {
            VectorPicker vscontrol = sender as VectorPicker;
            if (vscontrol == null)
                return;

            if (ViewerObject == null)
                return;

            // The viewer receives a new Vec4 built from the picker, while the parameter object
            // keeps its own copy of the components.
            Vec4 newValue = new Vec4();
            newValue.x = vscontrol.X;
            newValue.y = vscontrol.Y;
            newValue.z = vscontrol.Z;
            newValue.w = vscontrol.W;

            Vec4Parameter p = sender.Tag as Vec4Parameter;
            if(p != null)
            {
                p.x = vscontrol.X;
                p.y = vscontrol.Y;
                p.z = vscontrol.Z;
                p.w = vscontrol.W;
                
                ViewerObject.SetRenderEffectParameter(p.ShortName, newValue);
            }
            
            // Here the redraw is requested before forceRefresh is set, the reverse of the slider
            // and color handlers.
            ViewerObject.Viewer.EnforceDrawNow();
            ViewerObject.SetRenderEffectParameter("forceRefresh", 1);

            OnRenderEffectSettingsChanged();
        }

        private void vec3Picker_VectorPickerValueChanged(VectorPicker sender)
        {
            VectorPicker vscontrol = sender as VectorPicker;
            if (vscontrol == null)
                return;

            if (ViewerObject == null)
                return;

            // Same flow as the Vec4 handler, with three components.
            Vec3 newValue = new Vec3();
            newValue.x = vscontrol.X;
            newValue.y = vscontrol.Y;
            newValue.z = vscontrol.Z;
            
            Vec3Parameter p = sender.Tag as Vec3Parameter;
            if (p != null)
            {
                p.x = vscontrol.X;
                p.y = vscontrol.Y;
                p.z = vscontrol.Z;

                ViewerObject.SetRenderEffectParameter(p.ShortName, newValue);
            }

            ViewerObject.Viewer.EnforceDrawNow();
            ViewerObject.SetRenderEffectParameter("forceRefresh", 1);

            OnRenderEffectSettingsChanged();
        }

        private void vs_TextPickerValueChanged(TextPicker tp)
        {
            if (tp == null || ViewerObject == null)
                return;

            // A picker whose Tag is not a TextParameter still triggers the redraw and the changed
            // event below.
            TextParameter p = tp.Tag as TextParameter;
            if(p != null)
            {
                p.TypedValue = tp.Value;
                ViewerObject.SetRenderEffectParameter(p.ShortName, tp.Value);
            }
            
            ViewerObject.Viewer.EnforceDrawNow();
            ViewerObject.SetRenderEffectParameter("forceRefresh", 1);

            OnRenderEffectSettingsChanged();
        }

        public event RenderEffectSettingsChangedHandler RenderEffectSettingsChanged;

        /// <summary>
        /// Subscribers get the shared `settings` object, not just the one parameter that changed.
        /// </summary>
        protected void OnRenderEffectSettingsChanged()
        {
            if (RenderEffectSettingsChanged != null)
                RenderEffectSettingsChanged(settings);
        }

        /// <summary>
        /// Update the UI component to display the parameters of the given settings.        
        /// </summary>
        private void SetSettings(RenderEffectSettings settings, bool reApplySettings=false)
        {
            if (settings == null)
                return;

            // The old controls are dropped. Their handlers stay attached to them, but they are no
            // longer shown.
            settingsContainer.Children.Clear();

            List<FrameworkElement> controls = new List<FrameworkElement>();

            // Float parameters

            if (settings.Vec3Parameters != null)
            {
                foreach(Vec3Parameter p in settings.Vec3Parameters)
                {
                    VectorPicker vp = new VectorPicker(3);
                    vp.Vec3 = p;
                    vp.UpdateRangeCheckboxFromData();
                    // Underscores are doubled, the escape WPF access-key text uses for a literal
                    // underscore. The list entries further down keep their names unescaped.
                    vp.Description = p.ShortName.Replace("_", "__");
                    controls.Add(vp);
                    
                    vp.VectorPickerValueChanged += vec3Picker_VectorPickerValueChanged;
                    if(reApplySettings)
                        vec3Picker_VectorPickerValueChanged(vp);
                    // The handlers read this Tag to find the parameter they update.
                    vp.Tag = p;
                }
            }

            if (settings.Vec4Parameters != null)
            {
                foreach (Vec4Parameter p in settings.Vec4Parameters)
                {
                    VectorPicker vscontrol = new VectorPicker(4);

                    vscontrol.Vec4 = p;
                    vscontrol.UpdateRangeCheckboxFromData();
                    vscontrol.Description = p.ShortName.Replace("_", "__");
                    controls.Add(vscontrol);
                    vscontrol.VectorPickerValueChanged += vec4Picker_VectorPickerValueChanged;
                    if (reApplySettings)
                        vec4Picker_VectorPickerValueChanged(vscontrol);
                    vscontrol.Tag = p;
                }
            }
            // Colors as float vectors
            if(settings.ColorParameters != null)
            {
                foreach (ColorParameter p in settings.ColorParameters)
                {
                    ColorPicker cp = new ColorPicker();
                    cp.ColorPickerDescription = p.ShortName.Replace("_", "__");
                    cp.Value = p.TypedValue;
                    controls.Add(cp);
                    cp.ColorPickerValueChanged += colorPicker_ColorPickerValueChanged;
                    if(reApplySettings)
                        colorPicker_ColorPickerValueChanged(cp, cp.Value);
                    cp.Tag = p;
                }
            }

            if (settings.ColorListParameters != null)
            {
                foreach (ColorListParameter p in settings.ColorListParameters)
                {
                    // Each element of a list gets its own picker, labeled with a 1-based index.
                    // The third color of "tint" is shown as "tint_i=3".
                    if (p.colors != null && p.colors.Count > 0)
                    {
                        for(int i=0;i<p.colors.Count; i++)
                        {
                            ColorPicker cp = new ColorPicker();
                            cp.ColorPickerDescription = p.ShortName + "_i=" + (i + 1).ToString();
                            cp.Value = p.colors[i];
                            controls.Add(cp);
                            cp.Tag = new Tuple<ColorListParameter, int>(p, i);
                            cp.ColorPickerValueChanged += colorPicker_ColorPickerValueChanged;
                            if (reApplySettings)
                                colorPicker_ColorPickerValueChanged(cp, cp.Value);
                        }
                    }
                }
            }
            // int parameters
            if(settings.IntParameters != null)
            {
                
                foreach (IntParameter p in settings.IntParameters)
                {

                    // forceRefresh is the internal redraw trigger the handlers set, so it is not
                    // offered for editing.
                    if (p.ShortName == "forceRefresh")
                        continue;

                    ValueSlider vs = new ValueSlider();

                    
                    int _min = 0;
                    int _max = 0;
                    // Uses the range the viewer reports for this name. Otherwise it falls back to
                    // -100..100.
                    if(ViewerObject != null && ViewerObject.GetRenderEffectParameterRange(p.ShortName, ref _min, ref _max))
                    {
                        vs.MinSlider = _min;
                        vs.MaxSlider = _max;
                    }
                    else
                    {
                        vs.MinSlider = -100;
                        vs.MaxSlider = 100;
                    }
                    // Zero decimals is what valueSlider_ValueChanged checks to treat this slider
                    // as an int.
                    vs.Decimals = 0;
                    vs.Value = p.TypedValue;
                    vs.SmallChange = 1;
                    vs.Description = p.ShortName.Replace("_", "__");
                    vs.ValueChanged += valueSlider_ValueChanged;
                    controls.Add(vs);
                    
                    if(reApplySettings)
                        valueSlider_ValueChanged(vs, null);

                    vs.Tag = p;
                }
            }

            // float parameters
            if (settings.DoubleParameters != null)
            {
                foreach (DoubleParameter p in settings.DoubleParameters)
                {

                    // The panel, not the slider, goes into the sorted list, so its Tag must carry
                    // the parameter for the name-based ordering.
                    StackPanel sp = new StackPanel();
                    
                    sp.Tag = p;

                    // The three-state box picks the slider range: checked gives [0,1], unchecked
                    // gives [-10,10], and indeterminate gives [-1,1].
                    CheckBox sbRange = new CheckBox();
                    sbRange.Content = "[0,1]";
                    sbRange.IsThreeState = true;


                    ValueSlider vs = new ValueSlider();

                    double _min = 0;
                    double _max = 0;
                    if(ViewerObject != null && ViewerObject.GetRenderEffectParameterRange(p.ShortName, ref _min, ref _max))
                    {
                        vs.MinSlider = _min;
                        vs.MaxSlider = _max;
                        // Shows about four significant digits across the reported range. For a
                        // range of 0..250, Log10(250)=2.39, which floors to 2 and gives 1 decimal.
                        // For 0..1 it gives 3 decimals. At least 1 decimal is kept, so a large range
                        // is not taken for an int slider.
                        vs.Decimals = Math.Max(1, 3-(int)Math.Floor(Math.Log10(Math.Max(Math.Abs(_min), Math.Abs(_max)))));
                        // preset is not in range [0,1], so use other range
                        sbRange.IsChecked = null;
                        // A reported range takes the place of the checkbox presets, so the box is
                        // hidden and left indeterminate.
                        sbRange.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        vs.Decimals = 2;
                        // Only two states are used here. A preset of 0.5 checks the box, giving
                        // [0,1], while -0.3 or 4 leaves it unchecked, giving [-10,10].
                        sbRange.IsChecked = p.TypedValue >= 0 && p.TypedValue <= 1;
                        UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                    }
                    
                    vs.Value = p.TypedValue;
                    vs.Description = p.ShortName.Replace("_", "__");
                    vs.MinWidth = 400;

                    if(reApplySettings)
                        valueSlider_ValueChanged(vs, null);


                    sp.Orientation = Orientation.Horizontal;
                    // Indeterminate is not handled here. When a click cycles the box to null, the
                    // range stays as it was.
                    sbRange.Checked += (object sender, RoutedEventArgs e) =>
                    {
                        UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                    };
                    sbRange.Unchecked += (object sender, RoutedEventArgs e) =>
                    {
                        UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                    };
                    vs.ValueChanged += valueSlider_ValueChanged;

                    sp.Children.Add(sbRange);
                    sp.Children.Add(vs);
                    controls.Add(sp);
                    vs.Tag = p;
                }
            }
            // list of floats
            if(settings.DoubleListParameters != null)
            {
                foreach(DoubleListParameter p in settings.DoubleListParameters)
                {
                    // Empty or null lists produce no controls at all.
                    if (p.values != null && p.values.Count>0)
                    {
                        for (int i = 0; i < p.values.Count; i++)
                        {
                            
                            ValueSlider vs = new ValueSlider();
                            vs.MinSlider = -10.0f;
                            vs.MaxSlider = 10.0f;
                            vs.Decimals = 2;
                            double value = p.values[i];
                            vs.Value = value;
                            vs.Description = p.ShortName + "_i=" + (i + 1).ToString();
                            vs.MinWidth = 400;
                            
                            // The index in the tuple ties this slider to one list element;
                            // valueSlider_ValueChanged relies on it.
                            vs.Tag = new Tuple<DoubleListParameter, int>( p, i);

                            if(reApplySettings)
                                valueSlider_ValueChanged(vs, null);

                            StackPanel panel = new StackPanel();
                            // A tuple Tag is not an AGenericParameterBase, so these panels are
                            // sorted after all name-tagged controls.
                            panel.Tag = new Tuple<DoubleListParameter, int>(p, i);
                            panel.Orientation = Orientation.Horizontal;
                            CheckBox sbRange = new CheckBox();
                            sbRange.Content = "[0,1]";
                            sbRange.IsThreeState = true;
                            sbRange.Checked += (object sender, RoutedEventArgs e) => {
                                UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                            };
                            sbRange.Unchecked += (object sender, RoutedEventArgs e) => {
                                UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                            };

                            // The initial range is picked from the value. For -0.5 it is
                            // indeterminate [-1,1], for -3 it is unchecked [-10,10], for 0.7 it is
                            // checked [0,1], and for 2 it is unchecked [-10,10].
                            if (value<0)
                            {
                                if (value >= -1)
                                    sbRange.IsChecked = null;
                                else
                                    sbRange.IsChecked = false;
                            }
                            else
                            {
                                if (value <= 1)
                                    sbRange.IsChecked = true;
                                else
                                    sbRange.IsChecked = false;
                            }
                            // Applies the chosen range, replacing the -10..10 set at creation.
                            UpdateDoubleSliderMinMaxByThreeStateCheckBox(vs, sbRange.IsChecked);
                            vs.ValueChanged += valueSlider_ValueChanged;

                            panel.Children.Add(sbRange);
                            panel.Children.Add(vs);

                            controls.Add(panel);
                            vs.Tag = new Tuple<DoubleListParameter, int>(p, i);

                        }
                    }
                }
            }

            // texture parameters
            if(settings.TextParameters != null)
            {
                foreach(TextParameter p in settings.TextParameters)
                {
                    TextPicker tp = new TextPicker();
                    tp.Value =p.TypedValue;
                    tp.Description = p.ShortName.Replace("_", "__");
                    tp.TextPickerValueChanged += vs_TextPickerValueChanged;
                    if(reApplySettings)
                        vs_TextPickerValueChanged(tp);
                    controls.Add(tp);
                    tp.Tag = p;
                } 
            }

            // Controls tagged with an AGenericParameterBase come first, in ordinal-culture string
            // order of ShortName. Tuple-tagged list entries follow them. List.Sort is not stable,
            // so the list entries may not keep their creation order.
            controls.Sort(delegate (FrameworkElement a, FrameworkElement b) {
                if (!(a.Tag is AGenericParameterBase) && !(b.Tag is AGenericParameterBase))
                    return 0;
                else if (!(a.Tag is AGenericParameterBase) && (b.Tag is AGenericParameterBase))
                    return 1;
                else if ((a.Tag is AGenericParameterBase) && !(b.Tag is AGenericParameterBase))
                    return -1;
                else
                    return (((AGenericParameterBase)a.Tag).ShortName).CompareTo(((AGenericParameterBase)b.Tag).ShortName); });

            foreach (FrameworkElement fe in controls)
                settingsContainer.Children.Add(fe);
        }

        /// <summary>
        /// Null maps to [-1,1], true to [0,1] and false to [-10,10]. The slider's current value is
        /// passed along so it can be kept.
        /// </summary>
        public void UpdateDoubleSliderMinMaxByThreeStateCheckBox(ValueSlider vs, bool? state)
        {
            if (state == null)
                vs.ConfigureSlider(-1, 1, vs.Value);
            else if (state == true)
                vs.ConfigureSlider(0, 1, vs.Value);
            else
                vs.ConfigureSlider(-10, 10, vs.Value);
        }

        private void bLoad_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms dialog, while saving uses the Microsoft.Win32 one. Both share the
            // filter and initial folder.
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = FILTER_STRING;
            dlg.Multiselect = false;
            if (LibDir != null)
            {
                dlg.RestoreDirectory = true;
                dlg.InitialDirectory = LibDir;
            }

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // The file's settings are applied to the viewer, and the panel is then rebuilt from
            // what the viewer reports back. Without a viewer, the panel is cleared and `settings`
            // keeps the loaded values for the event.
            settings = RenderEffectSettings.Load(dlg.FileName);
            if (ViewerObject != null)
                RenderEffectSettingsHelper.SetRenderEffectSettings(ViewerObject, settings, true);
            updateFromObject();
            OnRenderEffectSettingsChanged();
        }

        private void bSave_Click(object sender, RoutedEventArgs e)
        {
            if (settings == null)
                return;

            // Needs a current settings object, but the file itself is written from a fresh read of
            // the viewer, not from `settings`.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = FILTER_STRING;
            if (LibDir != null)
            {
                dlg.RestoreDirectory = true;
                dlg.InitialDirectory = LibDir;
            }

            // ShowDialog returns bool?; a false result means the dialog was cancelled.
            if (!(bool)dlg.ShowDialog())
                return;

            updateFromObject(); // needed, because with alpha parameter extra settings are created (not part of the settings)
            RenderEffectSettings savedSettings = getFromObject();
            if(savedSettings != null)
            {
                // Internal parameters are stripped only from this fresh copy; the viewer and the
                // panel are left as they are.
                savedSettings.RemoveInternalParameters();
                RenderEffectSettings.Save(savedSettings, dlg.FileName);
            }
        }     

        /// <summary>
        /// Has the viewer apply its effect again, rebuilds the panel from the result and redraws.
        /// Without a viewer, it only clears the panel.
        /// </summary>
        private void bRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (ViewerObject != null)
                ViewerObject.ReapplyRenderEffect();
            updateFromObject();
            if (ViewerObject != null)
                ViewerObject.Viewer.EnforceDrawNow();
        }
    }
}
