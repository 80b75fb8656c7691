/*
 * Mirrors a scene's background into two color pickers and three numeric fields, and writes user
 * edits back to the scene. Assigning Scene loads the controls through SetSettingsFromScene, and
 * ignoreUpdate is raised meanwhile so that any change handlers fired by those assignments do not
 * write half-loaded values back. Each color or number change calls UpdateSceneBackground, which
 * rebuilds the scene's background from the current control values.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalData;
using DentalGUIHelper;
using Color = System.Drawing.Color;

namespace DentalBaseDotNetCSharp;

/// <summary>
///     Control to set the background of a scene.
/// </summary>
public partial class SceneBackgroundSettingsControl : UserControl
{
    private Scene _scene;

    private bool _gradientExtendedSettingsEnabled;

    /// <summary>
    /// True only while SetSettingsFromScene fills the controls; UpdateSceneBackground returns early
    /// while it is set.
    /// </summary>
    private bool ignoreUpdate;

    /// <summary>
    ///     Scene to set the background for.
    /// </summary>
    public Scene Scene
    {
        get => _scene;
        set
        {
            _scene = value;
            // Reloads the controls on every assignment; a null scene leaves them showing their
            // previous values.
            SetSettingsFromScene();
        }
    }

    /// <summary>
    ///     If extended gradient settings are enabled.
    /// </summary>
    public bool GradientExtendedSettingsEnabled
    {
        get => _gradientExtendedSettingsEnabled;
        set
        {
            _gradientExtendedSettingsEnabled = value;
            GradientAngle.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            GradientBeginTop.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            GradientBeginBottom.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    ///     Create a new control.
    /// </summary>
    public SceneBackgroundSettingsControl()
    {
        InitializeComponent();
        // Hides the angle and offset fields by default, though their values are still used when a
        // gradient is written.
        GradientExtendedSettingsEnabled = false;
    }

    /// <summary>
    ///     Create a new control and set the scene.
    /// </summary>
    /// <param name="scene">Scene to set for control.</param>
    public SceneBackgroundSettingsControl(Scene scene) : this()
    {
        Scene = scene;
    }

    private void ColorPickerValueChanged(object sender, Color newColor)
    {
        UpdateSceneBackground();
    }

    private void DoubleValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        UpdateSceneBackground();
    }

    /// <summary>
    ///     Set the settings UI from the scene.
    /// </summary>
    private void SetSettingsFromScene()
    {
        if (Scene == null)
        {
            return;
        }

        var topColor = Scene.BackgroundGradient.ColorStart;
        var bottomColor = Scene.BackgroundGradient.ColorEnd;

        var angle = Scene.BackgroundGradient.angle;
        var startOffset = Scene.BackgroundGradient.startOffset;
        var endOffset = Scene.BackgroundGradient.endOffset;

        // Must be set before the first Value assignment, or each one could trigger an update that
        // overwrites the scene with a mix of old and new values.
        ignoreUpdate = true;

        if (Scene.BackgroundGradient.m_Enabled)
        {
            ViewerBackgroundTop.Value = topColor;
            ViewerBackgroundBottom.Value = bottomColor;
            GradientAngle.Value = angle;
            GradientBeginTop.Value = startOffset;
            GradientBeginBottom.Value = endOffset;
        }
        else
        {
            // Showing BackColor in both pickers means a later update sees equal colors and keeps
            // the background solid.
            ViewerBackgroundTop.Value = Scene.BackColor;
            ViewerBackgroundBottom.Value = Scene.BackColor;
            GradientAngle.Value = 0;
            GradientBeginTop.Value = 0;
            GradientBeginBottom.Value = 0;
        }

        ignoreUpdate = false;
    }

    /// <summary>
    ///     Update the background of the scene.
    /// </summary>
    private void UpdateSceneBackground()
    {
        if (Scene == null || ignoreUpdate)
        {
            return;
        }

        var topColor = ViewerBackgroundTop.Value;
        var bottomColor = ViewerBackgroundBottom.Value;

        // With equal colors, such as both white, BackColor becomes white and the gradient is
        // replaced by a default-constructed one, so the angle and offsets are discarded.
        if (topColor == bottomColor)
        {
            Scene.BackColor = topColor;
            Scene.BackgroundGradient = new BackgroundGradient();
        }
        else
        {
            // A cleared numeric field counts as 0.
            var angle = GradientAngle.Value ?? 0;
            var startOffset = GradientBeginTop.Value ?? 0;
            var endOffset = GradientBeginBottom.Value ?? 0;

            Scene.BackgroundGradient = new BackgroundGradient(topColor, bottomColor, angle, startOffset, endOffset);
        }
    }
}
