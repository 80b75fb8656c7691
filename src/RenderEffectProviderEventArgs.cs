/*
 * Delegates and enums for render effect events: a tooth part updated, a smile design draw mode
 * changed, a custom effect request and a temporary disable per jaw and scene, plus a smile design
 * status interface.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib;

public delegate void RenderEffectProviderUpdatedPartEventHandler(ToothPart tp);
public delegate void RenderEffectProviderUpdatedSmileDesignDrawModeHandler(SmileDesignDrawMode mode);
/// <summary>
/// wasHandled is passed by ref so a handler can report back to the raiser.
/// </summary>
public delegate void RenderEffectProviderCustomRenderEffectHandlerEvent(ToothPart tp, RenderEffectProviderCustomRenderEffectHandlerMode mode, bool forceRedraw, ref bool wasHandled);
public enum RenderEffectProviderCustomRenderEffectHandlerMode
{
    ClearTruSmile,
    UpdateTruSmile,
    UpdateTruSmileForceReloadRenderEffect
}

public delegate void RenderEffectProviderTemporaryDisabledEventHandler(Jaw jaw, Scene scene, bool isTruSmileTemporaryDisabled);

/// <summary>
/// Gives information how the SmileDesign Contour should be drawn
/// </summary>
public enum SmileDesignDrawMode
{
    Off,
    Outline,
    ScanOutline,
    WholeTheeth,
    ClippedTeeth
}

public interface SmileDesignInterface
{
    bool IsSmileDesignOpen
    {
        get;
    }

    bool CheckIfSmileDesignBlocksWebExport();
}
