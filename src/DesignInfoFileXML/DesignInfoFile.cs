/*
 * Collects the tooth models placed on one arch of a jaw into records for XML output.
 * ExtractToothModels picks the upper or lower teeth and skips teeth with no tooth-model part or
 * with a virtually extracted part. It hands each remaining part to AddToothModel, which reads the
 * file name, library, hash and geometry from the part and applies the caller's transformation. The
 * Specified properties on ToothModel follow the XmlSerializer convention that decides, member by
 * member, whether a value is written. This keeps NaN, zero and null values out of the file.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalData;
using static DentalData.Config;
using welnodor;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using System.Diagnostics;

namespace DesignInfoFileXML
{
    [Serializable]
    [GenerateXmlSerializerInclude]
    public class DesignInfo
    {
        /// <summary>
        /// Only AddToothModel adds to this list, and nothing in this class clears it, so calling
        /// ExtractToothModels twice appends a second set.
        /// </summary>
        public List<ToothModel> PlacedToothModels = new List<ToothModel>();

        public DesignInfo() { }

        public bool ExtractToothModels(DentalData.Jaw jaw, Matrix4 transformationMatrix, DentalData.JawType jawTypeToWorkOn)
        {
            // A null jaw, or any jaw type other than Lower or Upper, returns false and leaves the
            // list untouched.
            if (jaw == null || (jawTypeToWorkOn != DentalData.JawType.Lower && jawTypeToWorkOn != DentalData.JawType.Upper))
                return false;

            IEnumerable<Tooth> teeth = (jawTypeToWorkOn == DentalData.JawType.Lower) ? jaw.LowerTeeth : jaw.UpperTeeth;
            foreach (Tooth tooth in teeth)
            {
                ToothPart toothPart = tooth.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
                if (toothPart != null && !ImplantPlanningHelper.IsToothPartVirtuallyExtracted(toothPart))
                {
                    AddToothModel(tooth, toothPart, transformationMatrix);
                }
            }
            // This reports whether the list holds anything, which includes models left from
            // earlier calls, not just the ones added in this pass.
            return HasAnyToothModel;
        }

        internal void AddToothModel(Tooth tooth, ToothPart tp, Matrix4 transformationMatrix)
        {
            // Bad input is dropped without a trace in normal runs; under a debugger it breaks
            // first. A NaN, infinite or all-zero matrix would spoil every derived matrix, axis and
            // box below.
            if (tooth == null || tp == null || transformationMatrix.isNaN_Or_Infinity || transformationMatrix.isZero)
            {
                if (Debugger.IsAttached) Debugger.Break();
                return;
            }

            // Get default values / store TM default transformation in ToothModelMatrix
            var toothModel = new ToothModel();
            toothModel.ToothModelRelativeFilename = tp.GetMeshData_String("ToothModelFileName");
            toothModel.ToothLibraryToothNumberFDI = tooth.ToothNumber;
            // This rewrites the file name in place relative to the library directory of the
            // tooth's jaw; the field's own note covers the backslash delimiter.
            ApplicationSettings.LibDir_MakePathRelativeTo(ref toothModel.ToothModelRelativeFilename, tooth.Jaw);
            ToothLibrary tl = ToothLibrary.FindToothLibraryByTooth(tooth);
            if (tl != null)
                toothModel.ToothLibraryName = tl.Name;

            // The hash stored in the mesh data wins; when it is null or empty, the hash the part
            // recorded when its file was loaded is used instead.
            tp.GetMeshData_HashSHAFromFile("ToothModelFileHashSHA", out toothModel.ToothModelFilenameHashSHA);
            if (string.IsNullOrEmpty(toothModel.ToothModelFilenameHashSHA))
                toothModel.ToothModelFilenameHashSHA = tp.HashFromFileOnLoad;

            // The placement is multiplied in the order default × MatrixToWorld ×
            // transformationMatrix; with no stored initial matrix the identity is used, so the
            // result reduces to MatrixToWorld × transformationMatrix.
            Matrix4 toothModelDefaultTransformation = tp.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
            Matrix4 originToWorld = toothModelDefaultTransformation * tp.MatrixToWorld;
            toothModel.ToothModelMatrix = originToWorld * transformationMatrix;

            // Only the direction part of the transformation is applied to the axes, and they are
            // renormalized in case the transformation scales.
            toothModel.ToothModelAxisOcclusal = transformationMatrix.MultDirMatrix(tp.AxisOcclusal).GetNormalized();
            toothModel.ToothModelAxisMesial = transformationMatrix.MultDirMatrix(tp.AxisMesial).GetNormalized();
            // The oriented box is built around the part's untransformed occlusal and mesial axes,
            // then transformed as a whole.
            toothModel.ToothModelOBox3 = new Nullable<OBox3CenterAndAxisRepresentation>(new OBox3CenterAndAxisRepresentation(tp.GetBoundingBoxO_XY(tp.AxisOcclusal, tp.AxisMesial).GetTransformed(transformationMatrix)));
            toothModel.WasFreeformApplied = new Nullable<bool>(tp.GetProcessorsUsed("DentalProcessors.FreeformProcessor"));

            PlacedToothModels.Add(toothModel);
        }

        public bool HasAnyToothModel { get { return (PlacedToothModels.Count > 0); } }
    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class ToothModel
    {
        public string ToothLibraryName;
        /// <summary>
        /// A value of 0 counts as unset; see ToothLibraryToothNumberFDISpecified.
        /// </summary>
        public int ToothLibraryToothNumberFDI;
        public string ToothModelRelativeFilename; // if relative to a library it always uses backslash as delimiter, therefore this is never changed to something Path.DirectorySeparatorChar
        public string ToothModelFilenameHashSHA;
        public Nullable<Matrix4> ToothModelMatrix;
        public Vec3 ToothModelAxisOcclusal = Vec3.NaN;
        public Vec3 ToothModelAxisMesial = Vec3.NaN;
        public Nullable<OBox3CenterAndAxisRepresentation> ToothModelOBox3;
        public Nullable<bool> WasFreeformApplied;
        [XmlIgnore]
        public bool ToothLibraryNameSpecified { get { return (ToothLibraryName != null); } }
        [XmlIgnore]
        public bool ToothLibraryToothNumberFDISpecified { get { return (ToothLibraryToothNumberFDI != 0); } }
        [XmlIgnore]
        public bool ToothModelFilenameSpecified { get { return (ToothModelRelativeFilename != null); } }
        [XmlIgnore]
        public bool ToothModelFilenameHashSHASpecified { get { return (ToothModelFilenameHashSHA != null); } }
        [XmlIgnore]
        public bool ToothModelMatrixSpecified { get { return ToothModelMatrix.HasValue && !ToothModelMatrix.Value.isNaN_Or_Infinity && !ToothModelMatrix.Value.isZero; } }
        [XmlIgnore]
        public bool ToothModelAxisOcclusalSpecified { get { return !ToothModelAxisOcclusal.isNaN_Or_Infinity && !ToothModelAxisOcclusal.isZeroVector; } }
        [XmlIgnore]
        public bool ToothModelAxisMesialSpecified { get { return !ToothModelAxisMesial.isNaN_Or_Infinity && !ToothModelAxisMesial.isZeroVector; } }
        [XmlIgnore]
        public bool ToothModelOBox3Specified { get { return ToothModelOBox3.HasValue; } }
        [XmlIgnore]
        public bool WasFreeformAppliedSpecified { get { return (WasFreeformApplied.HasValue); } }
    }
}
