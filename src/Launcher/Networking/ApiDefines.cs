/*
 * Lists the certificate modes that ToPublicKey turns into a public key string.
 */
namespace Launcher.Networking
{
    public static class ApiDefines
    {
        public enum CertType
        {
            None,
            PassWithPublicKey,
            PassWithPublicKeyAkamai
        }
    }
}
