/*
 * Employer data to send, matching EmployerResponse field for field, with Cei as an optional
 * nullable long.
 */
namespace ZenneLia.Communicators.InnerRep.Request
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
