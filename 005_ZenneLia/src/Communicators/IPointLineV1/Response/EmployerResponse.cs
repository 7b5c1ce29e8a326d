/*
 * Employer data in the same shape as UpdateEmployerRequest; Name, Address and Cei may be null.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class EmployerResponse
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public int DocumentationType { get; set; }
    public long NationalIdentity { get; set; }
    public long? Cei { get; set; }
}
