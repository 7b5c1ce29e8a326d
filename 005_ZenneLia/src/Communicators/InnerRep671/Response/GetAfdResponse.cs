/*
 * Carries a list of string items together with an int LastNsr.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class GetAfdResponse
    {
        public int LastNsr { get; set; }
        public List<string> Items { get; set; }
    }
}
