/*
 * Employee read result: a count plus a users list of EmployeeUser entries with identifiers,
 * credentials, admin and face flags, and optional image data.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdClassFacial.Response;

public class EmployeeResponse {
	public int count { get; set; }
	public List<EmployeeUser> users { get; set; }
}

public class EmployeeUser {
	public long pis { get; set; }
	public long cpf { get; set; }
	public string name { get; set; }
	public long rfid { get; set; }
	public string bars { get; set; }
	public long code { get; set; }
	public string password { get; set; }
	public bool admin { get; set; }
	/// <summary>
	/// face is a bool kept apart from the image string, which may stay null when no image is
	/// returned.
	/// </summary>
	public bool face { get; set; }
	public int? image_timestamp  { get; set; }
	public string image { get; set; }
}
