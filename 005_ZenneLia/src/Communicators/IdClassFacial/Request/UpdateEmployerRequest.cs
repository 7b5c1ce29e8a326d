/*
 * Request body wrapping an EmployerCompany with name, address, document type and numeric
 * identifiers.
 */
namespace ZenneLia.Communicators.IdClassFacial.Request;

public class UpdateEmployerRequest {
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
