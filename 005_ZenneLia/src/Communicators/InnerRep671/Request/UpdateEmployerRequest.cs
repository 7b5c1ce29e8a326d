/*
 * Carries employer fields for an update; only Cei is nullable, so the other numbers default to
 * zero if never set.
 */
namespace ZenneLia.Communicators.InnerRep671.Request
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
