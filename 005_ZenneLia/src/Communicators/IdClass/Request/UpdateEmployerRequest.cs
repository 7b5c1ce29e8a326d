/*
 * Request wrapping one EmployerCompany. This type is separate from the EmployerCompany in the
 * Response namespace, although both have the same fields.
 */
namespace ZenneLia.Communicators.IdClass.Request
{

    public class UpdateEmployerRequest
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
