/*
 * Has the same fields as the employer update request; cei is nullable and may be absent.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class EmployerResponse
    {
        public string name {get;set;}

        public string address { get; set; }

        public int documentationType { get; set; }

        public long nationalIdentity { get; set; }

        public long? cei { get; set; }
    }
}
