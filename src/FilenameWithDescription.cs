/*
 * Pairs a file path with a description and formats them for display, putting a translated status
 * note in front when the file is not found. FileExists first rules out empty names and the error
 * texts that ErrorSavingFileOrNoFileNameDetected recognises, then asks the file system. ToString
 * uses that result and the file extension to pick a disabled, confidential or missing note.
 */
using DentalConfig;
using DentalData;
using static DentalData.Config;
using System;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Die Beschreibung ist zum Beispiel der Name eines Ausgabemodus.
    /// </summary>
    public class FilenameWithDescription
    {
        public string Filename;
        public string Description;
        public override string ToString()
        {
            string insert = "";
            if (!FileExists)
            {
                // A blank name or the placeholder "uninitialized_string" gives an empty extension,
                // which ends in the missing note.
                string ext = string.IsNullOrWhiteSpace(Filename) || Filename == "uninitialized_string" ? "" : System.IO.Path.GetExtension(Filename);

                // The disabled marker must equal the whole extension, ignoring case; otherwise an
                // extension containing "sdfa" gets the confidential note and any other gets the
                // missing note.
                if (string.Equals(ext, ApplicationSettings.OutputDisabledFileExtensionMarker, StringComparison.InvariantCultureIgnoreCase))
                {
                    insert = ConfigBase.Translation["DragableFileListOutputDisabled"];
                }
                else if (ext.ToLowerInvariant().Contains("sdfa")) { insert = ConfigBase.Translation["DragableFileListOutputConfidential"]; }
                else { insert = ConfigBase.Translation["DragableFileListMissing"]; }
            }
            // For an existing file, description "Mode A" and path "C:\out\a.stl" give "Mode
            // A\na.stl".
            return insert + Description + "\n" + System.IO.Path.GetFileName(Filename);
        }


        public FilenameWithDescription() { }
        public FilenameWithDescription(string filename, string description) { Filename = filename; Description = description; }


        public bool ErrorSavingFileOrNoFileNameDetected
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Filename)) { return true; }
                // A Filename holding error text instead of a path counts as an error, whether as
                // the literal text, the translated prefix or the raw key.
                if (Filename == "ERROR: Could not write the file." || Filename.StartsWith(ConfigBase.Translation["ErrorSavingFile"]) || Filename.StartsWith("ErrorSavingFile")) { return true; }
                return false;
            }
        }

        /// <summary>
        /// Computed from the disk on each read, so it is kept out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool FileExists
        {
            get
            {
                if (string.IsNullOrEmpty(Filename)) { return false; }
                if (ErrorSavingFileOrNoFileNameDetected) { return false; }

                // Any exception is swallowed so the property reports false instead of throwing.
                try
                {
                    if (System.IO.File.Exists(Filename)) { return true; }
                }
                catch (Exception) { }

                return false;
            }
        }
    }
}
