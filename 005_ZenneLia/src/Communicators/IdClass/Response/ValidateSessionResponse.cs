/*
 * Response carrying one boolean, session_is_valid.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class ValidateSessionResponse
    {
        public bool session_is_valid { get; set; }
    }
}
