// Stand-in for the host program's DentalData.ImplantConfig; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ImplantConfig
    {
        public object SelectedSubTypeOrTypeOrLibraryEntry { get; set; }
        public void UpdateImplantPerFileProperties(ToothPart part, ToothPartType partType) { }
        public bool IsSelectionValid() { return SelectedSubTypeOrTypeOrLibraryEntry != null; }
        public void SetSelectedRecursive(object selection) { SelectedSubTypeOrTypeOrLibraryEntry = selection; }
    }
}
