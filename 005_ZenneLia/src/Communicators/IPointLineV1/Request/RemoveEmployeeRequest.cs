/*
 * Wraps one nullable list of strings under Employees, which may stay null.
 */
namespace ZenneLia.Communicators.IPointLineV1.Request;

public class RemoveEmployeeRequest
{
    public List<string>? Employees { get; set; }
}
