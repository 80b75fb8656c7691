using DentalBaseDotNet;
using welnodor;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PartialInfoFileXML;

/// <summary>
/// This class must not conatin properties of other nested classes. Otherwise the property of the other class is also serialized.
/// (That's why the lists are defined in this class, because in the parent class "PartialInfo" the properties of this class would also be serialized)
/// </summary>
[Serializable]
[GenerateXmlSerializerInclude]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class PartialInfo
{
    /// <summary>
    /// List of structured parts of the jaw.
    /// </summary>
    public List<PartialFile> PartialFileList = new();
    /// <summary>
    /// List of used reconstruction files for the jaw.
    /// </summary>
    public List<UsedReconstructionFile> UsedReconstructionFileList = new();
}

/// <summary>
/// Inner class that stores information of a reconstructed structured part.
/// </summary>
[Serializable]
[GenerateXmlSerializerInclude]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class PartialFile
{
    /// <summary>
    /// Type of object
    /// </summary>
    public string PartType;
    /// <summary>
    /// Filename of stl
    /// </summary>
    public string FileName;
    /// <summary>
    /// Transformation of partial stl happened after import.
    /// </summary>
    public Matrix4? TransformationMatrix;
    /// <summary>
    /// SubAreas of MeshStl
    /// </summary>
    public SubAreas SubAreas;

    /// <summary>
    /// Tooth axis direction of this partial. Use this for CAM.
    /// </summary>
    public Vec3 Axis = Vec3.Zero;
    /// <summary>
    /// List of tooth numbers of partial.
    /// </summary>
    public List<int> ToothNumbers = new();
    /// <summary>
    /// List of used reconstructions for one partial.
    /// </summary>
    public List<UsedReconstructionFile> UsedReconstructions = new();
    /// <summary>
    /// List of used reconstruction components for one partial.
    /// </summary>
    public List<UsedReconstructionFile> UsedReconstructionFileList = new();

    /// <summary>
    /// The material of a partial, if defined. Is set even if a manufacturer is used.
    /// </summary>
    public string Material;
    /// <summary>
    /// The Name of the material if the manufacturer is specified.
    /// </summary>
    public string MaterialName;
    /// <summary>
    /// Design statement about the presence of embedded virtual gingiva.
    /// For this element we can always say "yes" or "no".
    /// </summary>
    public string HasVirtualGingivaDesign;
}

/// <summary>
/// Inner class that stores information of a partial areas.
/// </summary>
[Serializable]
public class SubAreas
{
    /// <summary>
    /// List of SubAreas
    /// </summary>
    [XmlIgnore]
    public List<KeyValuePair<string, List<Area>>> Areas
    {
        // Computed on every read and excluded from XML by XmlIgnore, so only the six list fields
        // below are written and read back. Each pair holds the field's own list object, so editing
        // an area list through a pair changes this SubAreas, while adding or removing pairs in the
        // result changes nothing here.
        get
        {
            // Result order is fixed: mesh, connector, clasp, with each inner variant before its
            // outer one. Positions shift with which lists are empty, so callers should go by the
            // key rather than the index.
            List<KeyValuePair<string, List<Area>>> areas = new();
            // Empty lists are left out, so a SubAreas with no areas yields an empty result, never
            // null. Every list field must be non-null here, because a null one makes the Count
            // read throw. Example: two MeshAreas and one ClaspArea give exactly two pairs,
            // ("MeshAreas", 2 areas) then ("ClaspAreas", 1 area), so the clasp pair sits at index
            // 1.
            if (MeshInnerAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("MeshInnerAreas", MeshInnerAreas));
            // Each key is the field's name as a string literal, not the singular XmlArrayItem
            // element name, and renaming a field does not update its key.
            if (MeshAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("MeshAreas", MeshAreas));
            if (ConnectorInnerAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("ConnectorInnerAreas", ConnectorInnerAreas));
            if (ConnectorAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("ConnectorAreas", ConnectorAreas));
            // A new area list field also needs its own check here, or it will be serialised but
            // never appear in Areas.
            if (ClaspInnerAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("ClaspInnerAreas", ClaspInnerAreas));
            if (ClaspAreas.Count > 0)
                areas.Add(new KeyValuePair<string, List<Area>>("ClaspAreas", ClaspAreas));
            // Not cached, so every read allocates a new list and reflects any changes made to the
            // area lists since the previous read.
            return areas;
        }
    }

