// Stand-in for the Windows CNG class RSACng, compiled in on non-Windows builds only: Mono's RSACng
// throws NotImplementedException. Each member hands on to an RSA.Create() instance.
namespace System.Security.Cryptography
{
    public sealed class RSACng : IDisposable
    {
        private readonly RSA _rsa = RSA.Create();

        public void ImportParameters(RSAParameters parameters)
        {
            _rsa.ImportParameters(parameters);
        }

        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return _rsa.SignData(data, hashAlgorithm, padding);
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return _rsa.VerifyData(data, signature, hashAlgorithm, padding);
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }
}
