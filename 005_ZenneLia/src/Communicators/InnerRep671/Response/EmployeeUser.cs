/*
 * Describes one employee as read back, with every field a string and at most two templates, each
 * in its own field rather than a list.
 */
namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class EmployeeUser
    {
        public string Pis { get; set; }
        public string Cpf { get; set; }
        public string Name { get; set; }
        public string Rfid { get; set; }
        public string Bars { get; set; }

        public string Code { get; set; }
        public string Password { get; set; }
        public string Template1 { get; set; }
        public string Template2 { get; set; }
    }
}
