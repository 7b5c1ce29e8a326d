/*
 * Carries the employer name, the address, a numeric document type and an identity number.
 */
namespace ZenneLia.Communicators.IdX.Request
{
    public class UpdateEmployerRequest
    {
        public string name { get; set; }

        public string address { get; set; }

        public int documentationType { get; set; }

        public long nationalIdentity { get; set; }

        /// <summary>
        /// Nullable, so it may be left absent.
        /// </summary>
        public long? cei { get; set; }
    }
}
