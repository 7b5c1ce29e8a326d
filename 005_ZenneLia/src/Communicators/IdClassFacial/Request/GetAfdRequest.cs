/*
 * Request body carrying the integer starting NSR under the snake_case name initial_nsr.
 */
namespace ZenneLia.Communicators.IdClassFacial.Request;

public class GetAfdRequest {
	public int initial_nsr { get; set; }
}
