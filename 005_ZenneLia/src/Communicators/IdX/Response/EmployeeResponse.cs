/*
 * Holds an employee listing: a count plus entries with identifiers, a name, a password, an admin
 * flag, templates and a template total.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX.Response
{
    public class EmployeeResponse
    {
        public int count { get; set; }

        public List<EmployeeUser> employees { get; set; } = new List<EmployeeUser>();
    }

    public class EmployeeUser
    {
        public long pis { get; set; }

        public string name { get; set; }

        public long rfid { get; set; }

        public string bars { get; set; }

        public long code { get; set; }

        public string password { get; set; }

        public bool admin { get; set; }

        /// <summary>
        /// Unlike the request classes, this list has no default and starts null.
        /// </summary>
        public List<string> templates { get; set; }

        public int totalTemplates { get; set; }
    }
}
