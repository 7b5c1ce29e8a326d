/*
 * Exception type that carries only the message it is constructed with.
 */
namespace ZenneLia.Utils.Exceptions;

public class RetryableErrorException : Exception
{
    public RetryableErrorException(string error) : base(error)
    {
        
    }
}