    /// <summary>
    /// List of MeshInnerAreas
    /// </summary>
    [XmlArrayItem("MeshInnerArea")]
    public List<Area> MeshInnerAreas = new();
    /// <summary>
    /// List of MeshAreas
    /// </summary>
    [XmlArrayItem("MeshArea")]
    public List<Area> MeshAreas = new();
    /// <summary>
    /// List of ConnectorInnerAreas
    /// </summary>
    [XmlArrayItem("ConnectorInnerArea")]
    public List<Area> ConnectorInnerAreas = new();
    /// <summary>
    /// List of ConnectorAreas
    /// </summary>
    [XmlArrayItem("ConnectorArea")]
    public List<Area> ConnectorAreas = new();
    /// <summary>
    /// List of ClaspInnerAreas
    /// </summary>
    [XmlArrayItem("ClaspInnerArea")]
    public List<Area> ClaspInnerAreas = new();
    /// <summary>
    /// List of ClaspAreas
    /// </summary>
    [XmlArrayItem("ClaspArea")]
    public List<Area> ClaspAreas = new();
}

/// <summary>
/// Area is a two dimensional coordinate system surrounded by a polygon.
/// </summary>
[Serializable]
public class Area : List<Vec3>
{
}

/// <summary>
/// Inner class that stores information of a tooth in a reconstructed structured part.
/// </summary>
[Serializable]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class ToothInfo
{
    /// <summary>
    /// Name of tooth
    /// </summary>
    public string Name;
    /// <summary>
    /// Tooth number of tooth.
    /// </summary>
    public string Number;
    /// <summary>
    /// Type of implant (only implants)
    /// </summary>
    public string ImplantType;
    /// <summary>
    /// descriptor of entry in implant library, is used to identify original Implant library file  (only implants)
    /// </summary>
    public string ImplantLibraryEntryDescriptor;
    /// <summary>
    /// displayInformation of entry in implant library
    /// </summary>
    public string ImplantLibraryEntryDisplayInformation;
    /// <summary>
    /// defines whether entry in library contains a specified interface or not, this information is used to populate dropdowns in the Tooth-Libray-Selection Task (only implants)
    /// </summary>
    public bool? ImplantLibraryEntryWithInterface;
    /// <summary>
    /// List finalization line points
    /// </summary>
    public List<Vec3> Margin = new();

    /// <summary>
    /// Design statement about the presence of embedded virtual gingiva.
    /// For this element we can always say "yes" or "no".
    /// This could later be interpreted by an ERP
    /// to check whether we need to check if the attachment layer should be printed or
    /// if it's virtual gingiva. Otherwise we would always need to send attachment layer
    /// to the AMF in order to get the virtual gingiva from AMF.
    /// </summary>
    public string HasVirtualGingivaDesign;

    #region Emergence profiles
    /// <summary>
    /// List of points belonging to the Emergence profile for this crown.
    /// </summary>
    public List<Vec3> MarginEmergenceProfile = new();
    #endregion

    /// <summary>
    /// List finalization line points for screw on implant geometry on this tooth.
    /// </summary>
    public List<Vec3> MarginScrewOnImplantGeometry = new();
    /// <summary>
    /// List finalization line points for implant geometry
    /// </summary>
    public List<Vec3> MarginImplantGeometry = new();
    /// <summary>
    /// List finalization line points for screw on top
    /// </summary>
    public List<Vec3> MarginScrewOnTop = new();
    /// <summary>
    /// List finalization line points for screw above angulated bend
    /// </summary>
    public List<Vec3> MarginScrewAboveAngulatedBend = new();
    /// <summary>
    /// List finalization line points for waxup at the bottom of the model
    /// </summary>
    public List<Vec3> MarginWaxupBottom = new();
    /// <summary>
    /// List finalization line points for the split bar surface tool for bars
    /// </summary>
    public List<Vec3> MarginSplitBarSurface = new();
    /// <summary>
    /// List finalization line points for the drill hole on denture base
    /// </summary>
    public List<Vec3> MarginDrillHole = new();

    /// <summary>
    /// Tooth main axis of tooth.
    /// </summary>
    public Vec3 Axis = Vec3.NaN;
    /// <summary>
    /// Buccal axis for three pieces bridges.
    /// </summary>
    public Vec3 AxisBuccal = Vec3.NaN;
    /// <summary>
    /// Mesial axis for three pieces bridges.
    /// </summary>
    public Vec3 AxisMesial = Vec3.NaN;
    /// <summary>
    /// The axis insertion for AMF that is estimated in the scan center tool.
    /// This is NOT the axis that is used later (the axis that is extracted afterwards can be found in axis attribute)
    /// </summary>
    public Vec3 AxisInsertionScanInfo = Vec3.NaN;
    /// <summary>
    /// The axis insertion is extracted from different sources:
    /// 
    /// (1) direction of occlusal surface  (is the normal of occlusal Tooth GUID)
    /// 
    /// </summary>
    public Vec3 AxisOcclusalOfToothModel = Vec3.NaN;
    /// <summary>
    /// (2) direction of the axis of the screw hole (only for implants), this is extracted from image data of screw.
    /// </summary>
    public Vec3 AxisScrew = Vec3.NaN;
    /// <summary>
    /// (3) direction of the axis of the implant, this axis is extracted from the image data of the implant.
    /// </summary>
    public Vec3 AxisImplant = Vec3.NaN;

    /// <summary>
    /// Start of custom screw channel when a material manufacturer is used, it is null when there is no screw channel in surface.
    /// </summary>
    public Vec3 ScrewChannelStart = Vec3.NaN;
    /// <summary>
    /// End of custom screw channel when a material manufacturer is used, it is null when there is no screw channel in surface.
    /// </summary>
    public Vec3 ScrewChannelEnd = Vec3.NaN;
    /// <summary>
    /// center of custom screw channel when a material manufacturer is used, it is null when there is no screw channel in surface.
    /// </summary>
    public Vec3 ScrewCenter = Vec3.NaN;
}

