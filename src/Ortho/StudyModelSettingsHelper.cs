/*
 * Lists and loads base plate descriptions kept as XML files in the ortho\plates folder under the
 * library directory. A plate's name is its file name without extension, so a name from
 * GetBasePlates can be passed to GetBasePlateDescription to load its settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalConfig;
using DentalData;
using static DentalData.Config;

namespace DentalHelperLib.Ortho
{
	public class StudyModelSettingsHelper
	{
		static readonly String plateDir = Path.Combine(DentalData.Config.ApplicationSettings.LibDir, "ortho\\plates");

		public static List<string> GetBasePlates()
		{
			List<string> baseplates = new List<string>();
			// A missing folder yields an empty list rather than an error.
			if (!Directory.Exists(plateDir))
			{
				return baseplates;
			}

			baseplates.AddRange(Directory.GetFiles(plateDir, "*.xml").Select<String, String>(f => Path.GetFileNameWithoutExtension(f)));
			return baseplates;
		}

		public static StudyModelSettings GetBasePlateDescription(String name)
		{
			if (!Directory.Exists(plateDir))
			{
				return null;
			}

			string fileName = String.Format("{0}\\{1}.xml", plateDir, name);
			// An unknown name returns null instead of throwing; a file that exists but is
			// malformed still fails in Deserialize.
			if (!File.Exists(fileName))
			{
				return null;
			}

			XmlSerializer xs = new XmlSerializer(typeof(StudyModelSettings));
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				return (StudyModelSettings)xs.Deserialize(fs);
			}
		}
	}
}
