namespace ZenneLia.Utils.ExtensionMethods;

public static class DelayExtensions
{
    /// <summary>
    /// Awaits the task and swallows only cancellation, so a cancelled delay completes normally;
    /// other exceptions still propagate.
    /// </summary>
    public static async Task SafeDelay(this Task source)
    {
        try
        {
            await source;
        }
        catch (TaskCanceledException _)
        {
            // This is safe to ignore: The task has already been canceled
        }
    }
}
