/*
 * Delegates for processor control finish and launch, launch possibility checks, pruning processors
 * that cannot be launched now, and wizard finish, plus an interface that launches a processor
 * asynchronously and the arguments a finished wizard passes. The launch check takes cancel by ref,
 * so a handler can set it to stop a launch.
 */
using System.Threading.Tasks;
using System.Windows;

namespace DentalHelperLib;

public delegate void ProcessorControlFinishedEventHandler(object sender, ProcessorControlFinishedEventArgs e);
public delegate void ProcessorControlLaunchEventHandler(object sender, ProcessorControlLaunchEventArgs e);
public delegate void ProcessorLaunchCheckPossibilityHandler(object sender, ProcessorArgs pargs, ref bool cancel);
public delegate void ProcessorLaunchEventHandler(object sender, ProcessorLaunchEventArgs e);
/// <summary>
/// Both lists are reference types, so a handler can remove entries from them in place and the
/// caller sees the change.
/// </summary>
public delegate void ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicableHandler(System.Collections.Generic.List<IProcessor> processors, System.Collections.Generic.List<DentalData.Tooth> Teeth);
public delegate void WizardFinishedEventHandler(object sender, WizardFinishedEventArgs e);
public interface ProcessorLauncher
{
    Task<ProcessorControlLaunchEventArgs> LaunchProcessor(object sender, ProcessorArgs byProcessorArgs);
}

/// <summary>
/// What the wizard hands to OnWizardFinished: the step it ended on, the history of steps, the step
/// that would come next, and how it ended.
/// </summary>
public class WizardFinishedEventArgs : System.EventArgs
{
    public IProcessor LastProcessor { get; set; }

    public System.Collections.Generic.List<IProcessor> Processors { get; set; }

    public System.Type NextProcessorType { get; set; }

    public bool WizardEndedAutomatically { get; set; }

    public System.Exception ErrorException { get; set; }

    public bool CloseSoftwareByWizardNow { get; set; }
}
