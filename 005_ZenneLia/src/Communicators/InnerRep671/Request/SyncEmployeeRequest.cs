/*
 * Wraps the EmployeeToAdd entries sent together in one sync request.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.InnerRep671.Request
{
    public class SyncEmployeeRequest
    {
        public List<EmployeeToAdd> Employees { get; set; }
    }
}
