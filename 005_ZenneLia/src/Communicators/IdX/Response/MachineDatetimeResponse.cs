/*
 * Holds a date and time split into separate integer parts, from day through second, with no
 * validation.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class MachineDatetimeResponse
    {
        public int day { get; set; }

        public int month { get; set; }

        public int year { get; set; }

        public int hour { get; set; }

        public int minute { get; set; }

        public int second { get; set; }
    }
}
