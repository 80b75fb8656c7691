// Stand-in for the host program's DentalConfig.TrackIdentifier; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class TrackIdentifier
    {
        public TrackIdentifier(object target, DentalBaseDotNet.Animation.ValueType valueType) { Target = target; ValueType = valueType; }
        public object Target { get; }
        public DentalBaseDotNet.Animation.ValueType ValueType { get; }
        public override bool Equals(object obj) { var other = obj as TrackIdentifier; return other != null && Equals(Target, other.Target) && ValueType == other.ValueType; }
        public override int GetHashCode() { return (Target == null ? 0 : Target.GetHashCode()) ^ ValueType.GetHashCode(); }
    }
}
