/*
 * Response wrapping one EmployerCompany. This EmployerCompany is a distinct type from the Request
 * one with the same fields.
 */
namespace ZenneLia.Communicators.IdClass.Response
{

    public class EmployerResponse
    {
        public EmployerCompany company { get; set; }

    }

    public class EmployerCompany
    {
        public string name { get; set; }
        public string address { get; set; }
        public int tipo_doc { get; set; }
        public long cpf_cnpj { get; set; }
        public long cei { get; set; }
        public long cpf { get; set; }
    }
}
