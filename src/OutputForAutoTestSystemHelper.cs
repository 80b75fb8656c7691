/*
 * Static helpers that write tooth part meshes to files and read a construction info XML file, plus
 * two XML-serializable holders for measurement data. The mesh savers build the target path from
 * folder, a backslash, the name, a dot and the extension, then pass it to the part's own
 * SaveToFile. LoadConstructionInfo deserializes through a serializer obtained from the
 * configuration layer. BridgeConstraintsData keeps parallel lists, to three of which appendToLists
 * adds together, and EmergenceProfilePoints wraps a single point list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;

using DentalHelperLib.FileUtils;

using static DentalConfig.Utils.FileUtil;
using DentalData;
using DentalBaseDotNet;
using welnodor;

namespace DentalHelperLib
{
    public class OutputForAutoTestSystemHelper
    {
        /// <summary>
        /// Saves the mesh from any toothPart in listOfTeeth that is of type ToothPartType toothPartType to a file
        /// with specified file name
        /// </summary>
        /// <param name="listOfTeeth"></param>
        /// <param name="toothPartType"></param>
        /// <param name="filepath"></param>
        public static void SaveMeshOfToothPartTypeToFile(List<Tooth> listOfTeeth, ToothPartType toothPartType,
                                                        MeshFileFormat meshFileFormat, string filepath,
                                                        string nameOfMesh, string fileEnding)
        {
            // Stops at the first tooth that has a part of the requested type, so at most one file
            // is written; null teeth are skipped, and nothing is written when no tooth has such a
            // part.
            foreach (Tooth t in listOfTeeth)
            {
                if (t is object)
                {
                    // The indexer can yield null for a tooth without a part of this type.
                    ToothPart? toothPart = t[toothPartType];
                    if (toothPart is object)
                    {
                        // Example: folder "C:\out", name "crown" and ending "stl" give
                        // "C:\out\crown.stl"; the pieces are joined as given, without checking for
                        // existing separators.
                        toothPart.SaveToFile(meshFileFormat, filepath + "\\" + nameOfMesh + "." + fileEnding);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same path building for a single given part; a null part writes nothing.
        /// </summary>
        public static void SaveMeshOfToothPartoFile(ToothPart toothPart, MeshFileFormat meshFileFormat,
                                                    string filepath, string nameOfMesh, string fileEnding)
        {
            if (toothPart is object)
            {
                toothPart.SaveToFile(meshFileFormat, filepath + "\\" + nameOfMesh + "." + fileEnding);
            }
        }

        public static ConstructionInfoFileXML.ConstuctionInfo LoadConstructionInfo(string path)
        {
            // The path is converted by MakeUNC before use, and this converted form is what appears
            // in the error message.
            path = FileIOLongPath.MakeUNC(path);
            // The file is opened for reading only, while other handles may still read and write
            // it.
            using (var stream = File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (var reader = new System.IO.StreamReader(stream))
                {
                    ConstructionInfoFileXML.ConstuctionInfo? ret = null;
                    var xs = DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ConstuctionInfo));
                    // Any deserialization error is rethrown with the file path added and the
                    // original error kept as inner exception; a result of another type becomes
                    // null through the as cast.
                    try
                    {
                        ret = xs.Deserialize(reader) as ConstructionInfoFileXML.ConstuctionInfo;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("LoadConstructionInfo crash for file " + path, e);
                    }

                    return ret;
                }

            }
        }

        // store measurements for bridge constraints in own class for easier
        // usage as XML
        [SerializableAttribute]
        [GenerateXmlSerializerInclude]
        public class BridgeConstraintsData
        {
            /// <summary>
            /// Index i of the start, end and length lists describes one measurement, since
            /// appendToLists adds to all three at once; the area, width and height lists are not
            /// touched by it.
            /// </summary>
            private List<Vec3> _measurementPointsStart = new List<Vec3>();
            private List<Vec3> _measurementPointsEnd = new List<Vec3>();
            private List<double> _length = new List<double>();
            private List<double> _area = new List<double>();
            private List<double> _width = new List<double>();
            private List<double> _height = new List<double>();

            /// <summary>
            /// Public get and set pairs let the XML serializer read and replace each list.
            /// </summary>
            public List<Vec3> MeasurementPointsStart
            {
                get { return _measurementPointsStart; }
                set { _measurementPointsStart = value; }
            }

            public List<Vec3> MeasurementPointsEnd
            {
                get { return _measurementPointsEnd; }
                set { _measurementPointsEnd = value; }
            }

            public List<double> LengthValues
            {
                get { return _length; }
                set { _length = value; }
            }

            public List<double> AreaValues
            {
                get { return _area; }
                set { _area = value; }
            }
            public List<double> WidthValues
            {
                get { return _width; }
                set { _width = value; }
            }

            public List<double> HeightValues
            {
                get { return _height; }
                set { _height = value; }
            }

            /// <summary>
            /// The pair's key becomes the start point, its value the end point, and distance is
            /// stored as the length.
            /// </summary>
            public void appendToLists(KeyValuePair<Vec3, Vec3> pairOfVectors, double distance)
            {
                this.MeasurementPointsStart.Add(pairOfVectors.Key);
                this.MeasurementPointsEnd.Add(pairOfVectors.Value);
                this.LengthValues.Add(distance);
            }
        }


        [SerializableAttribute]
        [GenerateXmlSerializerInclude]
        public class EmergenceProfilePoints
        {
            /// <summary>
            /// Wrapped in its own serializable class so the point list can be written and read as
            /// XML.
            /// </summary>
            List<Vec3> _emergenceProfilePoints = new List<Vec3>();

            public List<Vec3> EmergenceProfilePointsList
            {
                get { return _emergenceProfilePoints; }
                set { _emergenceProfilePoints = value; }
            }
        }
    }
}
