/*
 * Response shape with a count and a list of user records. No property has a default, so bars,
 * password and templates stay null unless set.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class EmployeeResponse
    {
        public int count { get; set; }
        /// <summary>
        /// count is a separate value; nothing here keeps it equal to users.Count.
        /// </summary>
        public List<EmployeeUser> users { get; set; }
    }

    public class EmployeeUser
    {
        public long pis { get; set; }
        public long cpf { get; set; }
        public string name { get; set; }
        public long rfid { get; set; }
        public string bars { get; set; }
        public long code { get; set; }
        public string password { get; set; }
        public bool admin { get; set; }
        public List<string> templates { get; set; }
    }
}
