// Stand-in for the host program's DentalBaseDotNet.InterlockedInteger; it declares what DentalHelperLib uses of it.
// A counter whose ++/-- are atomic; it converts from an int.
namespace DentalBaseDotNet
{
    public class InterlockedInteger
    {
        private int _value;
        public InterlockedInteger() { }
        public InterlockedInteger(int value) { _value = value; }
        public int Value => System.Threading.Volatile.Read(ref _value);
        public static implicit operator InterlockedInteger(int value) => new InterlockedInteger(value);
        public static InterlockedInteger operator ++(InterlockedInteger i) { System.Threading.Interlocked.Increment(ref i._value); return i; }
        public static InterlockedInteger operator --(InterlockedInteger i) { System.Threading.Interlocked.Decrement(ref i._value); return i; }
        public static bool operator >(InterlockedInteger i, int v) => i.Value > v;
        public static bool operator <(InterlockedInteger i, int v) => i.Value < v;
        public static bool operator >=(InterlockedInteger i, int v) => i.Value >= v;
        public static bool operator <=(InterlockedInteger i, int v) => i.Value <= v;
    }
}
