/*
 * An XML-serializable data model for partial information. A root PartialInfo holds partial files
 * and used reconstruction files. Each partial file carries a file name, axis, tooth numbers,
 * optional transformation, sub-areas of point lists, material fields and its own reconstruction
 * lists. Each used reconstruction file carries tooth numbers, usage and optimization text, and
 * milling infos made of a name, axis and margin points. List fields start empty in new instances
 * rather than null.
 */
using DentalBaseDotNet;
using welnodor;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PartialInfoFileXML
{
    [Serializable]
    [GenerateXmlSerializerIncludeAttribute]
    public class PartialInfo
    {
        public List<PartialFile> PartialFileList = new List<PartialFile>();
        public List<UsedReconstructionFile> UsedReconstructionFileList = new List<UsedReconstructionFile>();
    }

    [Serializable]
    [GenerateXmlSerializerIncludeAttribute]
    public class PartialFile
    {
        public string FileName;
        public Vec3 Axis = Vec3.Zero;
        public List<int> ToothNumbers = new List<int>();
        /// <summary>
        /// Nullable, so a partial file can carry no transformation at all.
        /// </summary>
        public Matrix4? TransformationMatrix;
        /// <summary>
        /// Not initialized, so it is null until assigned or deserialized.
        /// </summary>
        public SubAreas SubAreas;
        public string Material;
        public string MaterialName;
        public List<UsedReconstructionFile> UsedReconstructions = new List<UsedReconstructionFile>();
        public List<UsedReconstructionFile> UsedReconstructionFileList = new List<UsedReconstructionFile>();
    }

    [Serializable]
    public class SubAreas
    {
        /// <summary>
        /// Rebuilt on every get from the six lists in a fixed order, skipping empty ones, each
        /// paired with its field name. For example, if only MeshAreas and ClaspAreas have entries,
        /// the result has two pairs: "MeshAreas" then "ClaspAreas". The pairs reference the same
        /// List objects, and XmlIgnore keeps this derived view out of the XML.
        /// </summary>
        [XmlIgnore]
        public List<KeyValuePair<string, List<Area>>> Areas
        {
            get
            {
                var list = new List<KeyValuePair<string, List<Area>>>();
                if (MeshInnerAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("MeshInnerAreas", MeshInnerAreas));
                if (MeshAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("MeshAreas", MeshAreas));
                if (ConnectorInnerAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("ConnectorInnerAreas", ConnectorInnerAreas));
                if (ConnectorAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("ConnectorAreas", ConnectorAreas));
                if (ClaspInnerAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("ClaspInnerAreas", ClaspInnerAreas));
                if (ClaspAreas.Count > 0)
                    list.Add(new KeyValuePair<string, List<Area>>("ClaspAreas", ClaspAreas));
                return list;
            }
        }
        /// <summary>
        /// Each list's elements are written under their own item element name.
        /// </summary>
        [XmlArrayItem("MeshInnerArea")]
        public List<Area> MeshInnerAreas = new List<Area>();
        [XmlArrayItem("MeshArea")]
        public List<Area> MeshAreas = new List<Area>();
        [XmlArrayItem("ConnectorInnerArea")]
        public List<Area> ConnectorInnerAreas = new List<Area>();
        [XmlArrayItem("ConnectorArea")]
        public List<Area> ConnectorAreas = new List<Area>();
        [XmlArrayItem("ClaspInnerArea")]
        public List<Area> ClaspInnerAreas = new List<Area>();
        [XmlArrayItem("ClaspArea")]
        public List<Area> ClaspAreas = new List<Area>();
    }
    /// <summary>
    /// Each area is an ordered list of Vec3 points.
    /// </summary>
    [Serializable]
    public class Area : List<Vec3>
    {
    }

    [Serializable]
    public class UsedReconstructionFile
    {
        public string FileName;
        public List<int> ToothNumbers = new List<int>();
        public List<MillingInfo> MillingInfos = new List<MillingInfo>();
        public string Usage;
        public string Optimization;
    }

    [Serializable]
    public class MillingInfo
    {
        public string Name;
        /// <summary>
        /// Not given a starting value, unlike PartialFile.Axis, which starts as Vec3.Zero.
        /// </summary>
        public Vec3 Axis;
        public List<Vec3> Margin = new List<Vec3>();
    }
}
