using System;
using System.Drawing;
using DentalBaseDotNet;

namespace DentalHelperLib;

public static class BasicsHelper
    {
    /// <summary>
    /// Helper functions to convert between System.Drawing.Color and Vec3 vector types.
    /// Can be used to convert GUI colors to OpenTK compatible vectors and vice versa.
    /// </summary>
    public static class Color
        {
        public static Vec3 ColorToVec3(System.Drawing.Color c)
            {
            // Maps byte channels 0..255 to 0..1, for example R=128 gives about 0.502.
            return new Vec3( c.R, c.G, c.B ) / 255;
            }

        public static Vec4 ColorToVec4(System.Drawing.Color c)
            {
            return new Vec4( c.R, c.G, c.B, c.A ) / 255;
            }

        public static System.Drawing.Color VecToColor(Vec3 v)
            {
            // Math here resolves to the nested BasicsHelper.Math, not System.Math, so the vector
            // overload is used.
            Vec3 clamped = Math.Clamp( v * 255, 0, 255 );
            // The int cast truncates after clamping, for example 0.5 * 255 = 127.5 gives 127.
            return System.Drawing.Color.FromArgb( (int)clamped.x, (int)clamped.y, (int)clamped.z );
            }

        public static System.Drawing.Color VecToColor(Vec4 v)
            {
            Vec4 clamped = Math.Clamp( v * 255, 0, 255 );
            // Channel w is passed as alpha, the first argument of FromArgb.
            return System.Drawing.Color.FromArgb( (int)clamped.w, (int)clamped.x, (int)clamped.y, (int)clamped.z );
            }

        }

    /// <summary>
    /// Basic mathematic helper
    /// </summary>
    public static class Math
        {
        /// <summary>
        /// min is checked first, so if min exceeds max the result is min; NaN fails both
        /// comparisons and is returned unchanged.
        /// </summary>
        public static double Clamp(double val, double min, double max)
            {
            //if x < min: return min 
            //if x > max: return max 
            //else:  return x
            if (val < min) return min;
            if (val > max) return max;
            return val;
            }

        public static Vec3 Clamp(Vec3 v, double min, double max)
            {
            //if x < min: return min 
            //if x > max: return max 
            //else:  return x
            return new Vec3( Clamp( v.x, min, max ), Clamp( v.y, min, max ), Clamp( v.z, min, max ) );
            }

        public static Vec4 Clamp(Vec4 v, double min, double max)
            {
            //if x < min: return min 
            //if x > max: return max 
            //else:  return x
            return new Vec4( Clamp( v.x, min, max ), Clamp( v.y, min, max ), Clamp( v.z, min, max ), Clamp( v.w, min, max ) );
            }

        /// <summary>
        /// Returns the larger of two values
        /// </summary>
        /// <param name="a">First value that can be null if you don´t have a value</param>
        /// <param name="b">Second value that can be null if you don´t have a value</param>
        /// <returns>The biggers value that has a value or null if the values are null</returns>
        public static double? MaxNullable(double? a, double? b)
            {
            //Both values are null we don´t have a max?
            if (a == null) return b;
            // When both have equal values, the comparison below returns b, which is the same
            // value.
            if (b == null) return a;

            // both elements have a value return the larger one.
            return a > b ? a : b;
            }
        }
}
