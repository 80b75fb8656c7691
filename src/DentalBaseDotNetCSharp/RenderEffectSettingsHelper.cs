/*
 * Copies a viewer object's render-effect state into a RenderEffectSettings value and writes such a
 * value back onto a viewer object. GetRenderEffectSettings reads the object's property-name lists
 * for each value type, queries each current value (and the min/max range for vectors), and
 * collects typed parameters under the active effect's name. SetRenderEffectSettings takes the
 * object's render lock, selects the effect by name, pushes every parameter group back, then sets a
 * "forceRefresh" parameter and updates the illumination color. It can also make the viewer draw at
 * once.
 */
using DentalConfig.RenderEffectSettings;
using System;
using System.Drawing;

namespace DentalBaseDotNetCSharp
{
    public static class RenderEffectSettingsHelper
    {
        public static RenderEffectSettings GetRenderEffectSettings(this DentalBaseDotNet.ViewerObject obj)
        {
            var colorPropNames = obj.RenderEffectPropertyNames_Color;
            var vec3PropNames = obj.RenderEffectPropertyNames_Vec3;
            var vec4PropNames = obj.RenderEffectPropertyNames_Vec4;
            var doublePropNames = obj.RenderEffectPropertyNames_Double;
            var intPropNames = obj.RenderEffectPropertyNames_Int;
            var stringPropNames = obj.RenderEffectPropertyNames_String;
            var colorListPropNames = obj.RenderEffectPropertyNames_ColorList;
            var doubleListPropNames = obj.RenderEffectPropertyNames_DoubleList;

            // The settings carry the current effect name, and parameters are filled group by group
            // in a fixed order: double, int, color, vec3, vec4, string, color list, double list.
            var settings = new RenderEffectSettings(obj.RenderEffectName);
            foreach (var s in doublePropNames)
            {
                var param = new DentalConfig.DoubleParameter();
                param.ShortName = s;
                // Seeded with NaN so a value the getter leaves unwritten can be detected. A NaN
                // after the call, whether unwritten or genuinely NaN, is stored as 0.0.
                double d = double.NaN;
                obj.GetRenderEffectParameter(s, ref d);
                settings.DoubleParameters.Add(param);
                if (double.IsNaN(d))
                    param.TypedValue = default(double);
                else
                    param.TypedValue = d;
            }
            foreach (var s in intPropNames)
            {
                var param = new DentalConfig.IntParameter();
                param.ShortName = s;
                // Unlike doubles there is no sentinel here: an int the getter does not fill reads
                // as 0, and a color (below) as Black.
                int d = default;
                obj.GetRenderEffectParameter(s, ref d);

                settings.IntParameters.Add(param);
                param.TypedValue = d;
            }
            foreach (var s in colorPropNames)
            {
                var param = new DentalConfig.ColorParameter();
                param.ShortName = s;
                var color = Color.Black;
                obj.GetRenderEffectParameter(s, ref color);

                settings.ColorParameters.Add(param);
                param.TypedValue = color;
            }
            foreach (var s in vec3PropNames)
            {
                var param = new DentalConfig.Vec3Parameter();
                param.ShortName = s;
                // Value and range start as Vec3.NaN, and no NaN replacement is done. Any component
                // the getter does not fill stays NaN in the x/y/z, min and max fields.
                var vec = DentalBaseDotNet.Vec3.NaN;
                var vec3min = DentalBaseDotNet.Vec3.NaN;
                var vec3max = DentalBaseDotNet.Vec3.NaN;
                obj.GetRenderEffectParameter(s, ref vec);
                obj.GetRenderEffectParameterRange(s,
                    ref vec3min,
                    ref vec3max);

                param.x = vec.x;
                param.x_min = vec3min.x;
                param.x_max = vec3max.x;

                param.y = vec.y;
                param.y_min = vec3min.y;
                param.y_max = vec3max.y;

                param.z = vec.z;
                param.z_min = vec3min.z;
                param.z_max = vec3max.z;

                settings.Vec3Parameters.Add(param);
            }
            foreach (var s in vec4PropNames)
            {
                var param = new DentalConfig.Vec4Parameter();
                param.ShortName = s;
                // Same per-axis copy as the Vec3 case, with a fourth w component and its min and
                // max.
                var vec = DentalBaseDotNet.Vec4.NaN;
                var vec4min = DentalBaseDotNet.Vec4.NaN;
                var vec4max = DentalBaseDotNet.Vec4.NaN;
                obj.GetRenderEffectParameter(s, ref vec);
                obj.GetRenderEffectParameterRange(s,
                    ref vec4min,
                    ref vec4max);

                param.x = vec.x;
                param.x_min = vec4min.x;
                param.x_max = vec4max.x;

                param.y = vec.y;
                param.y_min = vec4min.y;
                param.y_max = vec4max.y;

                param.z = vec.z;
                param.z_min = vec4min.z;
                param.z_max = vec4max.z;

                param.w = vec.w;
                param.w_min = vec4min.w;
                param.w_max = vec4max.w;

                settings.Vec4Parameters.Add(param);
            }
            foreach (var s in stringPropNames)
            {
                var param = new DentalConfig.TextParameter();
                param.ShortName = s;
                string d = "";
                d = obj.GetRenderEffectParameter(s);
                settings.TextParameters.Add(param);
                param.TypedValue = d;
            }
            foreach (var s in colorListPropNames)
            {
                var param = new DentalConfig.ColorListParameter();
                param.ShortName = s;
                System.Collections.Generic.List<Color> d = default;
                // List parameters are added only when the getter returns true, so a failed read
                // leaves that name out of the settings. Every other type is always added.
                if (obj.GetRenderEffectParameter(s, ref d))
                {
                    param.colors = d;

                    settings.ColorListParameters.Add(param);
                }
            }
            foreach (var s in doubleListPropNames)
            {
                var param = new DentalConfig.DoubleListParameter();
                param.ShortName = s;
                System.Collections.Generic.List<double> d = default;

                if (obj.GetRenderEffectParameter(s, ref d))
                {
                    param.values = d;

                    settings.DoubleListParameters.Add(param);
                }
            }
            return settings;
        }

