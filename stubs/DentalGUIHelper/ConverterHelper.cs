// Stand-in for the host program's DentalGUIHelper.ConverterHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ConverterHelper
    {
        public static object[] DoNothingBindingArray(int length)
        {
            var values = new object[length];
            for (int i = 0; i < length; i++)
            {
                values[i] = System.Windows.Data.Binding.DoNothing;
            }
            return values;
        }
    }
}
