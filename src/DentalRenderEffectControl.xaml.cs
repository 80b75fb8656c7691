/*
 * Provides a WPF panel for editing how a clicked scene object is rendered: its render effect, the
 * effect's settings, its material colours and its shininess. A click in the scene is captured once
 * through the scene's mouse-down event. That click loads the object's effect names, settings and
 * part type into the panel, then switches capturing off. Later edits are written to the selected
 * object. When the matching checkboxes are set, they are also copied to all jaw parts of the
 * chosen part type, or to all parts using the same effect. Most edits end by forcing the scene to
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using System.Windows;
using System.Windows.Controls;
using static DentalData.Config;
using DentalBaseDotNet;
using System.IO;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using DentalBaseDotNetCSharp;

namespace DentalHelperLib
{
    public partial class DentalRenderEffectControl : UserControl, IDisposable
    {
        public DentalRenderEffectControl()
        {
            // Bindings in the XAML resolve against this control's own properties, such as
            // CaptureViewerObjectRenderSettingsOnClick.
            this.DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// The parameterless constructor runs first, so the named XAML elements, including
        /// renderEffectConfig, exist before they are used here.
        /// </summary>
        public DentalRenderEffectControl(Jaw jaw, Scene scene)
            : this()
        {
            Scene = scene;
            Jaw = jaw;
            // Starts in capture mode, so the first object clicked in the scene is loaded into the
            // panel.
            CaptureViewerObjectRenderSettingsOnClick = true;
            // The scene keeps this control reachable through the handler until Dispose
            // unsubscribes it.
            Scene.OnMouseDownObject += Scene_OnMouseDownObject;
            // Falls back to the general library directory when the dedicated render effects
            // directory does not exist.
            if (Directory.Exists(ApplicationSettings.RenderEffectsDir))
                renderEffectConfig.LibDir = ApplicationSettings.RenderEffectsDir;
            else
                renderEffectConfig.LibDir = ApplicationSettings.LibDir;

        }


        #region Viewer object and Scene:
        /// <summary>
        /// May be null; the methods that spread settings over parts then return without doing
        /// anything.
        /// </summary>
        protected Jaw Jaw;
        protected Scene Scene { get; set; }

        /// <summary>
        /// Backing field; the property setter also shows or hides the options panel.
        /// </summary>
        ViewerObject _viewerObject;
        /// <summary>
        /// viewer object that was selected and currently exerts effect
        /// </summary>
        protected ViewerObject ViewerObject
        {
            get
            {
                return _viewerObject;
            }
            set
            {
                _viewerObject = value;
                // The options panel is hidden whenever no object is selected.
                this.optionsContainer.Visibility = value == null ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// Settings last read from or applied to the selected object. The checkbox handlers only
        /// spread them when this is non-null.
        /// </summary>
        protected DentalConfig.RenderEffectSettings.RenderEffectSettings CurrentRenderEffectSettings { get; set; } 
        /// <summary>
        /// Determines if this window is actively listening to the selected viewer object in the scene. 
        /// </summary>
        public bool? CaptureViewerObjectRenderSettingsOnClick
        {
            get { return (bool?)GetValue(CaptureViewerObjectRenderSettingsOnClickProperty); }
            set { SetValue(CaptureViewerObjectRenderSettingsOnClickProperty, value); }
        }
        /// <summary>
        /// Registered without metadata, so the default value is null, which the click handler
        /// treats as false.
        /// </summary>
        public static readonly DependencyProperty CaptureViewerObjectRenderSettingsOnClickProperty = DependencyProperty.Register("CaptureViewerObjectRenderSettingsOnClick", typeof(bool?), typeof(DentalRenderEffectControl));
        #endregion

        #region Applications:

        /// <summary>
        /// Mirrors the apply-to-all-parts checkbox; set in its click handler and cleared when the
        /// part type changes.
        /// </summary>
        public bool ApplyRenderEffectToAllPartsOfSpecifiedPartType { get;  set; }
        public bool ApplyParametersToAllEffectsOfSameType { get;  set; }


        /// <summary>
        /// Returns "None" when no effect is selected, otherwise the selected item's text.
        /// </summary>
        public string RenderEffectName
        {
            get
            {
                string re = "None";
                if (this.comboBoxRenderEffects.SelectedIndex != -1)
                    re = this.comboBoxRenderEffects.SelectedItem.ToString();
                return re;
            }
        }
        /// <summary>
        /// Null when no part type is selected in the combo box.
        /// </summary>
        public ToothPartType? PartType
        {
            get
            {
                if (this.comboBoxToothPartTypeSelection.SelectedIndex == -1)
                    return null;
                return (ToothPartType)this.comboBoxToothPartTypeSelection.SelectedItem;
            }
        }

        #region Viewer object selection
        /// <summary>
        /// Loads the clicked object into the panel. It does nothing for null arguments, when
        /// capturing is off, or when no object was hit.
        /// </summary>
        void Scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull == null)
                return;
            // A null capture flag counts as false.
            if (!CaptureViewerObjectRenderSettingsOnClick.GetValueOrDefault())
            {
                return;
            }
            if (argsMayBeNull.ViewerObject == null)
                return;
            argsMayBeNull.IgnoreFurtherEvents = true;
            this.ViewerObject = argsMayBeNull.ViewerObject;
            CurrentRenderEffectSettings = RenderEffectSettingsHelper.GetRenderEffectSettings(ViewerObject);

            this.labelViewerObjectData.Content = ViewerObject.Name;

            // The selection handler is detached while ItemsSource and SelectedItem are replaced.
            // Showing the object's current effect then does not call SetRenderEffect back on it or
            // spread it to other parts.
            this.comboBoxRenderEffects.SelectionChanged -= comboBoxRenderEffects_SelectionChanged;
            this.comboBoxRenderEffects.ItemsSource = this.ViewerObject.RenderEffectPossibleNames;
            this.comboBoxRenderEffects.SelectedItem = ViewerObject.RenderEffectName;
            // Hands the newly selected object to the embedded render effect settings editor.
            renderEffectConfig.ViewerObject = ViewerObject;
            this.comboBoxRenderEffects.SelectionChanged += comboBoxRenderEffects_SelectionChanged;
         
            
            // The part-type list is only filled when a jaw is known; a part type is preselected
            // only for tooth parts.
            if (Jaw != null)
            {
                IList<ToothPartType> allPartTypes = Jaw.AllPartTypes;
                this.comboBoxToothPartTypeSelection.ItemsSource = allPartTypes;

                if (this.ViewerObject is ToothPart)
                    this.comboBoxToothPartTypeSelection.SelectedItem = ((ToothPart)this.ViewerObject).PartType;
            }

            // Loads the colour picker and shininess slider from the new object's material, as if a
            // colour-type radio button had changed.
            colorTypeChanged(null, null);
            
            // Capturing is one-shot: later clicks are ignored until something sets
            // CaptureViewerObjectRenderSettingsOnClick to true again.
            CaptureViewerObjectRenderSettingsOnClick = false;
        }
        #endregion


        #region Change render effects:
        /// <summary>
        /// Applies the chosen effect to the selected object. When the part-type checkbox is on, it
        /// then copies the effect, the object's settings and its material to every part of that
        /// type.
        /// </summary>
        void comboBoxRenderEffects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ViewerObject ==null || String.IsNullOrEmpty(RenderEffectName))
                return;
            // Set only while refreshRenderEffectFromObject_Click reloads the editor, so selection
            // changes raised then apply no effect.
            if (ignoreRenderEffectSettingsChanged)
                return;
            this.ViewerObject.SetRenderEffect(RenderEffectName);
            renderEffectConfig.ViewerObject = ViewerObject;
            if (this.ApplyRenderEffectToAllPartsOfSpecifiedPartType)
            {
                if (this.PartType != null)
                {
                    var rs = RenderEffectSettingsHelper.GetRenderEffectSettings(ViewerObject);
                    if (rs != null) rs.RenderEffectName = RenderEffectName;
                    this.CurrentRenderEffectSettings = rs;
                    SetRenderEffectSettingsForToothPart(this.PartType.Value, RenderEffectName, RenderEffectSettingsHelper.GetRenderEffectSettings(ViewerObject), this.ViewerObject.RenderMaterial);
                }
            }

            this.Scene.EnforceDrawNow();
        }

        

        /// <summary>
        /// Receives edited settings from the embedded editor and stores them. It spreads them by
        /// part type and/or by effect name, depending on which checkboxes are on.
        /// </summary>
        void renderEffectConfig_RenderEffectSettingsChanged(DentalConfig.RenderEffectSettings.RenderEffectSettings settings)
        {
            this.CurrentRenderEffectSettings = settings;
            if (ApplyRenderEffectToAllPartsOfSpecifiedPartType)
            {
                // The selected item is unboxed directly, so a part type must be selected while
                // this checkbox is on.
                var partType = (ToothPartType)this.comboBoxToothPartTypeSelection.SelectedItem;
                SetRenderEffectSettingsForToothPart(partType, RenderEffectName, CurrentRenderEffectSettings, this.ViewerObject.RenderMaterial);
            }
            if (ApplyParametersToAllEffectsOfSameType)
                SetRenderEffectParameters(RenderEffectName, this.CurrentRenderEffectSettings, this.ViewerObject.RenderMaterial);
        }
        /// <summary>
        /// Copies the selected object's effect and settings, and optionally its material, to other
        /// scene objects. Two Yes/No/Cancel prompts come first; Cancel on either leaves everything
        /// unchanged.
        /// </summary>
        private void applyToAllViewerObjectsOfSameObjectType_Click(object sender, RoutedEventArgs e)
        {
            if (Scene == null)
                return;
            if (this.ViewerObject == null)
                return;
            this.CurrentRenderEffectSettings = RenderEffectSettingsHelper.GetRenderEffectSettings(ViewerObject);
            MessageBoxResult res = DentalConfig.ExoMessageBox.Show("Apply to only visible?", "Render effects", MessageBoxButton.YesNoCancel);
            if (res == MessageBoxResult.Cancel)
                return;
            // Yes limits the copy to visible objects; No includes hidden ones.
            bool replaceOnlyVisibleIobjects = res == MessageBoxResult.Yes;

            res = DentalConfig.ExoMessageBox.Show("Apply render material?", "Render effects", MessageBoxButton.YesNoCancel);
            if (res == MessageBoxResult.Cancel)
                return;
            bool replaceRenderMaterial = res == MessageBoxResult.Yes;
            foreach (var vo in Scene.ViewerObjects)
            {
                var visibilityOk = !replaceOnlyVisibleIobjects || vo.Visible;
                // Matches only objects of exactly the same runtime type whose triangle count is
                // zero exactly when the selected object's is. Example: a selected object with 1200
                // triangles matches a same-class object with 50, but not one with 0.
                var typeOk = this.ViewerObject.TriangleCount == 0 == (vo.TriangleCount == 0) && vo.GetType() == ViewerObject.GetType();
                if (visibilityOk && typeOk)
                {
                    vo.SetRenderEffect(RenderEffectName);
                    RenderEffectSettingsHelper.SetRenderEffectSettings(vo, CurrentRenderEffectSettings, false);
                    if (replaceRenderMaterial)
                        vo.RenderMaterial = this.ViewerObject.RenderMaterial;
                }

            }
            Scene.EnforceDrawNow();
        }

        #endregion

        #region Change and apply render effect parameters:
            //takes render settings from this form and apply them to all tooth part and all render parts of 1 specific render part type

        public void SetRenderEffectSettingsForToothPart(ToothPartType tpt, string renderEffect, DentalConfig.RenderEffectSettings.RenderEffectSettings settings, RenderMaterial rm)
        {
            // Gives every part of type tpt the same effect, settings and render material, then
            // redraws once.
            if (Jaw == null)
                return;
            //first distribute to all tooth part of this type (used for visualization at all):
            var tpa = Jaw.AllPartsOfType(tpt);

            // The effect name is stamped onto the settings before they are distributed.
            if (settings!= null)
                settings.RenderEffectName = renderEffect;
            else if (renderEffect == null)
                renderEffect = settings.RenderEffectName;

            foreach (ToothPart toothPart in tpa)
            {
                var vo = (ViewerObject)toothPart;
                vo.SetRenderEffect(renderEffect);
                RenderEffectSettingsHelper.SetRenderEffectSettings(vo, settings, false);
                vo.RenderMaterial = rm;
            }
            this.Scene.EnforceDrawNow();
        }


        /// <summary>
        /// Copies settings and material only to parts whose current effect name equals
        /// renderEffect; their effects themselves stay as they are.
        /// </summary>
        public void SetRenderEffectParameters(string renderEffect,  DentalConfig.RenderEffectSettings.RenderEffectSettings settings, RenderMaterial rm)
        {
            //distribute render parameters to all objects use the same effect, but dont change the effect itself:
            if (Jaw == null)
                return;
            var tpa = Jaw.AllParts;

            if (settings != null)
                settings.RenderEffectName = renderEffect;
            else if (renderEffect == null)
                renderEffect = settings.RenderEffectName;

            foreach (ToothPart toothPart in tpa)
            {
                // An exact string comparison; parts using any other effect are left untouched.
                if ( ((ViewerObject)toothPart).RenderEffectName ==renderEffect)
                {
               
                    RenderEffectSettingsHelper.SetRenderEffectSettings(toothPart, settings, false);
                    ((ViewerObject)toothPart).RenderMaterial = rm;
                }
            }
            this.Scene.EnforceDrawNow();
        }
        #endregion


        #region Dispose
        /// <summary>
        /// Drops the jaw and scene references and unsubscribes from scene clicks, so the control
        /// stops receiving them.
        /// </summary>
        public void Dispose()
        {
            if (Jaw != null)
                Jaw = null;
            if (Scene != null)
            {
                Scene.OnMouseDownObject -= Scene_OnMouseDownObject;
                Scene = null;
            }
        }
        #endregion
        #endregion

        #region Control events
        private void refreshRenderEffectFromObject_Click(object sender, RoutedEventArgs e)
        {
            // The ignore flag is raised only around the editor reload and cleared right after it.
            this.ignoreRenderEffectSettingsChanged = true;
            renderEffectConfig.ViewerObject = ViewerObject;
            this.ignoreRenderEffectSettingsChanged = false;
        }

        private void applyRenderEffectToAll_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked.
            this.ApplyRenderEffectToAllPartsOfSpecifiedPartType = this.applyRenderEffectToAll.IsChecked.GetValueOrDefault();
            if (this.ApplyRenderEffectToAllPartsOfSpecifiedPartType)
            {

                // Turning the checkbox on spreads the current settings immediately, provided a
                // part type and settings are available.
                if (this.PartType != null && RenderEffectName != null && CurrentRenderEffectSettings != null)
                    SetRenderEffectSettingsForToothPart(this.PartType.Value, RenderEffectName, CurrentRenderEffectSettings, this.ViewerObject.RenderMaterial);
            }
        }

        private void applyParametersToAllEffectOfSameType_Click(object sender, RoutedEventArgs e)
        {
            // Turning this checkbox on immediately copies the current settings to all parts using
            // the same effect.
            this.ApplyParametersToAllEffectsOfSameType = this.applyParametersToAllEffectOfSameType.IsChecked.GetValueOrDefault();
            if (this.ApplyParametersToAllEffectsOfSameType)
                if (this.RenderEffectName != null && CurrentRenderEffectSettings != null)
                    SetRenderEffectParameters(RenderEffectName, CurrentRenderEffectSettings, this.ViewerObject.RenderMaterial);
        }

        /// <summary>
        /// Changing the part type clears the apply-to-all checkbox. Settings are then not spread to
        /// the newly chosen type until it is checked again.
        /// </summary>
        private void comboBoxToothPartTypeSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.applyRenderEffectToAll.IsChecked = false;
            this.ApplyRenderEffectToAllPartsOfSpecifiedPartType = false;
        }

        #endregion

        /// <summary>
        /// Which material channel the colour picker currently edits; Undefined hides the picker.
        /// </summary>
        ColorType CurrentColorType{ get;  set; }
        bool ignoreRenderEffectSettingsChanged;
        /// <summary>
        /// Raised while the picker is loaded from the material, so that load is not written back as
        /// a user edit.
        /// </summary>
        bool ignoreColorTypeColorchange;

        /// <summary>
        /// DiffuseSpecular writes one colour to both the diffuse and the specular channel.
        /// </summary>
        enum ColorType
        {
            Undefined, Diffuse, Specular, Ambient, Emission, DiffuseSpecular
        }
        /// <summary>
        /// Reads the selected object's material, so a selected object is required. It picks the
        /// channel from the first checked radio button, in the order ambient, diffuse,
        /// diffuse+specular, emission, specular, and shows that colour.
        /// </summary>
        private void colorTypeChanged(object sender, RoutedEventArgs e)
        {         
            CurrentColorType = DentalRenderEffectControl.ColorType.Undefined;
            var rm = this.ViewerObject.RenderMaterial;
            ignoreColorTypeColorchange = true;
            if (this.rbAmbient.IsChecked.GetValueOrDefault())
            {
                CurrentColorType = ColorType.Ambient;
                this.colorPicker.Value = rm.ColorAmbient;
            }
            else if (this.rbDiffuse.IsChecked.GetValueOrDefault())
            {
                CurrentColorType = ColorType.Diffuse;
                this.colorPicker.Value = rm.ColorDiffuse;
            }
            else if (this.rbDiffuseAndSpecular.IsChecked.GetValueOrDefault())
            {
                this.CurrentColorType = ColorType.DiffuseSpecular;
                // For the combined type the picker shows the diffuse colour.
                this.colorPicker.Value = rm.ColorDiffuse;
            }
            else if (this.rbEmission.IsChecked.GetValueOrDefault())
            {
                CurrentColorType = ColorType.Emission;
                this.colorPicker.Value = rm.ColorEmissive;
            }
            else if (this.rbSpecular.IsChecked.GetValueOrDefault())
            {
                CurrentColorType = ColorType.Specular;
                this.colorPicker.Value = rm.ColorSpecular;
            }
            if (CurrentColorType == ColorType.Undefined)
            {
                this.colorPicker.Visibility = Visibility.Hidden;
            }
            else
            {
                this.colorPicker.Visibility = Visibility.Visible;
                this.colorPicker.ColorPickerDescription = CurrentColorType.ToString();
            }
            ignoreColorTypeColorchange = false;
            // Set after the guard is lowered, so the slider's change handler writes the same
            // shininess back to the material.
            this.vsShininess.Value = rm.ColorShininess;
            Scene.EnforceDrawNow();
        }

        /// <summary>
        /// Ignores values set while loading; user picks go to the selected object's chosen channel
        /// with a redraw.
        /// </summary>
        private void colorPicker_ColorPickerValueChanged(object sender, System.Drawing.Color newColor)
        {
            if (ignoreColorTypeColorchange)
                return;
            SetViewerObjectColor(this.ViewerObject, this.CurrentColorType, newColor, true);
        }

        /// <summary>
        /// Reads the material, changes the channel or channels for colorType, and assigns it back
        /// through the RenderMaterial setter. With Undefined no channel changes, but the material
        /// is still reassigned.
        /// </summary>
        void SetViewerObjectColor(ViewerObject vo, ColorType colorType, System.Drawing.Color color, bool enforceDraw)
        {
            var rm = vo.RenderMaterial;
            switch (colorType)
            {
                case DentalRenderEffectControl.ColorType.Ambient:
                    rm.ColorAmbient = color;
                    break;
                case DentalRenderEffectControl.ColorType.Diffuse:
                    rm.ColorDiffuse = color;
                    break;
                case DentalRenderEffectControl.ColorType.DiffuseSpecular:
                    rm.ColorDiffuse = color;
                    rm.ColorSpecular = color;
                    break;
                case DentalRenderEffectControl.ColorType.Emission:
                    rm.ColorEmissive = color;
                    break;
                case DentalRenderEffectControl.ColorType.Specular:
                    rm.ColorSpecular = color;
                    break;
            }
            vo.RenderMaterial = rm;
            if (enforceDraw)
                Scene.EnforceDrawNow();
        }


      
        /// <summary>
        /// Writes the slider value into the selected object's material as shininess and redraws.
        /// </summary>
        private void vsShininess_ValueSliderChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (this.ViewerObject == null)
                return;
           
            RenderMaterial rm = this.ViewerObject.RenderMaterial;
            // A cleared slider (null value) becomes shininess 0.
            rm.ColorShininess = this.vsShininess.Value.GetValueOrDefault();
            this.ViewerObject.RenderMaterial = rm;
            Scene.EnforceDrawNow();
        }


    }
}
