/*
 * Mirrors UpdateEmployerRequest field for field; Cei is nullable, while DocumentationType and
 * NationalIdentity default to zero if never set.
 */
namespace ZenneLia.Communicators.InnerRep671.Response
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
