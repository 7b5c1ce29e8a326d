using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Utils.Tasks;

internal static class Repeat
{
    /// <summary>
    /// Waits one interval before the first run; each run starts only after the previous one
    /// returns, so runs never overlap.
    /// </summary>
    public static Task Interval(
        TimeSpan pollInterval,
        Action action, CancellationToken token)
    {
        // We don't use Observable.Interval:
        // If we block, the values start bunching up behind each other.
        return Task.Factory.StartNew(
            () =>
            {
                // An exception thrown by the action ends the loop and faults the returned task.
                for (; ; )
                {
                    if (token.WaitCancellationRequested(pollInterval))
                        break;

                    action();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
}
