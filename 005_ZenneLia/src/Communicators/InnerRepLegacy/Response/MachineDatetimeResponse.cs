/*
 * Date and time read from a clock or sent to it.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Response
{
    public class MachineDatetimeResponse
    {
        public DateTime DateTime { get; set; }
    }
}
