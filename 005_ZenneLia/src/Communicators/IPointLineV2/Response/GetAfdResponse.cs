/*
 * Response pairing an int LastNsr with item strings; Items has no initializer, so it is null until
 * set.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IPointLineV2.Response
{
    public class GetAfdResponse
    {
        public int LastNsr { get; set; }
        public List<string> Items { get; set; }
    }
}
