/*
 * Response holding an employee count and records; Employees starts as an empty list rather than
 * null.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IPointLineV2.Response
{
    public class EmployeeResponse
    {
        public int Count { get; set; }
        public List<EmployeeUser> Employees { get; set; } = new();
    }

    public class EmployeeUser
    {
        public string Pis { get; set; }
        public string Name { get; set; }
        public string Rfid { get; set; }
        /// <summary>
        /// Code, Password and Admin are nullable, so a record may lack any of them, unlike Pis and
        /// Name.
        /// </summary>
        public int? Code { get; set; }
        public int? Password { get; set; }
        public bool? Admin { get; set; }
    }
}
