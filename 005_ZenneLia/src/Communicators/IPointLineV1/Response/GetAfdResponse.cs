/*
 * Pairs the int LastNsr with a nullable list of string Items.
 */
namespace ZenneLia.Communicators.IPointLineV1.Response;

public class GetAfdResponse
{
    public int LastNsr { get; set; }
    public List<string>? Items { get; set; }
}
