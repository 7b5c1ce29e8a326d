/*
 * Payload shape holding a list of employee records to add, each with numeric identifiers, name,
 * bar string, password, admin flag and templates.
 */
namespace ZenneLia.Communicators.IdClass.Request
{
    public class AddEmployeeRequest
    {
        public List<EmployeeToAdd> users { get; set; }
    }

    public class EmployeeToAdd
    {
        public long pis { get; set; }
        public long cpf { get; set; }
        public string name { get; set; }
        public long rfid { get; set; }
        public string bars { get; set; } = "";
        public long code { get; set; }
        public string password { get; set; } = "";
        public bool admin { get; set; }
        /// <summary>
        /// Starts as an empty list, so a record built without templates still has a non-null list.
        /// </summary>
        public List<string> templates { get; set; } = new List<string>();
    }
}
