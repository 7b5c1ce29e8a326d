/*
 * AFD lines read from a clock, plus the NSR of the last line.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Response
{
    public class GetAfdResponse
    {
        public int LastNsr { get; set; }
        public List<string> Items { get; set; }
    }
}
