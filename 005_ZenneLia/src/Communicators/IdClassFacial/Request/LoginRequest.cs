/*
 * Credentials body with login and password strings, both null until set.
 */
namespace ZenneLia.Communicators.IdClassFacial.Request;

public class LoginRequest {
	public string login { get; set; }
	public string password { get; set; }
}
