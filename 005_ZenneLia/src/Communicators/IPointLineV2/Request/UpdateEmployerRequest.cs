/*
 * Request body with the same fields as EmployerResponse; only Cei is nullable, so NationalIdentity
 * is 0 when unset.
 */
namespace ZenneLia.Communicators.IPointLineV2.Request
{
    public class UpdateEmployerRequest
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int DocumentationType { get; set; }
        public long NationalIdentity { get; set; }
        public long? Cei { get; set; }
    }
}
