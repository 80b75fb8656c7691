// Stand-in for the host program's DentalData.DicomScan; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomScan : DentalBaseDotNet.ViewerObject
    {
        public bool StippleAlpha { get; set; }
        public void RaiseOnVisibilityChanged() { }
    }
}
