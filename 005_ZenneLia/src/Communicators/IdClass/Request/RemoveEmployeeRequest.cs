/*
 * Request shape holding a list of long values in users.
 */
namespace ZenneLia.Communicators.IdClass.Request
{
    public class RemoveEmployeeRequest
    {
        public List<long> users { get; set; }
    }
}
