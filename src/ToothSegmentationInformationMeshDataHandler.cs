using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
  /// <summary>
  /// Provides functions to handle the custom meta data containing the <see cref="ToothSegmentationInformation"/> data
  /// for a <see cref="ToothPart"/> object.
  /// </summary>
  public static class ToothSegmentationInformationMeshDataHandler
  {
    /// <summary>
    /// Gets the metadata key for duplicate denture tooth segmentation information.
    /// </summary>
    public static readonly string DuplicateDenture = "DuplicateDenture";

    /// <summary>
    /// Gets the metadata key for scan information tooth segmentation information.
    /// </summary>
    public static readonly string ScanInfoImport = "ScanInfoImport";

    /// <summary>
    /// Returns <c>true</c> if a tooth part has segmentation information stored in its custom meta data.
    /// </summary>
    /// <param name="metadataPrefix">The metadata prefix.</param>
    /// <param name="toothPart">The tooth part.</param>
    public static bool HasData(string metadataPrefix, ToothPart toothPart)
    {
      if (toothPart == null)
        return false;
      // Presence is judged by the mapping array alone; the origin list is not checked.
      var result = toothPart.GetMeshData_IntArraySize(metadataPrefix + "_TOOTH_TO_POINT_MAPPING");
      return result.HasValue;
    }

    /// <summary>
    /// Load tooth segmentation information from the tooth part.
    /// </summary>
    /// <param name="metadataPrefix">The metadata prefix.</param>
    /// <param name="toothPart">The tooth part.</param>
    /// <param name="toothMarkerItems">The list to add the data to.</param>
    public static void LoadData(string metadataPrefix, ToothPart toothPart, ref List<ToothSegmentationInformation>? toothMarkerItems)
    {
      // Allocated on demand so callers may pass null; the list is always emptied before loading,
      // so missing data leaves it empty.
      if (toothMarkerItems == null)
        toothMarkerItems = new List<ToothSegmentationInformation>();

      toothMarkerItems.Clear();
      if (toothPart != null
          && toothPart.GetMeshData_IntArraySize(metadataPrefix + "_TOOTH_TO_POINT_MAPPING") != null)
      {
        List<int> toothToPointMapping = toothPart.GetMeshData_IntArray(metadataPrefix + "_TOOTH_TO_POINT_MAPPING");
        List<Vec3> segOriginList = toothPart.GetMeshData_PointArray(metadataPrefix + "_SEG_ORIGIN_LIST", true);
        // Walks the jaw starting at 18 or 38 until TOOTH_NUMBER_NEXT returns 0; IsUpper must have
        // a value here.
        for (int toothNumber = toothPart.IsUpper.Value ? 18 : 38; toothNumber != 0; toothNumber = Tooth.TOOTH_NUMBER_NEXT(toothNumber))
        {
          int index = -1;
          var toothIndex = ToothNumberToIndex(toothNumber);
          // A shorter stored mapping is tolerated; out-of-range slots and -1 entries mean that
          // tooth has no marker.
          if (toothIndex >= 0 && toothIndex < toothToPointMapping.Count)
            index = toothToPointMapping[toothIndex];
          if (index >= 0)
          {
            toothMarkerItems.Add(new ToothSegmentationInformation
            {
              Position = segOriginList[index],
              ToothNumber = toothNumber
            });
          }
        }
      }
    }

    /// <summary>
    /// Store tooth segmentation information in the tooth part.
    /// </summary>
    /// <param name="metadataPrefix">The metadata prefix.</param>
    /// <param name="toothPart">The tooth part.</param>
    /// <param name="toothMarkerItems">The list of items to store.</param>
    public static void StoreData(string metadataPrefix, ToothPart toothPart, List<ToothSegmentationInformation> toothMarkerItems)
    {
      if (toothPart != null)
      {
        // Sixteen slots, one per tooth position, all -1 until a marker claims one.
        List<int> toothToPointMapping = Enumerable.Repeat(-1, 16).ToList();
        List<Vec3> segOriginList = new List<Vec3>();
        foreach (ToothSegmentationInformation item in toothMarkerItems)
        {
          segOriginList.Add(item.Position);
          // A repeated tooth number overwrites the slot, leaving the earlier point stored but
          // unreferenced.
          toothToPointMapping[ToothNumberToIndex(item.ToothNumber)] = segOriginList.Count - 1;
        }
        toothPart.SetMeshData_IntArray(metadataPrefix + "_TOOTH_TO_POINT_MAPPING", toothToPointMapping);
        toothPart.SetMeshData_PointArray(metadataPrefix + "_SEG_ORIGIN_LIST", segOriginList, true);
      }
    }

    /// <summary>
    /// Delete tooth segmentation information from the tooth part.
    /// </summary>
    /// <param name="metadataPrefix">The metadata prefix.</param>
    /// <param name="toothPart">The tooth part.</param>
    public static void DeleteData(string metadataPrefix, ToothPart toothPart)
    {
      if (toothPart != null)
      {
        toothPart.SetMeshData_IntArray(metadataPrefix + "_TOOTH_TO_POINT_MAPPING", null);
        toothPart.SetMeshData_PointArray(metadataPrefix + "_SEG_ORIGIN_LIST", null, true);
      }
    }

    private static int ToothNumberToIndex(int toothNumber)
    {
      // Keeps the last two digits minus one: an extended value ending in 16 gives index 15, the
      // final slot.
      return Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNumber) % 100 - 1;
    }
  }
}
