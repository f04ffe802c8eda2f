/*
 * Signs a prepared release for one brand and site, then checks the published result through the
 * same verifier the client uses. TrySign validates its inputs and the scheme, hashes each package
 * zip, builds a SchemeSigPayload, signs it and writes scheme.sig. It then calls TryVerifyPublished
 * with the key it just derived and deletes the written signature if that check fails.
 * TryVerifyPublished requires scheme.json.gz next to scheme.sig, so that file must exist before
 * signing. TryReadKey and ReadPublicKey load key JSON either inline or from a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using implement.Compression;
using implement.JsonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace implement.Security
{
    /// <summary>
    /// make_patch 後の scheme.json と package に署名して scheme.sig を書き、端末と同じ経路で自己検証する。
    /// </summary>
    public static class SchemePublisher
    {
        /// <summary>
        /// Brand and site are lowercased before lookup, so these lists must stay lowercase.
        /// </summary>
        private static readonly string[] Sites = { "dev", "test", "uat", "live" };
        private static readonly string[] Brands = { "alrano", "sydeto" };

        /// <summary>
        /// これより前の時刻は時計の狂いとみなし、publishIndex に使わない。
        /// </summary>
        public const long SaneMinIndex = 1793491200L;

        public static bool TrySign(string schemeDir, string packagesDir, string brand, string site,
            string privateKeyJson, long nowUnixSeconds, out string summary, out string error)
        {
            summary = null;
            error = null;
            brand = (brand ?? string.Empty).ToLowerInvariant();
            site = (site ?? string.Empty).ToLowerInvariant();
            if (!Brands.Contains(brand) || !Sites.Contains(site))
            { error = "invalid brand/site " + brand + "/" + site; return false; }
            // nowUnixSeconds becomes the publishIndex that clients use for ordering checks, so a
            // value below SaneMinIndex is refused rather than signed.
            if (nowUnixSeconds < SaneMinIndex)
            { error = string.Format("clock looks wrong: now={0}", nowUnixSeconds); return false; }

            string schemePath = Path.Combine(schemeDir, SchemeSignature.SchemeFileName);
            string sigPath = Path.Combine(schemeDir, SchemeSignature.SigFileName);
            if (!File.Exists(schemePath)) { error = "scheme.json not found " + schemePath; return false; }
            // An existing scheme.sig stops the run, so the same directory is never signed twice.
            if (File.Exists(sigPath)) { error = "scheme.sig already exists - already signed"; return false; }

            byte[] schemeData = File.ReadAllBytes(schemePath);
            // This is the uppercase SHA-1 of the raw scheme bytes. It is compared with
            // update_info.json and also signed as pathHash, which SchemeVerifier recomputes from
            // the received file.
            string schemeSha1 = SchemeSignature.Sha1HexUpper(schemeData);

            string updateInfoPath = Path.Combine(schemeDir, "update_info.json");
            // The update_info check runs only when that file exists; a hash mismatch means
            // scheme.json was edited after update_info.json was written.
            if (File.Exists(updateInfoPath))
            {
                JObject ui = JObject.Parse(File.ReadAllText(updateInfoPath));
                string expectHash = (string)ui["hash"];
                if (!string.Equals(expectHash, schemeSha1, StringComparison.OrdinalIgnoreCase))
                {
                    error = "scheme.json changed after make_patch (sha1 " + schemeSha1 + " != update_info " + expectHash + ")";
                    return false;
                }
            }

            Scheme scheme;
            try
            {
                // The BOM is trimmed only for parsing; the hashes use the untouched bytes.
                scheme = JsonConvert.DeserializeObject<Scheme>(
                    new System.Text.UTF8Encoding(false).GetString(schemeData).TrimStart('\uFEFF'));
            }
            catch (Exception ex)
            { error = "scheme parse failed " + ex.GetType().Name; return false; }
            if (scheme == null || scheme.files == null || scheme.files.Count == 0 || string.IsNullOrEmpty(scheme.version))
            { error = "scheme has no files/version"; return false; }
            // Every file needs a lowercase 64-character sha256 and a size, because the client
            // verifier rejects entries without them.
            if (scheme.files.Any(f => !SchemeSignature.IsSha256Hex(f.sha256) || f.size == null))
            { error = "scheme lacks sha256/size - make_patch.exe is older than the signing build"; return false; }

            List<SchemePackageInfo> packages;
            if (!TryBuildPackages(packagesDir, scheme.version, out packages, out error)) return false;

            var payload = new SchemeSigPayload
            {
                type = SchemeSignature.Type,
                brand = brand,
                site = site,
                pathHash = schemeSha1,
                version = scheme.version,
                publishIndex = nowUnixSeconds,
                scheme = new SignedFileRef
                {
                    name = SchemeSignature.SchemeFileName,
                    sha256 = SchemeSignature.Sha256Hex(schemeData),
                    size = schemeData.Length
                },
                packages = packages
            };

            byte[] envelope;
            SigningPublicKey verifiedKey;
            // The payload is serialized once and these exact bytes are signed. The envelope
            // carries them base64-encoded, so the verifier checks the same bytes rather than a
            // re-serialization.
            if (!SchemeSignature.TrySign(SchemeSignature.SerializePayload(payload), privateKeyJson,
                out envelope, out verifiedKey, out error)) return false;
            File.WriteAllBytes(sigPath, envelope);

            string verifyInfo;
            // Only the key just used is allowed, and the expected version is the scheme's own, so
            // signature, scope, version and package hashes are checked end to end. FloorIndex
            // stays 0 and HighWaterMark stays null here, so no ordering limit applies.
            if (!TryVerifyPublished(schemeDir, packagesDir, new[] { verifiedKey },
                brand, site, scheme.version, out verifyInfo, out error))
            {
                // Deleting the signature means a failed run leaves no scheme.sig behind, and the
                // run can be repeated, since an existing scheme.sig blocks TrySign.
                File.Delete(sigPath);
                error = "self-verify failed: " + error;
                return false;
            }
            summary = string.Format(
                "kid={0} pathHash={1} publishIndex={2} version={3} files={4} packages={5} | {6}",
                verifiedKey.Kid, schemeSha1, nowUnixSeconds, scheme.version, scheme.files.Count, packages.Count, verifyInfo);
            return true;
        }

        /// <summary>
        /// 公開物 (scheme.json.gz / scheme.sig / package) を端末と同じ検証器で確かめる。
        /// </summary>
        public static bool TryVerifyPublished(string schemeDir, string packagesDir, IList<SigningPublicKey> keys,
            string brand, string site, string expectVersion, out string summary, out string error)
        {
            summary = null;
            string gzPath = Path.Combine(schemeDir, SchemeSignature.SchemeFileName + ".gz");
            string sigPath = Path.Combine(schemeDir, SchemeSignature.SigFileName);
            string schemePath = Path.Combine(schemeDir, SchemeSignature.SchemeFileName);
            if (!File.Exists(gzPath) || !File.Exists(sigPath))
            { error = "scheme.json.gz or scheme.sig missing"; return false; }

            byte[] schemeData;
            if (!CompressionUtils.TryDecompress(File.ReadAllBytes(gzPath), out schemeData))
            { error = "scheme.json.gz decompress failed"; return false; }
            // scheme.json is optional here, but when present it must be byte-identical to the
            // decompressed .gz that clients fetch.
            if (File.Exists(schemePath) && !File.ReadAllBytes(schemePath).SequenceEqual(schemeData))
            { error = "scheme.json.gz differs from scheme.json"; return false; }

            var expect = new SchemeExpectation
            {
                Brand = (brand ?? string.Empty).ToLowerInvariant(),
                Site = (site ?? string.Empty).ToLowerInvariant(),
                Version = expectVersion
            };
            VerifiedScheme verified;
            if (!SchemeVerifier.TryVerify(schemeData, File.ReadAllBytes(sigPath), keys, expect, out verified, out error)) return false;

            int packagesChecked = 0;
            // With no packagesDir the package checks are skipped and packagesChecked stays 0.
            if (!string.IsNullOrEmpty(packagesDir))
            {
                foreach (SchemePackageInfo package in verified.Payload.packages)
                {
                    string zipPath = Path.Combine(packagesDir, package.name + ".zip");
                    string packageReason;
                    // Every package named in the signed payload must exist as name.zip and match
                    // its signed size and hash.
                    if (!File.Exists(zipPath) || !PackageVerifier.VerifyPackageBytes(File.ReadAllBytes(zipPath), package, out packageReason))
                    {
                        error = "package " + package.name + ": " + (File.Exists(zipPath) ? "mismatch" : "missing");
                        return false;
                    }
                    packagesChecked++;
                }
            }
            summary = string.Format("verified kid={0} pathHash={1} packagesChecked={2}",
                verified.Kid, verified.Payload.pathHash, packagesChecked);
            return true;
        }

        /// <summary>
        /// packagesDir の *.zip を名前順に並べ、フル package ({version}.zip) と差分 ({from}_{version}.zip) として記録する。
        /// </summary>
        private static bool TryBuildPackages(string packagesDir, string version, out List<SchemePackageInfo> packages, out string error)
        {
            packages = new List<SchemePackageInfo>();
            error = null;
            if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir))
            { error = "packages dir not found " + packagesDir; return false; }

            // Ordinal ordering keeps the package list, and so the signed payload, the same for the
            // same directory contents.
            foreach (string file in Directory.GetFiles(packagesDir, "*.zip").OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                string fromVersion;
                // With version "1.2", "1.2.zip" is the full package with from null, and
                // "1.1_1.2.zip" is a delta with from "1.1". "_1.2.zip" fails the length test, and
                // any other name stops the whole run.
                if (string.Equals(name, version, StringComparison.Ordinal))
                    fromVersion = null;
                else if (name.EndsWith("_" + version, StringComparison.Ordinal) && name.Length > version.Length + 1)
                    fromVersion = name.Substring(0, name.Length - version.Length - 1);
                else
                { error = "unexpected package name " + name + " (version " + version + ")"; return false; }

                byte[] data = File.ReadAllBytes(file);
                packages.Add(new SchemePackageInfo
                {
                    name = name,
                    @from = fromVersion,
                    size = data.Length,
                    sha256 = SchemeSignature.Sha256Hex(data)
                });
            }
            // At least one full package is required.
            if (!packages.Any(p => p.@from == null))
            { error = "full package " + version + ".zip missing in " + packagesDir; return false; }
            return true;
        }

        /// <summary>値が JSON ならそのまま、そうでなければ鍵ファイルのパスとして読む。</summary>
        public static bool TryReadKey(string value, out string json, out string error)
        {
            json = null;
            error = null;
            if (string.IsNullOrWhiteSpace(value)) { error = "signing key is empty"; return false; }
            // Trimming happens before both the JSON test and the file lookup.
            string trimmed = value.Trim();
            if (trimmed.StartsWith("{", StringComparison.Ordinal)) { json = trimmed; return true; }
            if (!File.Exists(trimmed)) { error = "signing key file not found"; return false; }
            json = File.ReadAllText(trimmed);
            return true;
        }

        /// <summary>
        /// Only kid, n and e are read, so a private key JSON also yields its public half; missing
        /// fields become null.
        /// </summary>
        public static SigningPublicKey ReadPublicKey(string json)
        {
            JObject key = JObject.Parse(json);
            return new SigningPublicKey((string)key["kid"], (string)key["n"], (string)key["e"]);
        }
    }

    /// <summary>
    /// Holds the public half of an RSA key under its kid. Modulus and exponent stay as base64
    /// strings until SchemeSignature.TryOpen decodes and imports them.
    /// </summary>
    public sealed class SigningPublicKey
    {
        public readonly string Kid;
        public readonly string ModulusB64;   // base64
        public readonly string ExponentB64;  // base64

        public SigningPublicKey(string kid, string modulusB64, string exponentB64)
        {
            Kid = kid; ModulusB64 = modulusB64; ExponentB64 = exponentB64;
        }
    }
}
