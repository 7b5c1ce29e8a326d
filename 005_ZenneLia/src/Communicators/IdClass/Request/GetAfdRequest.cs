/*
 * Request shape holding one integer, initial_nsr.
 */
namespace ZenneLia.Communicators.IdClass.Request;

public class GetAfdRequest
{
    public int initial_nsr { get; set; }
}
