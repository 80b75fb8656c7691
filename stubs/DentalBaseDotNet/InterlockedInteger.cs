// Stand-in for the host program's DentalBaseDotNet.InterlockedInteger; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class InterlockedInteger
    {
        private int _value;
        public int Value => System.Threading.Volatile.Read(ref _value);
        public static explicit operator int(InterlockedInteger i) { return i == null ? 0 : i.Value; }
        public static explicit operator InterlockedInteger(int value) { return new InterlockedInteger { _value = value }; }
    }
}
