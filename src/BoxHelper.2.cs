/*
 * Works out which axis of an oriented box lines up best with each world axis, so callers can map
 * box axes onto X, Y and Z.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;

namespace DentalHelperLib
{
    public class BoxHelper
    {
        /// <summary>
        /// Falls back to 0, 1, 2 when the matrix or a box axis is NaN or infinite, when two world
        /// axes pick the same box axis, or when the picked axes fail the handedness check.
        /// </summary>
        public static void FindOBox3AxisIndexesParallelToXYZ(Matrix4 matToW, OBox3 objectBox, out int x, out int y, out int z)
        {
            x = 0;
            y = 1;
            z = 2;

            if (matToW.isNaN_Or_Infinity)
            {
                return;
            }
            if (objectBox.GetAxis(0).isNaN_Or_Infinity)
            {
                return;
            }
            if (objectBox.GetAxis(1).isNaN_Or_Infinity)
            {
                return;
            }
            if (objectBox.GetAxis(2).isNaN_Or_Infinity)
            {
                return;
            }

            // Bring the object box into world space
            OBox3 objInW = objectBox;
            // The box is transformed by the inverse of matToW, and left as given when that inverse
            // is not finite.
            if (!matToW.Inverse().isNaN_Or_Infinity)
            {
                objInW = objInW.GetTransformed(matToW.Inverse()); ;
            }

            // For each world axis, find the object box axis that is most parallel to it
            int bestXax = (Math.Abs(objInW.GetAxis(0).x) > Math.Abs(objInW.GetAxis(1).x)) ? 0 : 1;
            x = (Math.Abs(objInW.GetAxis(bestXax).x) > Math.Abs(objInW.GetAxis(2).x)) ? bestXax : 2;

            int bestYax = (Math.Abs(objInW.GetAxis(0).y) > Math.Abs(objInW.GetAxis(1).y)) ? 0 : 1;
            y = (Math.Abs(objInW.GetAxis(bestYax).y) > Math.Abs(objInW.GetAxis(2).y)) ? bestYax : 2;

            int bestZax = (Math.Abs(objInW.GetAxis(0).z) > Math.Abs(objInW.GetAxis(1).z)) ? 0 : 1;
            z = (Math.Abs(objInW.GetAxis(bestZax).z) > Math.Abs(objInW.GetAxis(2).z)) ? bestZax : 2;

            if (new HashSet<int>() { x, y, z }.Count != 3)
            {
                x = 0;
                y = 1;
                z = 2;
            }

            // Check that the chosen axes form a right-handed system
            var testLeft = objInW.GetAxis(x);
            testLeft = testLeft.Cross(objInW.GetAxis(y));
            testLeft = testLeft.GetNormalized();

            // For that example, axis 1 cross axis 0 is (0,0,1), which matches axis 2, so the
            // result is kept.
            if (!testLeft.isAlmostEqual_SinglePrecision(objInW.GetAxis(z).GetNormalized()))
            {
                x = 0;
                y = 1;
                z = 2;
            }
        }
    }
}
