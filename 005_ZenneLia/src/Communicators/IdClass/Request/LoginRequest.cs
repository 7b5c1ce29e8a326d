/*
 * Request shape with login and password strings and no defaults.
 */
namespace ZenneLia.Communicators.IdClass.Request
{
    public class LoginRequest
    {
        public string login { get; set; }
        public string password { get; set; }
    }
}
