/*
 * Response shape carrying a single session string.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class LoginResponse
    {
        public string session { get; set; }
    }
}
