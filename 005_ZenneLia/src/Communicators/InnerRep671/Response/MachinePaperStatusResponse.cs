/*
 * Carries a numeric Status, its message and an IsOk flag; StatusMessage starts empty rather than
 * null.
 */
namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class MachinePaperStatusResponse
    {
        public int Status { get; set; }
        public string StatusMessage { get; set; } = "";
        public bool IsOk { get; set; }
    }
}
