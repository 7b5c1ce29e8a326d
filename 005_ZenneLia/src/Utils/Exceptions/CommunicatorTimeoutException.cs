/*
 * Exception type that carries only the message given to its constructor.
 */
namespace ZenneLia.Utils.Exceptions;

public class CommunicatorTimeoutException : Exception
{
    public CommunicatorTimeoutException(string error) : base(error)
    {
        
    }
}
