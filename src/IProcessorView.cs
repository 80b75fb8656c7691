/*
 * Declares what a processor view offers. Through its base interfaces it covers hotkeys, control
 * hosting, header tooltips, online help and disposal. Its own members handle busy-control state
 * and description, displayed content with a backup slot, and access to the processor, its async
 * settings and its async helper.
 */
using System;
using System.Windows;
using DentalConfig;
using DentalGUIHelper;

namespace DentalHelperLib;

/// <summary>
/// Callback signature that passes the whole render effect settings object when those settings
/// change.
/// </summary>
public delegate void RenderEffectSettingsChangedHandler(DentalConfig.RenderEffectSettings.RenderEffectSettings settings);

public interface IProcessorView : IHotkeyHandler, IProcessorControlHost, IHeaderToolTip, IHotKeysButtonHost,
    IProcessorControlProcessor, IChangeableOnlineHelp, IOnlineHelp, IDisposable
{
    bool HideControlWindowDuringExecution { get; }
    IProcessorControlHost IProcessorControlHostExternal { get; set; }
    Window DentalCADWindow { get; }
    IBusyControl BusyControl { get; set; }
    string BusyDescription { get; set; }
    AsyncAwaitHelper AsyncAwaitHelper { get; set; }
    void AsyncAwaitHelperEnsureInitialized();
    IProcessor Processor { get; }
    bool KeepBusyControlActiveForeever { get; }
    int IncrementBusyControlActiveLock();
    int DecrementBusyControlActiveLock();
    object Content { get; set; }
    object ContentBackup { get; set; }
    bool ContentChangingActive { get; }
    IDisposable ContentChangingActiveHolder { get; }
    bool KeepBusyControlActive { get; }
    IProcessor.ProcessorAsyncSettings ProcessorAsyncSettings { get; }
}
