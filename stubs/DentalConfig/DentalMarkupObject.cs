// Stand-in for the host program's DentalConfig.DentalMarkupObject; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    [System.Serializable]
    public class DentalMarkupObject
    {
        public bool Visible { get; set; }
    }
}
