// Stand-in for the host program's DentalData.ToothChangedReason; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ToothChangedReason
    {
        DataChanged_Added,
        DataChanged_AddedRemovedOrMeshChanged,
        DataChanged_MeshChanged,
        None,
        NotSet,
        PartNotVisible,
        PartVisible,
        PartsInViewer,
        PartsListOrLinkedListChanged,
        PartsNotInViewer
    }
}