        /// <summary>
        /// Returns the failure code of SetRenderEffect without writing any parameter; otherwise
        /// returns OK after all groups are applied. The parameter groups are applied in a different
        /// order than GetRenderEffectSettings fills them.
        /// </summary>
        public static DentalBaseDotNet.RetVal SetRenderEffectSettings(this DentalBaseDotNet.ViewerObject obj,
            RenderEffectSettings renderEffectSettings,
            bool forceDrawNow)
        {
            if (obj is null)
                throw new NullReferenceException(nameof(obj));
            // The lock is held for every parameter write, the refresh and the optional draw. The
            // using block releases it on every return, including the early one.
            using (obj.GetRenderLock(10000, false))
            {
                var retValue = obj.SetRenderEffect(renderEffectSettings.RenderEffectName);
                if (retValue != DentalBaseDotNet.RetVal.OK)
                    return retValue;
                foreach (var p in renderEffectSettings.ColorParameters)
                {
                    obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
                }
                foreach (var p in renderEffectSettings.DoubleParameters)
                {
                    // A double named "Opacity" (any case) goes to the object's Opacity property
                    // instead of the effect. For example, "opacity" = 0.5 sets obj.Opacity to 0.5.
                    // GetRenderEffectSettings has no matching special case.
                    if (p.ShortName.Equals("Opacity", StringComparison.InvariantCultureIgnoreCase))
                        obj.Opacity = p.TypedValue;
                    else
                        obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
                }
                foreach (var p in renderEffectSettings.IntParameters)
                {
                    obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
                }
                foreach (var p in renderEffectSettings.TextParameters)
                {
                    obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
                }
                foreach (var p in renderEffectSettings.Vec3Parameters)
                {
                    // Value, min and max vectors are rebuilt from the per-axis fields. The value
                    // is set before its range.
                    var vec = new DentalBaseDotNet.Vec3(p.x, p.y, p.z);
                    var vecMin = new DentalBaseDotNet.Vec3(p.x_min, p.y_min, p.z_min);
                    var vecMax = new DentalBaseDotNet.Vec3(p.x_max, p.y_max, p.z_max);
                    obj.SetRenderEffectParameter(p.ShortName, vec);
                    obj.SetRenderEffectParameterRange(p.ShortName, vecMin, vecMax);
                }
                foreach (var p in renderEffectSettings.Vec4Parameters)
                {
                    var vec = new DentalBaseDotNet.Vec4(p.x, p.y, p.z, p.w);
                    var vecMin = new DentalBaseDotNet.Vec4(p.x_min, p.y_min, p.z_min, p.w_min);
                    var vecMax = new DentalBaseDotNet.Vec4(p.x_max, p.y_max, p.z_max, p.w_max);
                    obj.SetRenderEffectParameter(p.ShortName, vec);
                    obj.SetRenderEffectParameterRange(p.ShortName, vecMin, vecMax);
                }
                foreach (var p in renderEffectSettings.ColorListParameters)
                {
                    obj.SetRenderEffectParameter(p.ShortName, p.colors);
                }
                foreach (var p in renderEffectSettings.DoubleListParameters)
                {
                    obj.SetRenderEffectParameter(p.ShortName, p.values);
                }

                //Let's force a refresh
                obj.SetRenderEffectParameter("forceRefresh", 1);
                // Runs only after all parameters and the refresh flag have been written, so it
                // sees the final effect state.
                obj.updateIlluminationColorToObject3d();

                // When forceDrawNow is true, the owning viewer is asked to draw before the method
                // returns.
                if (forceDrawNow)
                    obj.Viewer.EnforceDrawNow();
                return DentalBaseDotNet.RetVal.OK;
            }
        }

    }
}
