/*
 * Maps a certificate mode to a public key string taken from ApiKeys.
 */
namespace Launcher.Networking
{
    public static class ApiExtensions
    {
        public static string ToPublicKey(this ApiDefines.CertType certType)
        {
            switch(certType)
            {
                case ApiDefines.CertType.PassWithPublicKey:
                    // Only the first entry of the PublicKeys array is used here.
                    return implement.Networking.ApiKeys.PublicKeys[0];
                case ApiDefines.CertType.PassWithPublicKeyAkamai:
                    return implement.Networking.ApiKeys.PublicKeyAkamai;
                // None, and any value cast into the enum without a name, yields an empty string.
                default:
                    return string.Empty;
            }
        }
    }
}
