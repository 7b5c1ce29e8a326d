/*
 * Carries the numeric identifiers of the employees to remove and has no logic.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX.Request
{
    public class RemoveEmployeeRequest
    {
        public List<long> employees {get;set;}
    }
}
