/*
 * Tests the signed envelope: a payload opens to the same bytes and the signing key's kid. A
 * swapped payload, or a kid that is not in the key list, is refused, and signing refuses a kid
 * without the required prefix.
 */
using implement.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace implement.Tests
{
    public class SchemeSignatureTests
    {
        [Fact]
        public void SignedPayloadOpensOnlyUnchangedAndWithItsKid()
        {
            string keyJson = TestSupport.NewKeyJson();
            byte[] payload = TestSupport.Utf8.GetBytes("{\"type\":\"x\"}");
            Assert.True(SchemeSignature.TrySign(payload, keyJson, out byte[] envelope, out SigningPublicKey publicKey, out string error), error);

            // The public key returned by TrySign opens the envelope and reports the kid carried
            // inside it.
            Assert.True(SchemeSignature.TryOpen(envelope, new[] { publicKey }, out byte[] opened, out string kid, out string reason), reason);
            Assert.Equal(payload, opened);
            Assert.Equal(SchemeSignature.KidPrefix + "test", kid);

            JObject changed = JObject.Parse(TestSupport.Utf8.GetString(envelope));
            // Replacing the base64 payload in the envelope JSON leaves a signature made over the
            // old bytes.
            changed["payload"] = System.Convert.ToBase64String(TestSupport.Utf8.GetBytes("{\"type\":\"y\"}"));
            Assert.False(SchemeSignature.TryOpen(TestSupport.Utf8.GetBytes(changed.ToString()), new[] { publicKey }, out opened, out kid, out reason));
            Assert.StartsWith("signature mismatch", reason);

            // The modulus and exponent are the same but the kid differs; lookup goes by kid, so no
            // key is found.
            var otherKey = new SigningPublicKey(SchemeSignature.KidPrefix + "other", publicKey.ModulusB64, publicKey.ExponentB64);
            Assert.False(SchemeSignature.TryOpen(envelope, new[] { otherKey }, out opened, out kid, out reason));
            Assert.StartsWith("unknown kid", reason);
        }

        [Fact]
        public void SignRefusesKidWithoutPrefix()
        {
            Assert.False(SchemeSignature.TrySign(new byte[] { 1 }, TestSupport.NewKeyJson("other-kid"), out _, out _, out string error));
            Assert.StartsWith("kid must start with", error);
        }
    }
}