/// <summary>
/// Inner class that stores information of a used reconstruction file in a reconstructed structured part.
/// Note that its separate parts can be used in MULTIPLE structured parts, currently needed for coping to make a full anatomic think
/// </summary>
[Serializable]
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class UsedReconstructionFile
{
    /// <summary>
    /// FileName of used reconstruction file
    /// </summary>
    public string FileName;
    /// <summary>
    /// What is the purpose of this file in this case
    /// </summary>
    public string Usage;
    /// <summary>
    /// which optimziation of this case is used
    /// </summary>
    public string Optimization;
    /// <summary>
    /// List of tooth numbers of this used reconstruction file.
    /// </summary>
    public List<int> ToothNumbers = new();
    /// <summary>
    /// List of milling information in case of reconstruction file for multilayer with multi blanks.
    /// </summary>
    public List<MillingInfo> MillingInfos = new();
    /// <summary>
    /// Recommended axis direction for AMF insertion if we have a six unit bridge 3-backslash-3 (3-2-1-1-2-3).
    /// This attribute is our final result, read from the mesh.
    /// </summary>
    public Vec3? EstimatedDirectionForCAM;
    /// <summary>
    /// Recommended axis direction for the alignment of the part before we apply the compensation curve correction.
    /// </summary>
    public Vec3? EstimatedAlignmentDirectionForCAM;
    /// <summary>
    /// Recommended axis direction for AMF insertion if we have a six unit bridge 3-backslash-3 (3-2-1-1-2-3).
    /// This attribute is the result that is currently saved in the jaw.
    /// </summary>
    public Vec3? AxisInsertionForBridge;
    /// <summary>
    /// List of information from internal structure of modell.
    /// </summary>
    [XmlArrayItem(nameof(ToothInfo))]
    public List<ToothInfo> ToothInfos = new();

    /// <summary>
    /// Design statement about the presence of embedded virtual gingiva.
    /// For this element we can always say "yes" or "no".
    /// </summary>
    public string HasVirtualGingivaDesign;
}

/// <summary>
/// Inner class that stores information for multilayer with multi blanks
/// </summary>
[System.Serializable]
public class MillingInfo
{
    /// <summary>
    /// Name of milling blank
    /// </summary>
    public string Name;
    /// <summary>
    /// Tooth axis direction of tooth.
    /// </summary>
    public Vec3 Axis;

    /// <summary>
    /// List finalization line points
    /// </summary>
    public List<Vec3> Margin = [];
}
