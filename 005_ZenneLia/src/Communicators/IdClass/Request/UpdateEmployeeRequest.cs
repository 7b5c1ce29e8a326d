/*
 * Payload shape listing employee records to update. Each record has the same fields as
 * EmployeeToAdd, plus an optional new_pis and a remove_templates flag.
 */
namespace ZenneLia.Communicators.IdClass.Request
{
    public class UpdateEmployeeRequest
    {
        public List<EmployeeToUpdate> users { get; set; }
    }

    public class EmployeeToUpdate
    {
        public long pis { get; set; }
        /// <summary>
        /// Nullable, unlike pis, so a record can carry no replacement value at all.
        /// </summary>
        public long? new_pis { get; set; }
        public long cpf { get; set; }
        public string name { get; set; }
        public long rfid { get; set; }
        public string bars { get; set; } = "";
        public long code { get; set; }
        public string password { get; set; } = "";
        public bool admin { get; set; }
        public bool remove_templates { get; set; }
        public List<string> templates { get; set; } = new List<string>();
    }
}
