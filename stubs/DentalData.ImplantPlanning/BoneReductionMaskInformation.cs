// Stand-in for the host program's DentalData.ImplantPlanning.BoneReductionMaskInformation; it declares what DentalHelperLib uses of it.
using System;

namespace DentalData.ImplantPlanning
{
    [Serializable]
    public class BoneReductionMaskInformation
    {
    }
}
