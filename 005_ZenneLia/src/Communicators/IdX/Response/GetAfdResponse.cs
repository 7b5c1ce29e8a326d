/*
 * Holds a lastNsr number together with a list of string items.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX.Response
{
    public class GetAfdResponse
    {
        public int lastNsr { get; set; }

        public List<string> items { get; set; }
    }
}
