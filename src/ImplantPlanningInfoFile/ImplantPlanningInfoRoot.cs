using System;

namespace ImplantPlanningInfoFile
{
    /// <summary>
    /// The root of the .implantPlanningInfo file.
    /// </summary>
    [Serializable]
    public partial class ImplantPlanningInfo
    {
    }
}
