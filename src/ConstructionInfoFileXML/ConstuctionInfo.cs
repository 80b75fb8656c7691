using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using PartialInfoFileXML;
using DentalConfig;

using DentalBaseDotNet;

using DentalData;
using static DentalData.ModelBuilderSettings;

namespace ConstructionInfoFileXML
{
	/// <summary>
	/// Root object of the project XML, holding patient, practice, scans and the list of designed
	/// parts.
	/// </summary>
	[Serializable]
	[welnodor.GenerateXmlSerializerIncludeAttribute]
	public class ConstuctionInfo
	{
		/**
		 * <summary>
		 * Major engine version number, as long as not 100 % sure several fundamental problems can no longer appear.
		 * </summary>
		 * */
		public int EngineBuild;

		/// <summary>
		/// A build of 0 or less is treated as unknown and not written.
		/// </summary>
		[XmlIgnore]
		public bool EngineBuildSpecified => EngineBuild > 0;

		/// <summary>
		/// List of the string identifiers of the builds which were involved in this coling (scanning, design, etc.)
		/// </summary>
		[XmlArray("EngineBuildHistory")]
		[XmlArrayItem("EngineBuildHistoryToken")]
		public List<String> EngineBuildHistory;

		/// <summary>
		/// Null and empty lists are both omitted.
		/// </summary>
		[XmlIgnore]
		public bool EngineBuildHistorySpecified => null != EngineBuildHistory && EngineBuildHistory.Count > 0;

		/// "WasLo"
		public bool? IsProjectFileLoaded;

		/// "SorP"
		public string ProjectFileOriginallyLoaded;

		/// <summary>
		/// The original file name is written only while IsProjectFileLoaded is true; a null flag
		/// counts as false.
		/// </summary>
		[XmlIgnore]
		public bool ProjectFileOriginallyLoadedSpecified => !String.IsNullOrWhiteSpace(ProjectFileOriginallyLoaded) && IsProjectFileLoaded.GetValueOrDefault(false);

		/// <summary>
		/// Whitespace-only names are omitted.
		/// </summary>
		[XmlIgnore]
		public bool LoadedSceneFileNameSpecified => !String.IsNullOrWhiteSpace(LoadedSceneFileName);
		/// "SceneN"
		public string LoadedSceneFileName;

		/// "Scan"
		public List<ScanFile> ScanFiles = new List<ScanFile>();
		
		/// <summary>
		/// Omitted when empty.
		/// </summary>
		[XmlIgnore]
		public bool ScanFilesSpecified => ScanFiles != null && ScanFiles.Count > 0;

		/// "PatID"
		public int PatientId;

		/// "PracID"
		public int PracticeId;

		/// "PatNam"
		public string PatientName;

		/// <summary>
		/// Only null or empty is omitted; whitespace-only names are still written.
		/// </summary>
		[XmlIgnore]
		public bool PatientNameSpecified => !String.IsNullOrEmpty(PatientName);

		/// "PatNamFi"
		public string PatientNameFirst;

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool PatientNameFirstSpecified => !String.IsNullOrEmpty(PatientNameFirst);

		/// "TechID"
		public int? TechnicianId = 0;

		/// "TechNam"
		public string TechnicianName;		
		
		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool TechnicianNameSpecified => !String.IsNullOrEmpty(TechnicianName);

		/// "TechNamFi"
		public string TechnicianNameFirst;

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool TechnicianNameFirstSpecified => !String.IsNullOrEmpty(TechnicianNameFirst);

		/// "PracNam"
		public string PracticeName;

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool PracticeNameSpecified => !String.IsNullOrEmpty(PracticeName);


		/** "LabMail" - name misleading - PracticeEmail?! */
		public string PracticeEmail;

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool PracticeEmailSpecified => !String.IsNullOrEmpty(PracticeEmail);

		/// "LogUseHas"
		public string WebPortalClientLoginUserHash;

		/// <summary>
		/// Whitespace-only values count as unset.
		/// </summary>
		[XmlIgnore]
		public bool WebPortalClientLoginUserHashSpecified => !String.IsNullOrWhiteSpace(WebPortalClientLoginUserHash);

		/// "WPClienStat"
		public string WebPortalClientLoginStatus;

