// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsResult; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsResult<T>
    {
        public int Result { get; set; } = -1;
        public System.Collections.Generic.List<bool> SelectedBooleans { get; set; } = new System.Collections.Generic.List<bool>();
    }
}
