/*
 * Checks that a config CSV with a trailing signature line is accepted only when type, content hash
 * and line layout all match. On success the plain CSV comes back without the signature line.
 */
using System;
using implement.Security;
using Xunit;

namespace implement.Tests
{
    public class ConfigSignatureTests
    {
        private const string Csv = "key,value\r\nretry,3";

        [Fact]
        public void AcceptReturnsPlainCsvOfSignedConfig()
        {
            string keyJson = TestSupport.NewKeyJson();
            var keys = new[] { SchemePublisher.ReadPublicKey(keyJson) };
            string signed = Signed(Csv, ConfigSignature.PayloadType, keyJson);
            // A leading byte order mark is tolerated. The returned csv equals the original text
            // with the sig line stripped.
            Assert.True(ConfigSignature.TryAccept("\uFEFF" + signed, "alrano", "live", keys, out string csv, out string reason), reason);
            Assert.Equal(Csv, csv);

            Assert.False(ConfigSignature.TryAccept(Csv, "alrano", "live", keys, out csv, out reason));
            Assert.Equal("unsigned config", reason);
            // Editing a value after signing changes the CSV hash that the envelope records.
            Assert.False(ConfigSignature.TryAccept(signed.Replace("retry,3", "retry,4"), "alrano", "live", keys, out csv, out reason));
            Assert.Equal("csv sha256 mismatch", reason);
            // An envelope of the scheme type is refused even though its signature is valid.
            Assert.False(ConfigSignature.TryAccept(Signed(Csv, SchemeSignature.Type, keyJson), "alrano", "live", keys, out csv, out reason));
            Assert.Equal("type", reason);
            // Nothing may follow the signature line.
            Assert.False(ConfigSignature.TryAccept(signed + "\r\nmore,\"1\"", "alrano", "live", keys, out csv, out reason));
            Assert.Equal("lines after sig line", reason);
        }

        private static string Signed(string csv, string type, string keyJson)
        {
            byte[] envelope = TestSupport.Sign(new
            {
                type, brand = "alrano", site = "live", publishIndex = 1800000000L,
                csvSha256 = SchemeSignature.Sha256Hex(TestSupport.Utf8.GetBytes(csv))
            }, keyJson);
            // The sig line is appended directly to the csv: the prefix, then the base64 envelope,
            // then a closing quote.
            return csv + ConfigSignature.SigLinePrefix + Convert.ToBase64String(envelope) + "\"";
        }
    }
}
