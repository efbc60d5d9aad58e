/*
 * Lets a caller start a task without awaiting it. The async void method awaits the task and logs
 * any exception with an empty message instead of letting it escape.
 */
using QuareFen.Core.Contracts.Interfaces;
using System.Threading.Tasks;

namespace QuareFen.Configuration
{
    internal static class TaskExtensions
    {
        public static async void Forget(this Task task, ILogger logger)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                logger.LogError(string.Empty, e);
            }
        }
    }
}
