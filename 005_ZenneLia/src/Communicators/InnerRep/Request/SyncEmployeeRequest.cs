/*
 * Wraps a list of employee records, where every identifier, including Pis and Cpf, is a string.
 */
namespace ZenneLia.Communicators.InnerRep.Request
{
    public class SyncEmployeeRequest
    {
        public List<EmployeeToAdd> Employees { get; set; }
    }

    public class EmployeeToAdd
    {
        public string Pis { get; set; }
        public string Cpf { get; set; }
        public string Name { get; set; }
        public string Rfid { get; set; }
        public string Bars { get; set; }
        public string Code { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Templates form an open list here, while EmployeeUser in the response holds just two
        /// template fields.
        /// </summary>
        public List<string> Templates { get; set; }
    }


}
