/*
 * Response with the same fields as UpdateEmployerRequest; Cei is its only nullable number.
 */
namespace ZenneLia.Communicators.IPointLineV2.Response
{
    public class EmployerResponse
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int DocumentationType { get; set; }
        public long NationalIdentity { get; set; }
        public long? Cei { get; set; }
    }
}
