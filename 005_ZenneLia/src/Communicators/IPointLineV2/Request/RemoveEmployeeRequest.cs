/*
 * Carries the employee strings to remove; the list has no initializer, so it is null until
 * assigned.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IPointLineV2.Request
{
    public class RemoveEmployeeRequest
    {
        public List<string> Employees { get; set; }
    }
}
