/*
 * Defines the signed envelope and payload formats and the RS256 operations on them. TrySign parses
 * an RSA private key from JSON, checks its kid prefix and size, signs the given payload bytes and
 * wraps them with the signature in an indented JSON envelope. TryOpen reverses this: it bounds the
 * envelope size, parses it, picks the allowed key with the same kid and verifies the signature
 * before returning the payload bytes. The hashing helpers produce the lowercase sha256 and
 * uppercase sha1 hex forms that the verifier and publisher compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using implement.JsonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace implement.Security
{
    /// <summary>
    /// This is the on-disk form of scheme.sig and of the config signature line. Payload and sig are
    /// base64, so the signed bytes pass through JSON unchanged.
    /// </summary>
    [Serializable]
    public class SignedEnvelope
    {
        public string alg { get; set; }
        public string kid { get; set; }
        public string payload { get; set; }
        public string sig { get; set; }
    }

    [Serializable]
    public class SignedFileRef
    {
        public string name { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    /// <summary>
    /// The verifier checks these fields: scope (brand, site), pathHash as the uppercase SHA-1 of
    /// scheme.json, publishIndex as a positive ordering value, and the size and sha256 of
    /// scheme.json and of each package.
    /// </summary>
    [Serializable]
    public class SchemeSigPayload
    {
        public string type { get; set; }
        public string brand { get; set; }
        public string site { get; set; }
        public string pathHash { get; set; }
        public string version { get; set; }
        public long publishIndex { get; set; }
        public SignedFileRef scheme { get; set; }
        public List<SchemePackageInfo> packages { get; set; } = new List<SchemePackageInfo>();
    }

    /// <summary>
    /// RS256 (RSASSA-PKCS1-v1_5 / SHA-256) の署名と検証、sha256 / sha1 の 16 進表記。
    /// </summary>
    public static class SchemeSignature
    {
        public const string Alg = "RS256";
        public const string SchemeFileName = "scheme.json";
        public const string SigFileName = "scheme.sig";
        public const string Type = "pclauncher_scheme";
        public const string KidPrefix = "alrano-pclauncher-";

        /// <summary>256 KB で読み込みを切る。</summary>
        public const int MaxSigFileBytes = 256 * 1024;
        /// <summary>scheme 単体の絶対上限。</summary>
        public const int MaxSchemeBytes = 32 * 1024 * 1024;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static byte[] SerializePayload(object payload)
        {
            // プロパティの宣言順のまま改行なしで直列化する。
            return Utf8.GetBytes(JsonConvert.SerializeObject(payload, Formatting.None));
        }

        /// <summary>作者側: 固定バイト列に署名して envelope を作る。</summary>
        public static bool TrySign(byte[] payload, string privateKeyJson, out byte[] envelope,
            out SigningPublicKey publicKey, out string error)
        {
            envelope = null; publicKey = null; error = null;
            if (payload == null || payload.Length == 0) { error = "empty payload"; return false; }
            JObject key;
            string kid;
            RSAParameters priv;
            try
            {
                key = JObject.Parse(privateKeyJson);
                kid = (string)key["kid"];
                // B64 returns null for a missing or empty field, so an absent component reaches
                // ImportParameters, fails there, and is reported by the catch below as sign
                // failed.
                priv = new RSAParameters
                {
                    Modulus = B64(key, "n"), Exponent = B64(key, "e"), D = B64(key, "d"),
                    P = B64(key, "p"), Q = B64(key, "q"), DP = B64(key, "dp"), DQ = B64(key, "dq"),
                    InverseQ = B64(key, "inverseQ")
                };
            }
            catch (Exception ex)
            { error = "private key parse failed: " + ex.GetType().Name; return false; }
            if (string.IsNullOrEmpty(kid) || !kid.StartsWith(KidPrefix, StringComparison.Ordinal))
            { error = "kid must start with " + KidPrefix; return false; }
            // Modulus length in bytes times 8 gives bits: a 256-byte modulus is 2048 bits and
            // passes, while 128 bytes gives 1024 and is refused.
            if (priv.Modulus == null || priv.Modulus.Length * 8 < 2048)
            { error = "RSA-2048 or larger required"; return false; }

            try
            {
                using (RSACng rsa = new RSACng())
                {
                    rsa.ImportParameters(priv);
                    byte[] sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var env = new SignedEnvelope
                    {
                        alg = Alg, kid = kid,
                        payload = Convert.ToBase64String(payload),
                        sig = Convert.ToBase64String(sig)
                    };
                    envelope = Utf8.GetBytes(JsonConvert.SerializeObject(env, Formatting.Indented));
                    // The returned public key is built from the same modulus and exponent, so the
                    // publisher can self-verify without a separate public key file.
                    publicKey = new SigningPublicKey(kid, Convert.ToBase64String(priv.Modulus), Convert.ToBase64String(priv.Exponent));
                    return true;
                }
            }
            catch (Exception ex)
            { error = "sign failed: " + ex.GetType().Name; return false; }
        }

        /// <summary>
        /// allowedKeys に kid が一致する鍵があるときだけ署名を検証し、payload を返す。
        /// </summary>
        public static bool TryOpen(byte[] envelopeBytes, IList<SigningPublicKey> allowedKeys,
            out byte[] payload, out string kid, out string reason)
        {
            payload = null; kid = null; reason = null;
            try
            {
                // The size bound is checked before any parsing; null, empty or oversized input
                // fails with the size in reason.
                if (envelopeBytes == null || envelopeBytes.Length == 0 || envelopeBytes.Length > MaxSigFileBytes)
                { reason = "sig size " + (envelopeBytes == null ? 0 : envelopeBytes.Length); return false; }
                SignedEnvelope env;
                try { env = JsonConvert.DeserializeObject<SignedEnvelope>(Utf8.GetString(envelopeBytes).TrimStart('\uFEFF')); }
                catch (Exception ex) { reason = "sig parse: " + ex.GetType().Name; return false; }
                if (env == null || string.IsNullOrEmpty(env.payload) || string.IsNullOrEmpty(env.sig))
                { reason = "unsigned (no payload/sig)"; return false; }
                // Only envelopes whose alg is exactly RS256 go on to key lookup.
                if (!string.Equals(env.alg, Alg, StringComparison.Ordinal))
                { reason = "alg=" + (env.alg ?? "(null)"); return false; }

                SigningPublicKey key = null;
                if (allowedKeys != null)
                {
                    // The first allowed key whose kid matches ordinally is used. A null or empty
                    // list always ends in unknown kid, with a note that no public key was
                    // supplied.
                    foreach (SigningPublicKey k in allowedKeys)
                    {
                        if (k != null && string.Equals(k.Kid, env.kid, StringComparison.Ordinal)) { key = k; break; }
                    }
                }
                if (key == null)
                { reason = "unknown kid=" + (env.kid ?? "(null)") + (allowedKeys == null || allowedKeys.Count == 0 ? " (no public key baked)" : string.Empty); return false; }

                byte[] payloadBytes, sigBytes;
                try
                {
                    payloadBytes = Convert.FromBase64String(env.payload);
                    sigBytes = Convert.FromBase64String(env.sig);
                }
                catch (FormatException) { reason = "base64"; return false; }

                using (RSACng rsa = new RSACng())
                {
                    // Only modulus and exponent are imported, so this RSACng instance can verify
                    // but not sign.
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(key.ModulusB64),
                        Exponent = Convert.FromBase64String(key.ExponentB64)
                    });
                    // A false VerifyData result is reported as a signature mismatch; malformed key
                    // base64 throws and lands in the outer catch.
                    if (!rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    { reason = "signature mismatch kid=" + key.Kid; return false; }
                }

                payload = payloadBytes;
                kid = key.Kid;
                return true;
            }
            catch (Exception ex)
            { reason = "verify exception: " + ex.GetType().Name; return false; }
        }

        /// <summary>
        /// Returns null instead of throwing on malformed JSON, and TryVerify reports that as a
        /// payload parse failure.
        /// </summary>
        public static T ParsePayload<T>(byte[] payload) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>(Utf8.GetString(payload).TrimStart('\uFEFF')); }
            catch { return null; }
        }

        /// <summary>
        /// Size is compared before hashing, and the ordinal hash comparison requires the expected
        /// value in lowercase hex.
        /// </summary>
        public static bool Matches(byte[] data, SignedFileRef expected)
        {
            return data != null && expected != null
                && data.Length == expected.size
                && string.Equals(Sha256Hex(data), expected.sha256, StringComparison.Ordinal);
        }

        /// <summary>小文字16進。</summary>
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return ToHexLower(sha.ComputeHash(data));
        }

        public static string Sha256File(string path)
        {
            try
            {
                // A missing or unreadable file yields an empty string, which never equals a
                // 64-character hash, so callers see a mismatch instead of an exception.
                if (!File.Exists(path)) return string.Empty;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create()) return ToHexLower(sha.ComputeHash(fs));
            }
            catch { return string.Empty; }
        }

        /// <summary>sha256 の小文字16進表記か。</summary>
        public static bool IsSha256Hex(string s)
        {
            // Only lowercase hex passes, so uppercase digests in a scheme are rejected rather than
            // normalised.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private static string ToHexLower(byte[] hash)
        {
            StringBuilder b = new StringBuilder(hash.Length * 2);
            foreach (byte x in hash) b.Append(x.ToString("x2"));
            return b.ToString();
        }

        /// <summary>
        /// 大文字16進の sha1。
        /// </summary>
        public static string Sha1HexUpper(byte[] data)
        {
            // This is the uppercase form of the same hex. Both the verifier's pathHash check and
            // the publisher's update_info check compare it case-insensitively.
            using (SHA1 sha = SHA1.Create()) return ToHexLower(sha.ComputeHash(data)).ToUpperInvariant();
        }

        private static byte[] B64(JObject key, string name)
        {
            string v = (string)key[name];
            return string.IsNullOrEmpty(v) ? null : Convert.FromBase64String(v);
        }
    }
}
