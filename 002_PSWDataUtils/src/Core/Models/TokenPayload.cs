/*
 * JSON shape of a token's licenseId and licenseName claims, for deserialization.
 */
namespace PSWCore.Models
{
    public class TokenPayload
    {
        public string licenseId { get; set; }
        public string licenseName { get; set; }
    }
}
