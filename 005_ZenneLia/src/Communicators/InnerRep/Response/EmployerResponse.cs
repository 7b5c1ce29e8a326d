/*
 * Employer data read back, with the same fields and types as UpdateEmployerRequest, where Cei may
 * be null.
 */
namespace ZenneLia.Communicators.InnerRep.Response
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
