/*
 * Holds a batch of employee updates; each entry repeats the add-request fields and adds a
 * remove_templates flag.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX.Request
{
    public class UpdateEmployeeRequest
    {
        public List<EmployeeToUpdate> employees { get; set; }
    }

    public class EmployeeToUpdate
    {
        public long pis { get; set; }

        public string name { get; set; }

        public long rfid { get; set; }

        /// <summary>
        /// bars, password and templates default to empty rather than null; pis, rfid and code
        /// default to zero.
        /// </summary>
        public string bars { get; set; } = "";

        public long code { get; set; }

        public string password { get; set; } = "";

        public bool admin { get; set; }

        public List<string> templates { get; set; } = new List<string>();

        public bool remove_templates { get; set; }
    }
}
