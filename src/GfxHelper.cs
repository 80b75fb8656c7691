/*
 * Loads a cube map texture for a viewer object from the subfolder called name under the
 * gfx\cubemaps folder of the library directory. It returns false when cube map support is off, the
 * folders or the name are missing, or no face image is found. Otherwise it passes six face paths
 * to SetCubeMapTexture and reports whether a texture came back.
 */
using DentalBaseDotNet;
using System.IO;

namespace DentalHelperLib
{
	public class GfxHelper
	{
		public static string GFXDir = DentalData.Config.ApplicationSettings.LibDir + "\\gfx";
		public static string CubeMapDir = GFXDir + "\\cubemaps";
		public static bool LoadCubeMap(ViewerObject obj, int textureID, string name)
		{
			if (false == DentalData.Config.ApplicationSettings.CubeMapSupport)
			{
				return false;
			}
			if (CubeMapDir == null || CubeMapDir == "" || Directory.Exists(CubeMapDir) == false)
			{
				return false;
			}
			if (name == null || name == "")
			{
				return false;
			}
			string dir = CubeMapDir + "\\" + name;
			if (Directory.Exists(dir) == false)
			{
				return false;
			}
			string[] fileNames = new string[6];
			bool bHave = false;
            string[] exts = new string[] {".png", ".bmp", ".jpg" };
			for (int i = 0; i < 6; i++)
			{
				fileNames[i] = null;
                for (int e = 0; e < exts.Length; e++)
                {
					// Face i tries "i+1" with .png, then .bmp, then .jpg, so face 0 uses "1.png"
					// when that file exists. A face with no file stays null, and one found face is
					// enough to go on.
					string fullName = dir + "\\" + (i + 1).ToString() + exts[e];
					if (File.Exists(fullName))
					{
						bHave = true;
						fileNames[i] = fullName;
						break;
					}
                }
			}
			if (bHave == false)
			{
				return false;
			}
			ITexture texObj = obj.SetCubeMapTexture(textureID, true, fileNames);
			if (texObj != null)
			{
				return true;
			}
			return false;
		}
	}
}
