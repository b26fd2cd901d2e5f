/*
 * Holds the private key and parameter names for signature, version and request time.
 */
namespace ZALRAZO.Models.Inbound.Http
{
    public record HttpDecryptMiddlewareDto : MiddlewareBaseDto
    {
        public string SignParamName { get; set; }
        public string PrivateKey { get; set; }
        public string VersionParamName { get; set; }
        public string RequestTimeParamName { get; set; }
    }
}
