/*
 * Exception type holding just the message passed to its constructor.
 */
namespace ZenneLia.Utils.Exceptions;

public class MachineRuntimeException : Exception
{
    public MachineRuntimeException(string error) : base(error)
    {
        
    }   
}
