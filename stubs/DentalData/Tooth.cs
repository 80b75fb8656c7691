// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Tooth
    {
        public class SecureMultithreadedNeighborToothAccessLock : System.IDisposable
        {
            public SecureMultithreadedNeighborToothAccessLock(Tooth tooth) { }
            public void Dispose() { }
        }
        public struct ToothAxisBackupToken { }
        public int ToothNumber { get; set; }
        public int ToothNumberInAntagonistJaw { get; set; }
        public Jaw Jaw { get; set; }
        public System.Collections.Generic.List<ToothPart> Parts { get; } = new System.Collections.Generic.List<ToothPart>();
        public ReconstructionType ReconstructionType { get; set; }
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public bool IsMultidie { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusalForSegmentation { get; set; }
        public DentalBaseDotNet.Vec3? Center { get; set; }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public System.Collections.Generic.List<Tooth> LeftRightNeighbor { get; } = new System.Collections.Generic.List<Tooth>();
        /// <summary>Part types from highest to lowest priority; PartPrioritiesGetHighestPart ranks by it.</summary>
        public ToothPartTypeCollection PartPriorities { get; set; } = new ToothPartTypeCollection();
        public ToothPart GetPartByType(ToothPartType type)
        {
            return Parts.Find(p => p.PartType == type);
        }
        /// <summary>The first part found for the types in the order of the collection.</summary>
        public ToothPart GetPartByType(ToothPartTypeCollection types)
        {
            foreach (var t in types)
            {
                var p = GetPartByType(t);
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartType type)
        {
            return Parts.FindAll(p => p.PartType == type);
        }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            return Parts.FindAll(p => System.Linq.Enumerable.Contains(types, p.PartType));
        }
        public System.Collections.Generic.List<ToothPart> GetPartsOfTypes(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            return GetAllPartsByType(types);
        }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByTypeOrderedByTypeList(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            var r = new System.Collections.Generic.List<ToothPart>();
            foreach (var t in types)
                r.AddRange(GetAllPartsByType(t));
            return r;
        }
        /// <summary>The candidate whose type ranks first in PartPriorities; unlisted types rank last, in the given order.</summary>
        public ToothPart PartPrioritiesGetHighestPart(System.Collections.Generic.IEnumerable<ToothPart> candidates)
        {
            ToothPart best = null;
            int bestRank = int.MaxValue;
            foreach (var p in candidates)
            {
                if (p == null)
                {
                    continue;
                }
                int rank = PartPriorities.IndexOf(p.PartType);
                if (rank < 0)
                {
                    rank = int.MaxValue - 1;
                }
                if (rank < bestRank)
                {
                    best = p;
                    bestRank = rank;
                }
            }
            return best;
        }
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParams { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        public double GetConstructionParam(ConstructionParam param, bool useDefault = true)
        {
            double v;
            return ConstructionParams.TryGetValue(param, out v) ? v : 0;
        }
        public bool IsPart(ToothPart part)
        {
            return Parts.Contains(part);
        }
        public ToothPart this[ToothPartType type] => GetPartByType(type);
        public bool Selected { get; set; }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartTypeCollection types) { return Parts.FindAll(p => types.Contains(p.PartType)); }
    }
}
