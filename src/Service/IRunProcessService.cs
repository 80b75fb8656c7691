/*
 * Runs a process described by RunProcessInfo under a watchdog, returning a bool.
 */
using DentalBaseDotNet;

namespace DentalHelperLib.Service;

public interface IRunProcessService
{
    bool RunProcess(RunProcessInfo runInfo,AsyncOperationWatchDog watchDog);
}
