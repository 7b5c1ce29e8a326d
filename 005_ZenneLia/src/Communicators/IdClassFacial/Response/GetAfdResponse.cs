/*
 * AFD read result: the last NSR as an integer plus the records as a list of strings.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdClassFacial.Response;

public class GetAfdResponse {
	public int lastNsr { get; set; }
	public List<string> items { get; set; }
}
