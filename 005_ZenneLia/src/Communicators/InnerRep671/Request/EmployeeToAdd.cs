/*
 * Describes one employee to send in a sync request, with every identifier and credential carried
 * as a string.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.InnerRep671.Request
{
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
        /// A list here, while EmployeeUser keeps Template1 and Template2 as separate fields.
        /// </summary>
        public List<string> Templates { get; set; }
    }
}
