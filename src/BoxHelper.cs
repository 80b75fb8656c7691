using DentalBaseDotNet;
using System.Collections.Generic;
using System;

namespace DentalHelperLib {
	public class BoxHelper {
		/// <returns>
		/// <paramref name="x"/>, <paramref name="y"/> and <paramref name="z"/> describe the index order of the outer boxes x-, y- and z-axis.
		/// For example, if <b>x</b> == 2, <b>y</b> == 0, <b>z</b> == 1, then <b>geometricLongestNotAxisAligned</b>.GetAxis(<b>2</b>) has the largest extent and is parallel to the local Z axis of <paramref name="matToW"/>.
		/// </returns>
		public static void FindOBox3AxisIndexesParallelToXYZ(Matrix4 matToW, OBox3 objectBox, out int x, out int y, out int z) {
			// Preset in case there is NaN or infinity values.
			x = 0;
			y = 1;
			z = 2;
			// A NaN or infinite matrix or box axis leaves the preset 0, 1, 2.
			if(matToW.isNaN_Or_Infinity == false) {
				bool isEmpty = objectBox.GetAxis(0).isNaN_Or_Infinity;
				if(isEmpty == false) {
					isEmpty = objectBox.GetAxis(1).isNaN_Or_Infinity;
					if(isEmpty == false) {
						isEmpty = objectBox.GetAxis(2).isNaN_Or_Infinity;
						if(isEmpty == false) {
							OBox3 geometricLongestNotAxisAligned = objectBox;
							// If the inverse cannot be formed, the box is compared in its own
							// frame without transformation.
							if(matToW.Inverse().isNaN_Or_Infinity == false) geometricLongestNotAxisAligned = geometricLongestNotAxisAligned.GetTransformed(matToW.Inverse());
							// For each local axis, pick the box axis with the largest absolute
							// component along it; ties go to the higher index because of the
							// strict comparison. Example: box axes (0,3,0), (4,0,0), (0,0,2) give
							// x = 1, y = 0, z = 2.
							int middleAxis = Math.Abs(geometricLongestNotAxisAligned.GetAxis(0).x) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(1).x) ? 0 : 1;
							x = Math.Abs(geometricLongestNotAxisAligned.GetAxis(middleAxis).x) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(2).x) ? middleAxis : 2;

							middleAxis = Math.Abs(geometricLongestNotAxisAligned.GetAxis(0).y) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(1).y) ? 0 : 1;
							y = Math.Abs(geometricLongestNotAxisAligned.GetAxis(middleAxis).y) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(2).y) ? middleAxis : 2;

							middleAxis = Math.Abs(geometricLongestNotAxisAligned.GetAxis(0).z) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(1).z) ? 0 : 1;
							z = Math.Abs(geometricLongestNotAxisAligned.GetAxis(middleAxis).z) > Math.Abs(geometricLongestNotAxisAligned.GetAxis(2).z) ? middleAxis : 2;
							// A tilted box axis can win two components at once; a duplicate index
							// means no one-to-one mapping exists.
							if(new HashSet<int>() { x, y, z }.Count != 3) {
								// If not all x, y and z are used, the values are used as predefined in the code.
								x = 0;
								y = 1;
								z = 2;
							}
							Vec3 largestAxis = geometricLongestNotAxisAligned.GetAxis(x);
							largestAxis = largestAxis.Cross(geometricLongestNotAxisAligned.GetAxis(y));
							largestAxis = largestAxis.GetNormalized();
							// Example: (4,0,0) × (0,3,0) = (0,0,12), normalized (0,0,1), which
							// matches axis 2, so the example mapping is kept. A mirrored mapping
							// gives the opposite sign and resets to 0, 1, 2.
							if(largestAxis.isAlmostEqual_SinglePrecision(geometricLongestNotAxisAligned.GetAxis(z).GetNormalized()) == false) {
								// If the axes do not form a right-handed system, the values are used as predefined in the code.
								x = 0;
								y = 1;
								z = 2;
							}
						}
					}
				}
			}
		}
	}
}
