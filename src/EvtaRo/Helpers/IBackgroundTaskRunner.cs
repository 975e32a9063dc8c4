/*
 * Lets callers start work in the background and await its completion.
 */
using System.Threading.Tasks;

namespace EvtaRo.Helpers
{
    public interface IBackgroundTaskRunner
    {
        Task Run(System.Action work);
    }
}
