// Stand-in for the host program's fire-and-forget extension for tasks (Task.Forget); it observes a fault so it is not rethrown.
namespace DentalConfig.Utils
{
    public static class TaskExtensions
    {
        public static void Forget(this System.Threading.Tasks.Task task, string description)
        {
            task.ContinueWith(t => { var unused = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
