/*
 * Pairs a Count with an employee list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class EmployeeResponse
    {
        public int Count { get; set; }
        public List<EmployeeUser> Employees { get; set; } = new();
    }
}
