/*
 * Paper status code, whether it is zero, and the message for it.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Response
{
    public class MachinePaperStatusResponse
    {
        public int Status { get; set; }
        public bool IsOk { get; set; }
        public string StatusMessage { get; set; } = "";
    }
}
