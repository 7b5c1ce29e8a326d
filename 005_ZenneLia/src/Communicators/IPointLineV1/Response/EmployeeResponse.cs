/*
 * Pairs Count with an Employees list that starts empty rather than null.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class EmployeeResponse
{
    public int Count { get; set; }
    public List<EmployeeUser> Employees { get; set; } = new();
}
