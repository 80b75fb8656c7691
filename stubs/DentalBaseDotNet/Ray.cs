// Stand-in for the host program's DentalBaseDotNet.Ray; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Ray
    {
        public Vec3 Origin;
        public Vec3 Direction;
        public Ray(Vec3 origin, Vec3 direction)
        {
            Origin = origin;
            Direction = direction;
        }
        public bool isValid => !Origin.isNaN_Or_Infinity && !Direction.isNaN_Or_Infinity && !Direction.isZeroVector;
    }
}
