// Stand-in for the host program's DentalData.ToothChangedReason; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Flags]
    public enum ToothChangedReason
    {
        DataChanged_Added = 1 << 0,
        DataChanged_AddedRemovedOrMeshChanged = 1 << 1,
        DataChanged_MeshChanged = 1 << 2,
        None = 0,
        NotSet = 0,
        PartNotVisible = 1 << 3,
        PartVisible = 1 << 4,
        PartsInViewer = 1 << 5,
        PartsListOrLinkedListChanged = 1 << 6,
        PartsNotInViewer = 1 << 7
    }
}
