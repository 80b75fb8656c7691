/*
 * Reads and writes jaw movement register metadata kept on a tooth part. Two mesh-data string
 * entries are used: one holds serialized MovementRegisterInfo XML, the other a library name that
 * maps to a metadata file under LibDir. ExtractMovementRegisterInfo tries the embedded XML first,
 * then that file. A valid result from the file replaces the embedded one. Either source counts
 * only if IsMetadataValid accepts it.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using DentalData.JawMovementFileFormats;
using System;
using System.IO;
using System.Xml.Serialization;

namespace DentalHelperLib;

public class JawMovementHelper
{
    public static readonly string MOVEMENT_PREFIX = "movementregister-";

    public static readonly string MOVEMENT_DECORATION_POSTFIX = "-decoration";

    // This info is stored in the mesh data
    public static readonly string MOVEMENT_REGISTER_METADATA_KEYWORD = "BiteRegisterCADMetadata";

    // This info is stored in the mesh data
    public static readonly string MOVEMENT_REGISTER_LIB_NAME_KEYWORD = "BiteRegisterCADLibrary";

    public static string LibDir
    {
        get
        {
            return ApplicationSettings.LibDir + "\\movementregister\\";
        }
    }

    /// <summary>
    /// Depends on the MOVEMENT_PREFIX
    /// E.g. given the name of the movement ("Oktober2021-1") then the metadata name is
    /// "{LibDir}/Oktober2021-1/movementregister-Oktober2021-1.metadata"
    /// </summary>
    public static string GetMetadataFileName(string biteforkLibName)
    {
        return string.Format("{0}\\{1}\\{2}{3}.metadata", LibDir, biteforkLibName, MOVEMENT_PREFIX, biteforkLibName);
    }

    public static MovementRegisterInfo? ExtractMovementRegisterInfo(ToothPart tp)
    {
        // A null or blank entry skips straight to the file lookup.
        string biteforkmetadatastr = tp.GetMeshData_String(MOVEMENT_REGISTER_METADATA_KEYWORD);

        var xd = ConfigBase.GetXmlSerializer(typeof(MovementRegisterInfo));

        MovementRegisterInfo mri = null;

        if (!string.IsNullOrWhiteSpace(biteforkmetadatastr))
        {
            // read content from CAD
            try
            {
                using (StringReader reader = new StringReader(biteforkmetadatastr))
                {
                    // The serializer is reused for the file read below, so both sources must hold
                    // the same XML shape.
                    var mri1 = (MovementRegisterInfo)xd.Deserialize(reader);

                    if (IsMetadataValid(mri1))
                    {
                        mri = mri1;
                    }
                }
            }
            catch
            {
            }
        }

        var biteforkLibName = GetMovementRegisterLibName(tp);

        if (!string.IsNullOrWhiteSpace(biteforkLibName))
        {
            var biteforkmetadatafn = GetMetadataFileName(biteforkLibName);

            if (File.Exists(biteforkmetadatafn))
            {
                try
                {
                    // FileShare.ReadWrite lets the read succeed even while another handle has the
                    // file open for writing.
                    using (Stream fs = new FileStream(biteforkmetadatafn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var mri2 = (MovementRegisterInfo)xd.Deserialize(fs);

                        if (IsMetadataValid(mri2))
                        {
                            // This takes priority over the embedded metadata, because the file is
                            // checked second.
                            mri = mri2;
                        }
                    }
                }
                catch (Exception exx)
                {
                    // A failed file read is shown to the user, and mri keeps whatever the embedded
                    // XML gave.
                    ExoMessageBox.Show("JawMovemement, LoadMetaDataFileError " + biteforkmetadatafn + ":" + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exx));
                }
            }
        }

        // Null when neither source yielded valid metadata.
        return mri;
    }

    public static void StoreMovementRegisterInfo(ToothPart tp, string content)
    {
        // The content is stored as given, with no parsing or validation.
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
        // The plane needs exactly three entries; two or four make the whole record invalid.
        return mri != null && mri.Plane != null && mri.Plane.Count == 3;
    }
}
