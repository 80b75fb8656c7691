namespace DentalHelperLib;
/// <summary>
/// Off is 0 and is the default; implicit values shift if members are inserted.
/// </summary>
public enum RenderEffectDrawMode
{
    Off,
    Default,
    AllPlaster,
    AllCeramic,
    AllCeramicWithScans,
    AllNatural,
    AllDistinguished,       // each tooth in another color
    IgnoreMaterials,
}
