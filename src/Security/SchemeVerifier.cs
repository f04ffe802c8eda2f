/*
 * Accepts a scheme.json and its signature file only when the envelope verifies under an allowed
 * key and the signed payload binds that exact scheme to the expected scope, version and publish
 * ordering. TryVerify works in a fixed order: size bound, signature, payload fields, high-water
 * mark, scheme hash and SHA-1, then each file and package entry. On success it returns a
 * VerifiedScheme whose FilesByPath map, including scheme.json itself, drives PackageVerifier's
 * extraction and tree checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using implement.JsonData;
using Newtonsoft.Json;

namespace implement.Security
{
    /// <summary>
    /// 前回受理した publishIndex と scheme の sha256。
    /// </summary>
    public struct IndexMark
    {
        /// <summary>前回受理の publishIndex。</summary>
        public long Index;
        /// <summary>前回受理した scheme.json の sha256。</summary>
        public string ContentSha256;

        public IndexMark(long index, string contentSha256) { Index = index; ContentSha256 = contentSha256; }

        /// <summary>{index} より古い、または同じ印で中身が違うものを拒否する。</summary>
        public bool Rejects(long index, string contentSha256)
        {
            // With Index 100, index 99 is rejected, 101 is accepted, and 100 is accepted only with
            // an ordinal-equal hash. With Index 0 or below, every value passes.
            return Index > 0 && (index < Index || (index == Index && !string.Equals(contentSha256, ContentSha256, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Optional checks are off when PathHash or Version is null, FloorIndex is 0 or HighWaterMark
    /// is null. Brand and Site are always compared ordinally, so callers pass them lowercase, as
    /// the publisher does.
    /// </summary>
    public sealed class SchemeExpectation
    {
        public string Brand;
        /// <summary>検証経路ごとのスコープ束縛。</summary>
        public string Site;
        public string PathHash;   // payload.pathHash (= scheme.json の sha1)
        public string Version;    // 期待する version
        /// <summary>publishIndex の下限。</summary>
        public long FloorIndex;

        /// <summary>
        /// 呼出し側の記録から比較する印を返す。
        /// </summary>
        public Func<string, IndexMark> HighWaterMark;
    }

    /// <summary>
    /// 検証済みの scheme。
    /// </summary>
    public sealed class VerifiedScheme
    {
        public Scheme Scheme;
        public SchemeSigPayload Payload;
        public string Kid;
        /// <summary>
        /// This holds the sha256 of the signed payload bytes, not of scheme.json; it is the value
        /// TryVerify compares with IndexMark.
        /// </summary>
        public string ContentSha256;

        /// <summary>照合した scheme.json のバイト列。</summary>
        public byte[] SchemeBytes;
        /// <summary>照合した署名ファイルのバイト列。</summary>
        public byte[] SigBytes;
        /// <summary>相対パス → 照合値。</summary>
        public Dictionary<string, SchemeFileInfo> FilesByPath;

        /// <summary>
        /// 署名済み payload から名前でパッケージを引く。
        /// </summary>
        public SchemePackageInfo FindPackage(string name) { return SchemeVerifier.FindPackage(Payload, name); }
    }

    // The signature is checked before anything is compared, so the rollback
    // floor and the high-water mark are judged off the verified publishIndex.
    public static class SchemeVerifier
    {
        // Open the envelope, prove it names this install, and prove the scheme
        // it protects is the scheme that was sent.
        public static bool TryVerify(
            byte[] schemeBytes,
            byte[] sigBytes,
            IList<SigningPublicKey> keys,
            SchemeExpectation expect,
            out VerifiedScheme verified,
            out string reason)
        {
            verified = null;

            // The size bound is checked first, so an oversized or empty scheme never reaches
            // hashing or parsing.
            if (schemeBytes == null || schemeBytes.Length == 0 || schemeBytes.Length > SchemeSignature.MaxSchemeBytes)
            {
                reason = "scheme size " + (schemeBytes == null ? 0 : schemeBytes.Length);
                return false;
            }

            byte[] payload;
            string kid;
            string signatureError;
            // The signature is opened before any payload field is read, so every comparison below
            // uses signed values.
            if (!SchemeSignature.TryOpen(sigBytes, keys, out payload, out kid, out signatureError))
            {
                reason = signatureError;
                return false;
            }

            var sig = SchemeSignature.ParsePayload<SchemeSigPayload>(payload);
            if (sig == null) { reason = "payload parse"; return false; }

            if (!string.Equals(sig.type, SchemeSignature.Type, StringComparison.Ordinal))
            {
                reason = "type=" + (sig.type ?? "(null)");
                return false;
            }

            if (!string.Equals(sig.brand, expect.Brand, StringComparison.Ordinal) ||
                !string.Equals(sig.site, expect.Site, StringComparison.Ordinal))
            {
                reason = "scope=" + sig.brand + "/" + sig.site + " expected=" + expect.Brand + "/" + expect.Site;
                return false;
            }

            // pathHash is compared case-insensitively and version ordinally; each check is skipped
            // when its expectation is null.
            if (expect.PathHash != null && !string.Equals(sig.pathHash, expect.PathHash, StringComparison.OrdinalIgnoreCase))
            {
                reason = "pathHash=" + sig.pathHash + " expected=" + expect.PathHash;
                return false;
            }

            if (expect.Version != null && !string.Equals(sig.version, expect.Version, StringComparison.Ordinal))
            {
                reason = "version=" + sig.version + " expected=" + expect.Version;
                return false;
            }

            // publishIndex must be positive and not below FloorIndex; for example, floor 500
            // refuses 499 and accepts 500.
            if (sig.publishIndex <= 0 || sig.publishIndex < expect.FloorIndex)
            {
                reason = "publishIndex=" + sig.publishIndex + " floor=" + expect.FloorIndex;
                return false;
            }

            // This hashes the whole payload, so re-signing with any changed payload field gives a
            // new value at the same publishIndex.
            var payloadSha256 = SchemeSignature.Sha256Hex(payload);

            // The high-water mark is read after the signature already proved
            // the envelope is genuine.
            if (expect.HighWaterMark != null)
            {
                var accepted = expect.HighWaterMark(kid);
                // The mark is looked up per kid, so each signing key keeps its own ordering.
                if (accepted.Rejects(sig.publishIndex, payloadSha256))
                {
                    reason = "publishIndex=" + sig.publishIndex + " not newer than accepted " + accepted.Index + " kid=" + kid;
                    return false;
                }
            }

            var scheme = sig.scheme;
            // scheme.json must match the signed name, size and sha256, and below that its SHA-1
            // must match pathHash, so the unsigned file is tied to the signed payload twice.
            if (scheme == null || !string.Equals(scheme.name, SchemeSignature.SchemeFileName, StringComparison.Ordinal) ||
                !SchemeSignature.Matches(schemeBytes, scheme))
            {
                reason = "scheme.json does not match signed hash";
                return false;
            }

            if (!string.Equals(SchemeSignature.Sha1HexUpper(schemeBytes), sig.pathHash, StringComparison.OrdinalIgnoreCase))
            {
                reason = "pathHash does not match scheme.json";
                return false;
            }

            Scheme parsed;
            try
            {
                // The scheme is parsed only after its bytes are proven to match the signature.
                parsed = JsonConvert.DeserializeObject<Scheme>(
                    Encoding.UTF8.GetString(schemeBytes).TrimStart('\uFEFF'));
            }
            catch (Exception e) { reason = "scheme parse: " + e.GetType().Name; return false; }
            if (parsed == null || parsed.files == null) { reason = "scheme empty"; return false; }

            // The version inside scheme.json must equal the signed one, so a version check on the
            // payload covers the file as well.
            if (!string.Equals(parsed.version, sig.version, StringComparison.Ordinal))
            {
                reason = "scheme version " + parsed.version + " != signed " + sig.version;
                return false;
            }

            var signedFiles = new Dictionary<string, SchemeFileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var fi in parsed.files)
            {
                // Each listed file needs a name, a lowercase 64-character sha256 and a
                // non-negative size; any bad entry fails the whole scheme.
                if (fi == null || string.IsNullOrEmpty(fi.file) ||
                    !SchemeSignature.IsSha256Hex(fi.sha256) || fi.size == null || fi.size.Value < 0)
                {
                    reason = "file entry invalid " + (fi?.file ?? "(null)");
                    return false;
                }
                if (!PathGuard.IsSafeRelative(fi.RelativePath))
                {
                    reason = "file path invalid " + fi.RelativePath;
                    return false;
                }
                // The map is case-insensitive, so names that differ only in case count as
                // duplicates. A listed scheme.json is refused because that key is reserved for the
                // signed entry added below.
                if (signedFiles.ContainsKey(fi.RelativePath) ||
                    string.Equals(fi.RelativePath, SchemeSignature.SchemeFileName, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "file duplicated " + fi.RelativePath;
                    return false;
                }
                signedFiles.Add(fi.RelativePath, fi);
            }

            // scheme.json is protected by the envelope but not listed inside
            // itself. Add the signed entry here.
            signedFiles.Add(SchemeSignature.SchemeFileName, new SchemeFileInfo(SchemeSignature.SchemeFileName, string.Empty, null, scheme.sha256, scheme.size));

            // Package names may not contain separators, colons or "..", because they become zip
            // file names, as in TryVerifyPublished; each size must be positive.
            foreach (var p in sig.packages ?? new List<SchemePackageInfo>())
            {
                if (p == null || string.IsNullOrEmpty(p.name) ||
                    p.name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || p.name.Contains("..") ||
                    p.size <= 0 || !SchemeSignature.IsSha256Hex(p.sha256))
                {
                    reason = "package entry invalid " + (p?.name ?? "(null)");
                    return false;
                }
            }

            verified = new VerifiedScheme
            {
                Scheme = parsed,
                Payload = sig,
                Kid = kid,
                ContentSha256 = payloadSha256,
                SchemeBytes = schemeBytes,
                SigBytes = sigBytes,
                FilesByPath = signedFiles,
            };

            reason = null;
            return true;
        }

        /// <summary>
        /// Uses an exact ordinal name match and returns the first entry with that name, or null
        /// when the payload or its package list is missing.
        /// </summary>
        public static SchemePackageInfo FindPackage(SchemeSigPayload payload, string name)
        {
            if (payload?.packages == null) return null;
            foreach (var p in payload.packages)
                if (p != null && string.Equals(p.name, name, StringComparison.Ordinal))
                    return p;
            return null;
        }
    }
}
