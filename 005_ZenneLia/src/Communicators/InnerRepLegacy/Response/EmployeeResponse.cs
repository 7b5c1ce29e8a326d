/*
 * Employee list read from a legacy clock. Count is set to the list's size after filling, and each
 * EmployeeUser holds its six fields as text.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Response
{
    public class EmployeeResponse
    {
        public int Count { get; set; }
        public List<EmployeeUser> Employees { get; set; } = new List<EmployeeUser>();
    }

    public class EmployeeUser
    {
        public string? Pis { get; set; }
        public string? Name { get; set; }
        public string? Rfid { get; set; }
        public string? Bars { get; set; }
        public string? Code { get; set; }
        public string? Password { get; set; }
    }
}
