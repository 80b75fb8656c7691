/*
 * Loads and stores movement-register metadata for a tooth part, which is kept as an XML string in
 * the part's mesh data or as a per-library file under the library directory.
 * ExtractMovementRegisterInfo deserializes the mesh-data string first. If the part names a library
 * whose metadata file exists, it then deserializes that file. A valid file result replaces the
 * mesh-data result. The Store methods write the mesh-data keys that the extract and lookup methods
 * read back.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.JawMovementFileFormats;
using System;
using System.Xml.Serialization;
using System.IO;

namespace DentalHelperLib
{
    public class JawMovementHelper
    {
        public static string LibDir { get { return DentalData.Config.ApplicationSettings.LibDir + @"\movementregister\"; } }

        public static string GetMetadataFileName(string biteforkLibName)
        {
            // The library name is used both as the folder and, after the prefix, in the file name;
            // for example, "abc" gives ...\abc\movementregister-abc.metadata.
            return $@"{LibDir}\{biteforkLibName}\{MOVEMENT_PREFIX}{biteforkLibName}.metadata";
        }

        public static MovementRegisterInfo ExtractMovementRegisterInfo(ToothPart tp)
        {
            String s = tp.GetMeshData_String(MOVEMENT_REGISTER_METADATA_KEYWORD);

            var serializer = ConfigBase.GetXmlSerializer(typeof(MovementRegisterInfo));

            MovementRegisterInfo mri = null;
            // A blank or missing string skips parsing, and a string that fails to deserialize is
            // ignored without notice, so mri stays null.
            if (!String.IsNullOrWhiteSpace(s))
            {
                try
                {
                    using (StringReader sr = new StringReader(s))
                    {
                        var tmpmri = (MovementRegisterInfo)serializer.Deserialize(sr);
                        if (IsMetadataValid(tmpmri))
                            mri = tmpmri;
                    }
                }
                catch { }
            }

            // The file copy takes precedence; if it deserializes but fails validation, the
            // mesh-data value kept above is returned.
            string libname = GetMovementRegisterLibName(tp);
            if (!String.IsNullOrWhiteSpace(libname))
            {
                string metadataFilename = GetMetadataFileName(libname);

                if (File.Exists(metadataFilename))
                {
                    try
                    {
                        using (Stream fs = new FileStream(metadataFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var tmpmri = (MovementRegisterInfo)serializer.Deserialize(fs);
                            if (IsMetadataValid(tmpmri))
                                mri = tmpmri;
                        }
                    }
                    catch (Exception exc)
                    {
                        // A read or parse error is shown to the user, and the earlier mesh-data
                        // result, which may be null, is still returned.
                        ExoMessageBox.Show("JawMovemement, LoadMetaDataFileError " + metadataFilename + ":" + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                    }
                }
            }

            return mri;
        }

        public static void StoreMovementRegisterInfo(ToothPart tp, string content)
        {
            // The content is stored unchecked; Extract accepts it only if it deserializes and
            // passes IsMetadataValid.
            tp.SetMeshData_String(MOVEMENT_REGISTER_METADATA_KEYWORD, content);
        }
        public static void StoreMovementRegisterLibName(ToothPart tp, string biteforkId)
        {
            tp.SetMeshData_String(MOVEMENT_REGISTER_LIB_NAME_KEYWORD, biteforkId);
        }

        public static string GetMovementRegisterLibName(ToothPart tp)
        {
            return tp.GetMeshData_String(MOVEMENT_REGISTER_LIB_NAME_KEYWORD);
        }

        public static bool IsMetadataValid(MovementRegisterInfo mri)
        {
            // The plane must have exactly three entries; null info or a null plane counts as
            // invalid.
            return mri != null && mri.Plane != null && mri.Plane.Count == 3;
        }
        public static readonly string MOVEMENT_PREFIX = "movementregister-";
        public static readonly string MOVEMENT_DECORATION_POSTFIX = "-decoration";
        public static readonly string MOVEMENT_REGISTER_METADATA_KEYWORD = "BiteRegisterCADMetadata";
        public static readonly string MOVEMENT_REGISTER_LIB_NAME_KEYWORD = "BiteRegisterCADLibrary";
    }
}
