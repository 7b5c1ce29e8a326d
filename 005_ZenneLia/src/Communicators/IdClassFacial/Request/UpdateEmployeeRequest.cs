/*
 * Request body for updating employees: a users list of EmployeeToUpdate entries, each pairing the
 * current pis with optional changes.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdClassFacial.Request;

public class UpdateEmployeeRequest {
	public List<EmployeeToUpdate> users { get; set; }
}

public class EmployeeToUpdate {
	public long pis { get; set; }
	/// <summary>
	/// pis is required, while new_pis is nullable and may stay unset.
	/// </summary>
	public long? new_pis { get; set; }
	public long cpf { get; set; }
	public string name { get; set; }
	public long rfid { get; set; }
	public string bars { get; set; } = "";
	public long code { get; set; }
	public string password { get; set; } = "";
	public bool admin { get; set; }
	/// <summary>
	/// remove_faces is a plain bool alongside the optional image fields, so every update carries a
	/// true or false value for it.
	/// </summary>
	public bool remove_faces { get; set; }
	public int? image_timestamp  { get; set; }
	public string image { get; set; }
}
