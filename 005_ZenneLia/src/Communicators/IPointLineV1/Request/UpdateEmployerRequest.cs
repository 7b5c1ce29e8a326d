/*
 * Employer fields in the same shape as EmployerResponse; among the numeric fields only Cei may be
 * null.
 */
namespace ZenneLia.Communicators.IPointLineV1.Request;

public class UpdateEmployerRequest
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public int DocumentationType { get; set; }
    public long NationalIdentity { get; set; }
    public long? Cei { get; set; }
}
