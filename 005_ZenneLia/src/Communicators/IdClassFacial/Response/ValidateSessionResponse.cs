/*
 * Session check reply holding a single bool.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class ValidateSessionResponse {
	public bool session_is_valid { get; set; }
}
