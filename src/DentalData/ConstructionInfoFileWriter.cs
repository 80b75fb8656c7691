using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;

namespace DentalData
{
    /// <summary>
    /// Builds the construction info XML files (scan info, model info, surgical guide info, ...) of a jaw and reads them back.
    /// </summary>
    public class ConstructionInfoFileWriter
    {
        public enum InfoType
        {
            BillOfMaterial,
            TripodBuilderInfo,
            ConstructionInfo,
            ModelInfo,
            ScanInfo,
            SurgicalGuideInfo
        }

        /// <summary>
        /// The parts of partsToBeSaved that have no saved file yet (all of them with includeAlreadySaved).
        /// </summary>
        public static List<ToothPart> FindPartsThatNeedToBeResavedBeforeConstructionInfoExportIsPossible(Jaw jaw, InfoType infoType, List<ToothPart> partsToBeSaved, bool includeAlreadySaved)
        {
            return (partsToBeSaved ?? new List<ToothPart>()).Where(tp => includeAlreadySaved || !HasSavedFile(tp)).ToList();
        }

        private static bool HasSavedFile(ToothPart tp)
        {
            return !string.IsNullOrWhiteSpace(tp.SaveFileName) && File.Exists(tp.SaveFileName);
        }

        /// <summary>
        /// Each info type's extension: "." and the type's name with a lower-case first letter (".scanInfo", ".modelInfo", ...).
        /// </summary>
        public static string GetFileExtensionByInfoType(InfoType infoType)
        {
            string name = infoType.ToString();
            return "." + char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// Writes the info file of the given type for the jaw: the jaw's scan data parts as scan files and, except for
        /// scan info, its other parts that have a saved file as construction files. A null file name means the
        /// project's file for that type. Returns false on cancel or error.
        /// </summary>
        public static bool ExportConstructionInfo(Jaw jaw, InfoType type, string fileName, AsyncOperationWatchDog watchDog = null)
        {
            if (jaw == null || (watchDog != null && watchDog.CancellationPending))
                return false;

            try
            {
                ConstructionInfoFileXML.ConstuctionInfo info = type == InfoType.ScanInfo ? new ConstructionInfoFileXML.ScanInfo() : new ConstructionInfoFileXML.ConstuctionInfo();
                info.PatientName = jaw.PatientName;
                info.PracticeName = jaw.PracticeName;
                info.ProjectName = jaw.ProjectName ?? "";
                info.ProjectDir = jaw.ProjectDir ?? "";
                info.Notes = jaw.Notes;
                info.IsProjectFileLoaded = jaw.IsProjectFileLoaded;
                info.ProjectFileOriginallyLoaded = jaw.ProjectFileOriginallyLoaded;
                info.DesignGUID = jaw.DesignGUID;

                List<ToothPart> scanParts = jaw.AllPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw);
                info.ScanFiles.AddRange(scanParts.Select(ScanInfoWriter.CreateScanFile));
                if (type != InfoType.ScanInfo)
                {
                    foreach (ToothPart tp in jaw.AllParts.Where(tp => !scanParts.Contains(tp) && HasSavedFile(tp)))
                    {
                        info.ConstructionFileList.Add(new ConstructionInfoFileXML.ConstructionFile
                        {
                            Filename = Path.GetFileName(tp.SaveFileName),
                            PartName = tp.Name,
                            PartType = tp.PartType.ToString(),
                            ToothNumbers = tp.Teeth.Select(t => t.ToothNumber).OrderBy(n => n).ToList(),
                        });
                    }
                }
                else if (Config.ApplicationSettings.ExportScanInfo_ProstheticDesignInfo && ProstheticModelAnalysisData.GetToothPartForStorage(jaw) != null)
                {
                    info.ProstheticDesignInfo = new ConstructionInfoFileXML.ProstheticDesignInfo(jaw);
                }

                fileName = fileName ?? (type == InfoType.ScanInfo ? jaw.ScanInfoFile : type == InfoType.ModelInfo ? jaw.ModelInfoFile : type == InfoType.ConstructionInfo ? jaw.ConstructionInfoFile : null)
                    ?? Path.Combine(jaw.ProjectDir, jaw.ProjectName + GetFileExtensionByInfoType(type));
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    ConfigBase.GetXmlSerializer(info.GetType()).Serialize(writer, info);
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("Error writing " + type + ": " + fileName, e), true);
                return false;
            }
        }

        /// <summary>
        /// Reads an info file as ScanInfo when its root is one, else as ConstuctionInfo. Null on a missing or broken
        /// file; a silent import only logs the error.
        /// </summary>
        public static ConstructionInfoFileXML.ConstuctionInfo ImportConstructionInfo(Jaw jaw, string fileName, bool silent)
        {
            if (fileName == null || !File.Exists(fileName))
                return null;

            try
            {
                XmlSerializer deserializerInfoScan = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ScanInfo));
                using (XmlReader reader = XmlReader.Create(fileName))
                {
                    XmlSerializer deserializer = deserializerInfoScan.CanDeserialize(reader) ? deserializerInfoScan : ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ConstuctionInfo));
                    return (ConstructionInfoFileXML.ConstuctionInfo)deserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("Error in ConstructionInfoXml:" + fileName, e), silent);
                return null;
            }
        }
    }
}
