/*
 * Request body listing the employees to add; the list has no initializer, so it is null until
 * assigned.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IPointLineV2.Request
{
    public class SyncEmployeeRequest
    {
        public List<EmployeeToAdd> Employees { get; set; }
    }

    public class EmployeeToAdd
    {
        public string Pis { get; set; }
        public string Name { get; set; }
        public string Bars { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Code and Password are strings here, while EmployeeUser holds them as nullable ints.
        /// </summary>
        public string Password { get; set; }
        public bool Admin { get; set; }

    }
}
