/*
 * One employee record; unlike EmployeeToAdd, Code and Password are nullable ints, Admin is
 * nullable, and Rfid appears instead of Bars.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class EmployeeUser
{
    public string? Pis { get; set; }
    public string? Name { get; set; }
    public string? Rfid { get; set; }
    public int? Code { get; set; }
    public int? Password { get; set; }
    public bool? Admin { get; set; }
}
