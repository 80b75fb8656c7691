/*
 * Saves and restores per-tooth segmentation markers as mesh metadata on a ToothPart, under two
 * keys built from a caller-given prefix. StoreData flattens the markers into a point list plus a
 * 16-slot table mapping each tooth slot to its point's position, with -1 for no marker. LoadData
 * reverses this by walking the arch's tooth numbers and rebuilding a marker for each slot holding
 * a non-negative index. HasData checks for the mapping key, and DeleteData sets both keys to null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib {
    public static class ToothSegmentationInformationMeshDataHandler {
        public static readonly string DuplicateDenture = "DuplicateDenture";
        public static readonly string ScanInfoImport = "ScanInfoImport";

        public static bool HasData(string metadataPrefix, ToothPart? toothPart) {
            if (toothPart == null) {
                return false;
            }

            return toothPart.GetMeshData_IntArraySize($"{metadataPrefix}_TOOTH_TO_POINT_MAPPING") != null;
        }

        /// <summary>
        /// The list is cleared in place, so the caller ends up with an empty list when the part is
        /// null or has no mapping.
        /// </summary>
        public static void LoadData(string metadataPrefix, ToothPart? toothPart, ref List<ToothSegmentationInformation> toothMarkerItems) {
            if (toothMarkerItems == null) {
                toothMarkerItems = new List<ToothSegmentationInformation>();
            }
            toothMarkerItems.Clear();

            if (toothPart != null) {
                if (toothPart.GetMeshData_IntArraySize($"{metadataPrefix}_TOOTH_TO_POINT_MAPPING") != null) {
                    List<int> toothToPointMapping = toothPart.GetMeshData_IntArray($"{metadataPrefix}_TOOTH_TO_POINT_MAPPING")!;
                    List<Vec3> segOriginList = toothPart.GetMeshData_PointArray($"{metadataPrefix}_SEG_ORIGIN_LIST", true)!;

                    // Starts at 18 for an upper part or 38 for a lower one and follows
                    // Tooth.TOOTH_NUMBER_NEXT until it yields 0, so only teeth reached on this
                    // walk can be loaded.
                    for (int toothNumber = toothPart.IsUpper.Value ? 18 : 38; toothNumber != 0; toothNumber = Tooth.TOOTH_NUMBER_NEXT(toothNumber)) {
                        int index = -1;
                        int i = ToothNumberToIndex(toothNumber);
                        // Slots past the end of the stored mapping are treated like -1, so a
                        // shorter mapping just yields fewer markers.
                        if (i >= 0 && i < toothToPointMapping.Count) {
                            index = toothToPointMapping[i];
                        }

                        if (index >= 0) {
                            toothMarkerItems.Add(new ToothSegmentationInformation {
                                Position = segOriginList[index],
                                ToothNumber = toothNumber
                            });
                        }
                    }
                }

            }
        }

        public static void StoreData(string metadataPrefix, ToothPart? toothPart, List<ToothSegmentationInformation> toothMarkerItems) {
            if (toothPart != null) {
                // Every slot starts at -1, meaning no marker. For example, markers for two teeth
                // give a two-point list and two slots holding 0 and 1, with the rest left at -1.
                List<int> toothToPointMapping = Enumerable.Repeat(-1, 16).ToList();
                List<Vec3> segOriginList = new List<Vec3>();
                foreach (ToothSegmentationInformation toothSegmentationInformation in toothMarkerItems) {
                    segOriginList.Add(toothSegmentationInformation.Position);

                    // A repeated tooth number overwrites its slot with the later point's index and
                    // leaves the earlier point in the list unreferenced. A slot outside 0 to 15
                    // makes the list indexer throw.
                    toothToPointMapping[ToothNumberToIndex(toothSegmentationInformation.ToothNumber)] = segOriginList.Count - 1;
                }

                toothPart.SetMeshData_IntArray($"{metadataPrefix}_TOOTH_TO_POINT_MAPPING", toothToPointMapping);
                toothPart.SetMeshData_PointArray($"{metadataPrefix}_SEG_ORIGIN_LIST", segOriginList, true);
            }
        }

        public static void DeleteData(string metadataPrefix, ToothPart? toothPart) {
            if (toothPart != null) {
                toothPart.SetMeshData_IntArray($"{metadataPrefix}_TOOTH_TO_POINT_MAPPING", null);
                toothPart.SetMeshData_PointArray($"{metadataPrefix}_SEG_ORIGIN_LIST", null, true);
            }
        }

        private static int ToothNumberToIndex(int toothNumber) {
            // LoadData and StoreData both pick slots through this method, so changing it changes
            // how already stored data is read back.
            return Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNumber) % 100 - 1;
        }
    }
}
