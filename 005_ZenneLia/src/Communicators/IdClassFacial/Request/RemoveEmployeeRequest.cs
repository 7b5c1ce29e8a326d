/*
 * Request body that lists the employees to remove as long identifiers in users.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdClassFacial.Request;

public class RemoveEmployeeRequest {
	public List<long> users { get; set; }
}
