/*
 * Defines the XML shape of base-plate descriptions for the upper and lower study model, and loads
 * them from a library folder. StudyModelSettingsHelper picks that folder on every access, lists
 * the XML files in it by name, and deserializes a chosen name into StudyModelSettings.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DentalHelperLib.Ortho
{
    public class StudyModelPlateSettings
    {
        #region Public
        #region content

        /// <summary>
        /// These short element and attribute names are what the XML files contain. Renaming a
        /// property does no harm, but changing one of these strings stops existing files from
        /// loading that value.
        /// </summary>
        [XmlElement("e1")] public float Edge1 { get; set; }
        [XmlElement("e2")] public float Edge2 { get; set; }
        [XmlElement("e3")] public float Edge3 { get; set; }

        [XmlElement("a1")] public float Angle1 { get; set; }
        [XmlElement("a2")] public float Angle2 { get; set; }
        [XmlElement("a3")] public float Angle3 { get; set; }

        [XmlAttribute] public bool IsRounded { get; set; }

        [XmlAttribute("e2Fixed")] public bool e2Fixed { get; set; }
        #endregion
        #endregion

    }
    public class StudyModelSettings
    {
        public StudyModelPlateSettings UpperPlateSettings { get; set; }
        public StudyModelPlateSettings LowerPlateSettings { get; set; }
    }

    public class StudyModelSettingsHelper
    {
        private static readonly string plateDirM = Path.Combine(ApplicationSettings.LibDir, @"modelcreator\studymodels");
        private static readonly string plateDirO = Path.Combine(ApplicationSettings.LibDir, @"ortho\plates");

        /// <summary>
        /// The model creator folder is used only when the setting is on and the folder exists with
        /// at least one file of any kind. Otherwise the ortho plates folder is used. The choice is
        /// made again on every read.
        /// </summary>
        static string plateDir => ApplicationSettings.StudyModelUseModelCreatorLibraryFolder && Directory.Exists(plateDirM) && Directory.GetFiles(plateDirM).Length > 0 ? plateDirM : plateDirO;

        public static List<string> GetBasePlates()
        {
            var result = new List<string>();
            if (!Directory.Exists(plateDir))
            {
                return result;
            }
            result.AddRange(
                Directory.GetFiles(plateDir, "*.xml").Select(
                    f => Path.GetFileNameWithoutExtension(f)));
            return result;
        }

        public static StudyModelSettings GetBasePlateDescription(string name)
        {
            if (!Directory.Exists(plateDir))
            {
                return null;
            }
            // Returns null for a missing folder or for a name with no matching file. A file that
            // is not valid XML for this type makes Deserialize throw.
            string filePath = $"{plateDir}\\{name}.xml";

            if (!File.Exists(filePath))
                return null;
            var plateXmlSerializer = new XmlSerializer(typeof(StudyModelSettings));
            using (var ms = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                object o = plateXmlSerializer.Deserialize(ms);
                return ((StudyModelSettings)o);
            }
        }
    }
}
