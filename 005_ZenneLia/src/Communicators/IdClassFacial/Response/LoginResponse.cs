/*
 * Login result holding just the session string.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class LoginResponse {
	public string session { get; set; }
}
