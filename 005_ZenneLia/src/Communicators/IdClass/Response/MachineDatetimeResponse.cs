/*
 * Date and time split into separate integer fields plus a timezone string; nothing here checks
 * their ranges.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class MachineDatetimeResponse
    {
        public int day { get; set; }
        public int month { get; set; }
        public int year { get; set; }
        public int hour { get; set; }
        public int minute { get; set; }
        public int second { get; set; }
        public string timezone { get; set; }
    }
}