		/// <summary>
		/// Whitespace-only values count as unset.
		/// </summary>
		[XmlIgnore]
		public bool WebPortalClientLoginStatusSpecified => !String.IsNullOrWhiteSpace(WebPortalClientLoginStatus);

		/// "Note"
		public string Notes;

		/// "DestNum"
		public int ConstructionFileCount
		{
			// Derived from the list at save time; with 3 files in the list, DestNum is written as
			// 3.
			get
			{
				// A null list gives 0 instead of throwing.
				if (null != ConstructionFileList)
				{
					return ConstructionFileList.Count;
				}
				return 0;
			}
			// The empty setter lets XmlSerializer handle the property, and any value read from the
			// file is discarded.
			set { }
		}

		/**
		* <summary>
		* Teeth collection (superset of all teeth of construction file list)
		* </summary>
		* */
		[XmlArrayItem("Tooth", Type = typeof(Tooth))]
		[XmlArrayItem("ScanTooth", Type = typeof(ScanTooth))]
		public List<Tooth> Teeth = new List<Tooth>();

		/// <summary>
		/// Return the tooth with the given number from the teeth collection, or null if it is not contained.
		/// </summary>
		/// <param name="tootNumber">Number of the requested tooth</param>
		/// <returns>Reference to the requested tooth, or null if no such tooth was found</returns>
		public Tooth GetToothByNumber(int tootNumber)
		{
			// A null collection gives null, the same result as a missing tooth.
			if (null == Teeth)
			{
				return null;
			}
			// Linear search; the first tooth with a matching number is returned if numbers repeat.
			foreach (Tooth t in Teeth)
			{
				if (t.Number == tootNumber)
				{
					return t;
				}
			}
			return null;
		}

		/// "MatrScan"
		public Matrix4 MatrixToScanDataFiles = Matrix4.Identity;

		/// "StatLo"
		public String StaticInfo = ErrorReporting.GetMetaData("ErrorReportingStaticInfo");

		/// "PrName"
		public String ProductName = ErrorReporting.GetMetaData("ProductName");

		/// "EngB"
		public String EngineBuildString = ErrorReporting.GetMetaData("EngineBuildString");

		/// "Tstamp"
		public string SaveTime = DateTime.Now.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>
		/// Null leaves the element out, so "unknown" stays distinct from false.
		/// </summary>
		public Boolean? WasCreatedWithLoadJawInsteadOfLoadProject;

		[XmlIgnore]
		public bool WasCreatedWithLoadJawInsteadOfLoadProjectSpecified => WasCreatedWithLoadJawInsteadOfLoadProject.HasValue;

		/// "PrName"
		public String ProjectName = "";

		/// "PrFoAbs"
		public String ProjectDir = "";
		
		/// "CustID"
		public int CID = Viewer.CustomerID;

		/// "PPU"
		public bool PPU = Viewer.CustomerPPU;

		/// "Enc"
		public bool EncryptedOutput = Viewer.CustomerOutputEncrypted;

		/** "DBUidFinalModel" */
		public string DentalDBLoggedInUserHashWhoCreatedTheCase { get; set; }

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool DentalDBLoggedInUserHashWhoCreatedTheCaseSpecified => !string.IsNullOrEmpty(DentalDBLoggedInUserHashWhoCreatedTheCase);

		/** "DBUidCurrentModel" */
		public string DentalDBLoggedInUserHashWhoLastSavedTheCase { get; set; }

		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool DentalDBLoggedInUserHashWhoLastSavedTheCaseSpecified => !string.IsNullOrEmpty(DentalDBLoggedInUserHashWhoLastSavedTheCase);

		/// "DBBuildDate"
		public string DentalDBBuildDate;

		/// "DBProductName"
		public string DentalDBProductName;

		/// "Dong"
		public String Dongle = ConstructionInfoDongleSerialNumber;

		/// "DongType"
		[XmlIgnore]
		public static String ConstructionInfoDongleSerialNumber;

		/// "DBGUID"
		public string DatabaseGUID;

		/// <summary>
		/// Whitespace-only values count as unset.
		/// </summary>
		[XmlIgnore]
		public bool DentalProjectFileHashSHA256Specified => !String.IsNullOrWhiteSpace(DentalProjectFileHashSHA256);
		/// "PrHashSHA"
		public string DentalProjectFileHashSHA256;

