/*
 * Starts an external program and waits for it in slices, checking a watchdog between slices.
 * RunProcessInfo carries the program path, its arguments and the slice length in milliseconds.
 * RunProcessService returns true once the process exits, and returns false and kills the process
 * when cancellation is seen after a wait.
 */
using DentalBaseDotNet;
using System.Diagnostics;

namespace DentalHelperLib.Service
{
    public class RunProcessInfo
    {
        public RunProcessInfo(string fileName, string arguments, int waitForCompletionInterval)
        {
            this.FileName = fileName;
            this.Arguments = arguments;
            this.WaitForCompletionInterval = waitForCompletionInterval;
        }
        public string FileName { get; }
        public string Arguments { get; }
        public int WaitForCompletionInterval { get; }
    }

    public class RunProcessService : IRunProcessService
    {
        public bool RunProcess(RunProcessInfo runInfo, AsyncOperationWatchDog watchDog)
        {
            ProcessStartInfo sceneLoaderProcessInfo = new ProcessStartInfo();
            sceneLoaderProcessInfo.FileName = runInfo.FileName;
            sceneLoaderProcessInfo.Arguments = runInfo.Arguments;

            using (Process sceneLoaderProcess = Process.Start(sceneLoaderProcessInfo))
            {
                while (!watchDog.CancellationPending)
                {
                    // Each wait lasts at most WaitForCompletionInterval milliseconds, so
                    // cancellation is noticed within about one interval; an interval of zero only
                    // polls.
                    if (sceneLoaderProcess.WaitForExit(runInfo.WaitForCompletionInterval))
                    {
                        return true;
                    }

                    if (watchDog.CancellationPending)
                    {
                        sceneLoaderProcess.Kill();
                        return false;
                    }
                }
            }

            return false;
        }
    }
}
