/*
 * Start and end are nullable DateTime, unlike the object-typed request fields.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class MachineDstResponse
{
    public DateTime? StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
}
