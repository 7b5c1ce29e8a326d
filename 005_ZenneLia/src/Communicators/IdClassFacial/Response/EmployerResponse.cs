/*
 * Has the same fields as the request-side EmployerCompany but is declared separately in the
 * Response namespace, so the two are distinct types.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class EmployerResponse {
	public EmployerCompany company { get; set; }
}

public class EmployerCompany {
	public string name { get; set; }
	public string address { get; set; }
	public int tipo_doc { get; set; }
	public long cpf_cnpj { get; set; }
	public long cei { get; set; }
	public long cpf { get; set; }
}
