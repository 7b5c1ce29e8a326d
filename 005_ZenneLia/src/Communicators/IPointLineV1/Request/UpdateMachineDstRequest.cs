/*
 * Both bounds are typed object, so any value fits, including null.
 */
namespace ZenneLia.Communicators.IPointLineV1.Request;

public class UpdateMachineDstRequest
{
    public object? StartDateTime { get; set; }
    public object? EndDateTime { get; set; }
}