		/// "Hash"
		public string WorkParamsSHA;

		/// "PrGUID"
		public string ProjectGUID;

		/// "ImOrdId"
		public string ImportedOrderId;

		/// "Sign"
		public string WorkParamsSignature;

		/// <summary>
		/// No Specified flag, so this is written whenever it is not null.
		/// </summary>
		public string DesignGUID;

		/// "ScanPluginInfo"
		[XmlArray("ScanDataPlugins")]
		[XmlArrayItem("ScanDataPlugin")]
		public List<string> ScanDataPlugins;

		/// <summary>
		/// Serialized as ConstructionFileList containing ConstructionFile elements.
		/// </summary>
		[XmlArray("ConstructionFileList")]
		[XmlArrayItem("ConstructionFile")]
		public List<ConstructionFile> ConstructionFileList = new List<ConstructionFile>();

		/// <summary>
		/// Return reference to the specified file in the construction file list, or null if no valid file was found.
		/// </summary>
		/// <param name="fileName">Filename or path containing filename to search in construction file list for</param>
		/// <returns>Reference to requested entry in construction file list, or null if either no valid file was specified or the requested file was found in construction file list</returns>
		public ConstructionFile FindConstructionFileListEntry(string fileName)
		{
			// Null or empty input returns null without searching.
			if (null == fileName || "" == fileName)
			{
				return null;
			}
			// Only the file name counts, so any directory in the argument is ignored.
			string fileNameOnly = System.IO.Path.GetFileName(fileName);
			// Lets a "_screwchannel_cad" file fall back to its "_cad" entry, e.g.
			// "a_screwchannel_cad.stl" becomes "a_cad.stl".
			string reducedSLMFileNameCAD = fileNameOnly.Replace("_screwchannel_cad", "_cad");
			// A null list returns null.
			if (null != ConstructionFileList)
			{
				foreach (ConstructionFile c in ConstructionFileList)
				{
					// Case-insensitive; the first match wins over later duplicates.
					if (c.Filename.ToLowerInvariant() == fileNameOnly.ToLowerInvariant())
					{
						return c;
					}
					// A part also matches on its saved production blank file name.
					if (null != c.ProductionBlank && !string.IsNullOrEmpty(c.ProductionBlank.SavedProductionBlankFilename))
					{
						if (c.ProductionBlank.SavedProductionBlankFilename.ToLowerInvariant() == fileNameOnly.ToLowerInvariant())
						{
							return c;
						}
					}
				}
				// The reduced name is tried only after no exact match was found, and only when the
				// replacement changed the name.
				if (reducedSLMFileNameCAD != fileNameOnly)
				{
					foreach (ConstructionFile c in ConstructionFileList)
					{
						if (c.Filename.ToLowerInvariant() == reducedSLMFileNameCAD.ToLowerInvariant())
						{
							return c;
						}
					}
				}
			}
			// Reached when nothing matched.
			return null;
		}

		/// "TeNu"
		[XmlIgnore]
		public bool ModelInformationSpecified => ModelInformation != null;
		/// <summary>
		/// Omitted when null.
		/// </summary>
		public ModelInformation ModelInformation;

		/// "BDBSessionInfo"
		[XmlIgnore]
		public bool DebugSessionInfoSpecified => !string.IsNullOrEmpty(DebugSessionInfo);
		/// <summary>
		/// The copy read from the file goes to DebugSessionInfoLoadedFromFile, which is never
		/// written.
		/// </summary>
		public string DebugSessionInfo;
		/// <summary>
		/// Debug Session Info loaded from file
		/// this information is not being saved
		/// </summary>
		[XmlIgnore]
		public string DebugSessionInfoLoadedFromFile;

		/// "BDBSessionStat"
		[XmlIgnore]
		public bool DebugSessionStatisticsSpecified => !string.IsNullOrEmpty(DebugSessionStatistics);
		/// <summary>
		/// Omitted when null or empty.
		/// </summary>
		public string DebugSessionStatistics;
		/// <summary>
		/// Debug Session Statistics loaded from file
		/// this information is not being saved
		/// </summary>
		[XmlIgnore]
		public string DebugSessionStatisticsLoadedFromFile;

		/// "ProsDesInfo"
		public ProstheticDesignInfo ProstheticDesignInfo;
	}
}
