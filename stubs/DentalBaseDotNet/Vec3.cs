// Stand-in for the host program's DentalBaseDotNet.Vec3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x;

        public double y;

        public double z;

        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double Length => System.Math.Sqrt(x * x + y * y + z * z);

        public void Normalize()
        {
            double length = Length;
            if (length > 0)
            {
                x /= length;
                y /= length;
                z /= length;
            }
        }

        public Vec3 Cross(Vec3 other)
        {
            return new Vec3(y * other.z - z * other.y, z * other.x - x * other.z, x * other.y - y * other.x);
        }

        public double Dot(Vec3 other)
        {
            return x * other.x + y * other.y + z * other.z;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vec3 operator -(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vec3 operator -(Vec3 a)
        {
            return new Vec3(-a.x, -a.y, -a.z);
        }

        public static Vec3 operator *(Vec3 a, double factor)
        {
            return new Vec3(a.x * factor, a.y * factor, a.z * factor);
        }

        public static Vec3 operator *(double factor, Vec3 a)
        {
            return new Vec3(a.x * factor, a.y * factor, a.z * factor);
        }

        public static Vec3 operator /(Vec3 a, double divisor)
        {
            return new Vec3(a.x / divisor, a.y / divisor, a.z / divisor);
        }
    }
}
