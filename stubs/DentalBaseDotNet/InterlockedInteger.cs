// Stand-in for the host program's DentalBaseDotNet.InterlockedInteger; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Only ++ and -- change a counter in place, atomically; + and - return a new instance, so x +=
    /// 1 rebinds x and is not atomic; == is false for null, Equals compares references, and null
    /// converts to int 0.
    /// </summary>
    public class InterlockedInteger
    {
        private int _value;
        public InterlockedInteger()
        {
        }
        public InterlockedInteger(int value)
        {
            _value = value;
        }
        public int get()
        {
            return System.Threading.Volatile.Read(ref _value);
        }
        public static bool operator >(InterlockedInteger a, int b) => a.get() > b;
        public static bool operator <(InterlockedInteger a, int b) => a.get() < b;
        public static bool operator >=(InterlockedInteger a, int b) => a.get() >= b;
        public static bool operator <=(InterlockedInteger a, int b) => a.get() <= b;
        public static InterlockedInteger operator +(InterlockedInteger a, int b) => new InterlockedInteger(a.get() + b);
        public static InterlockedInteger operator -(InterlockedInteger a, int b) => new InterlockedInteger(a.get() - b);
        public static bool operator ==(InterlockedInteger a, int b) => !ReferenceEquals(a, null) && a.get() == b;
        public static bool operator !=(InterlockedInteger a, int b) => !(a == b);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>Atomically adds one to this counter (the same instance is returned).</summary>
        public static InterlockedInteger operator ++(InterlockedInteger a)
        {
            System.Threading.Interlocked.Increment(ref a._value);
            return a;
        }
        /// <summary>Atomically subtracts one from this counter (the same instance is returned).</summary>
        public static InterlockedInteger operator --(InterlockedInteger a)
        {
            System.Threading.Interlocked.Decrement(ref a._value);
            return a;
        }
        public int Value => System.Threading.Volatile.Read(ref _value);
        public static implicit operator InterlockedInteger(int value) => new InterlockedInteger(value);
        public static implicit operator int(InterlockedInteger value) { return value == null ? 0 : value.Value; }
    }
}
