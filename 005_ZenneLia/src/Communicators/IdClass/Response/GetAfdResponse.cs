/*
 * Response with a lastNsr integer and a list of item strings.
 */
namespace ZenneLia.Communicators.IdClass.Response;

public class GetAfdResponse
{
    public int lastNsr { get; set; }
    public List<string> items { get; set; }
}
