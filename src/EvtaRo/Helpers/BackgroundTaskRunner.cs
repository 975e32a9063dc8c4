/*
 * Runs the given delegate on the thread pool through Task.Run and returns that task.
 */
using System.Threading.Tasks;

namespace EvtaRo.Helpers
{
    public class BackgroundTaskRunner : IBackgroundTaskRunner
    {
        public Task Run(System.Action work) => Task.Run(work);
    }
}
