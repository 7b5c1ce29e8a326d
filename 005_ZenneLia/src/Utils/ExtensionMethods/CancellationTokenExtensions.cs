/*
 * Blocks the calling thread until cancellation or timeout, returning true only when cancellation
 * came first.
 */
namespace ZenneLia.Utils.ExtensionMethods;

internal static class CancellationTokenExtensions
{
    public static bool WaitCancellationRequested(this CancellationToken token, TimeSpan timeout)
    {
        return token.WaitHandle.WaitOne(timeout);
    }
}
