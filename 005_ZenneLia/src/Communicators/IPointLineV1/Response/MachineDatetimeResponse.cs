/*
 * Holds one non-nullable DateTime, which is DateTime.MinValue when unset.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class MachineDatetimeResponse
{
    public DateTime DateTime { get; set; }
}
