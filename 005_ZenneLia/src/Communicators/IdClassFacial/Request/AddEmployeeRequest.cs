/*
 * Request body for adding employees to a facial device: a users list of EmployeeToAdd entries with
 * identifiers, credentials, an admin flag and optional image data.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdClassFacial.Request;

public class AddEmployeeRequest {
	public List<EmployeeToAdd> users { get; set; }
}

public class EmployeeToAdd {
	public long pis { get; set; }
	public long cpf { get; set; }
	public string name { get; set; }
	public long rfid { get; set; }
	/// <summary>
	/// bars and password start as empty strings, while name and image start null.
	/// </summary>
	public string bars { get; set; } = "";
	public long code { get; set; }
	public string password { get; set; } = "";
	public bool admin { get; set; }
	public int? image_timestamp  { get; set; }
	public string image { get; set; }
}
