/*
 * Same shape as the biometrics removal request: a nullable list of 64-bit numbers.
 */
namespace ZenneLia.Communicators.InnerRep.Request
{
    public class RemoveEmployeeRequest
    {
        public List<Int64>? Employees { get; set; }
    }
}
