// Stand-in for the host program's DentalBaseDotNet.InterlockedInteger: an integer counter value that converts to and from int.
namespace DentalBaseDotNet
{
    public struct InterlockedInteger
    {
        private int _value;
        public InterlockedInteger(int value) { _value = value; }
        public int Value { get { return _value; } }
        public int get() { return _value; }
        public static implicit operator int(InterlockedInteger value) { return value._value; }
        public static implicit operator InterlockedInteger(int value) { return new InterlockedInteger(value); }
        public static InterlockedInteger operator ++(InterlockedInteger value) { return new InterlockedInteger(value._value + 1); }
        public static InterlockedInteger operator --(InterlockedInteger value) { return new InterlockedInteger(value._value - 1); }
    }
}
