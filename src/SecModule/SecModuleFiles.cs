/*
 * Checks a signed module manifest and the module files it lists. TryVerifySigned opens the
 * signature with the given keys and checks the signed payload's type, brand and site. It checks
 * the publish index against a floor and a high-water mark for each kid, and checks that the
 * manifest bytes match the signed reference. Only then does it parse those bytes with TryParse,
 * and on success it returns the accepted index and payload hash as an IndexMark. TryResolve
 * validates one entry and maps its install path to a full path inside root. CollectVerifiedPaths
 * keeps those paths whose file on disk hashes to the entry's dllSha256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using implement.Log;
using implement.Security;
using Newtonsoft.Json;

namespace implement.SecModule
{
    public static class SecModuleFiles
    {
        public const string Type = "pclauncher_secmodule_manifest";
        public const string Brand = "alrano";
        public const string SigFileName = "modules.sig";
        public const string SigUrlPath = "/module/guard/alrano/modules.sig";
        /// <summary>
        /// TryParse rejects any manifest whose schema field differs from this value.
        /// </summary>
        public const int Schema = 1;
        public const string ManifestFileName = "modules.json";
        public const string DirName = ".secmodule";
        public const string ManifestUrlPath = "/module/guard/alrano/modules.json";

        // A manifest may not point outside this directory.
        public const string InstallDirectory = "AlraNo_Data/Plugins/x86_64/";
        /// <summary>
        /// A manifest of up to 262,144 bytes is accepted. One byte more is refused by both
        /// TryVerifySigned and TryParse.
        /// </summary>
        public const long MaxManifestBytes = 256L * 1024;
        /// <summary>
        /// Inclusive upper bound of 134,217,728 bytes for both an entry's gzSize and its dllSize.
        /// </summary>
        public const long MaxModuleBytes = 128L * 1024 * 1024;

        public static string LocalDirectory(string root)
        {
            // The returned paths depend only on root. For root "C:\Game" the manifest path is
            // "C:\Game\.secmodule\modules.json".
            return Path.Combine(root, DirName);
        }

        public static string LocalManifestPath(string root)
        {
            return Path.Combine(LocalDirectory(root), ManifestFileName);
        }

        public static string LocalSigPath(string root)
        {
            return Path.Combine(LocalDirectory(root), SigFileName);
        }

        public static bool TryVerifySigned(
            byte[] json, byte[] sig, string site, IList<SigningPublicKey> keys, long floorIndex,
            Func<string, IndexMark> highWaterMark,
            out SecModuleManifest manifest, out string kid, out IndexMark accepted, out string error)
        {
            // The outputs start empty, so every early return leaves manifest null and accepted at
            // index 0.
            manifest = null;
            accepted = new IndexMark(0, null);

            // Size is checked before the signature, so oversized input is refused before any
            // signature work.
            if (json == null || json.Length == 0 || json.Length > MaxManifestBytes)
            {
                kid = null;
                error = "invalid manifest size " + (json == null ? 0 : json.Length);
                return false;
            }

            byte[] payload;
            string openError;
            // TryOpen fills kid, which is then passed to highWaterMark below.
            if (!SchemeSignature.TryOpen(sig, keys, out payload, out kid, out openError))
            {
                error = "signature: " + openError;
                return false;
            }

            var signed = SchemeSignature.ParsePayload<SecModuleSigPayload>(payload);
            // Type, brand and site are compared ordinally, so any difference in case is refused.
            if (signed == null || !string.Equals(signed.type, Type, StringComparison.Ordinal))
            {
                error = "unexpected payload type " + (signed != null ? signed.type : null);
                return false;
            }
            // A null site accepts any signed site here and in TryParse.
            if (!string.Equals(signed.brand, Brand, StringComparison.Ordinal) ||
                (site != null && !string.Equals(signed.site, site, StringComparison.Ordinal)))
            {
                error = "unexpected scope " + signed.brand + "/" + signed.site +
                    " (expected alrano/" + site + ")";
                return false;
            }

            // Verified index, judged before the high-water mark.
            if (signed.publishIndex <= 0 || signed.publishIndex < floorIndex)
            {
                error = "publishIndex " + signed.publishIndex + " below floor " + floorIndex;
                return false;
            }

            // The payload hash is passed to mark.Rejects along with the index, and it is returned
            // in accepted on success.
            var payloadSha256 = SchemeSignature.Sha256Hex(payload);

            // Per kid, not one shared number.
            var mark = highWaterMark == null ? new IndexMark(0, null) : highWaterMark(kid);
            if (mark.Rejects(signed.publishIndex, payloadSha256))
            {
                error = "publishIndex " + signed.publishIndex + " not newer than accepted " +
                    mark.Index + " (kid " + kid + ")";
                return false;
            }

            // The manifest bytes are tied to the signature: the signed name must be modules.json
            // and the raw bytes must match the signed reference. This is checked before any JSON
            // parsing.
            if (signed.manifest == null || !string.Equals(signed.manifest.name, ManifestFileName, StringComparison.Ordinal) ||
                !SchemeSignature.Matches(json, signed.manifest))
            {
                error = "modules.json does not match signed hash";
                return false;
            }

            SecModuleManifest parsed;
            // TryParse also checks schema, brand and site in the body itself, which may differ
            // from the signed payload.
            if (!TryParse(json, site, out parsed, out error))
                return false;

            manifest = parsed;
            // accepted is set only here, after every check has passed.
            accepted = new IndexMark(signed.publishIndex, payloadSha256);
            return true;
        }

        public static bool TryParse(byte[] json, string site, out SecModuleManifest manifest, out string error)
        {
            manifest = null;
            error = null;

            // Size first: there is no reason to spend an allocation on a body
            // nobody will accept.
            if (json == null || json.Length == 0 || json.Length > MaxManifestBytes)
            {
                error = "invalid manifest size " + (json == null ? 0 : json.Length);
                return false;
            }

            try
            {
                // A leading byte order mark is removed before deserializing.
                manifest = JsonConvert.DeserializeObject<SecModuleManifest>(
                    Encoding.UTF8.GetString(json).TrimStart('\uFEFF'));
            }
            catch (Exception e)
            {
                error = "manifest deserialize failed. " + e.Message;
                return false;
            }

            // Checks run in order and only the first failure is reported. A manifest with no
            // modules object counts as empty, but an empty object passes.
            if (manifest == null || manifest.modules == null)
            {
                error = "manifest is empty";
            }
            else if (manifest.schema != Schema)
            {
                error = "unsupported schema " + manifest.schema;
            }
            else if (!string.Equals(manifest.brand, Brand, StringComparison.Ordinal))
            {
                error = "unexpected brand " + manifest.brand;
            }
            else if (site != null && !string.Equals(manifest.site, site, StringComparison.Ordinal))
            {
                error = "unexpected site " + manifest.site + " (expected " + site + ")";
            }

            if (error != null)
            {
                // A rejected manifest is never returned, even when it deserialized.
                manifest = null;
                return false;
            }
            return true;
        }

        // Returns the module's full path only when every field is in range and
        // it resolves inside root.
        public static bool TryResolve(string root, SecModuleEntry entry, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            if (entry == null)
            {
                error = "entry is null";
            }
            else if (string.IsNullOrEmpty(entry.installPath) || !InstallPathPattern.IsMatch(entry.installPath) ||
                HasDotSegment(entry.installPath) ||
                !entry.installPath.StartsWith(InstallDirectory, StringComparison.OrdinalIgnoreCase) ||
                entry.installPath.IndexOf('/', InstallDirectory.Length) >= 0)
            {
                // Exactly one level under InstallDirectory.
                error = "invalid installPath " + entry.installPath;
            }
            else if (string.IsNullOrEmpty(entry.path) || !BinaryPathPattern.IsMatch(entry.path) || HasDotSegment(entry.path))
            {
                // path must name a .gz file under module/guard/, for example
                // "module/guard/a/b.gz". A segment that is empty, "." or "..", or has spaces
                // around it, is refused.
                error = "invalid path " + entry.path;
            }
            else if (entry.gzSize <= 0 || entry.gzSize > MaxModuleBytes ||
                entry.dllSize <= 0 || entry.dllSize > MaxModuleBytes)
            {
                // Both sizes must lie between 1 and MaxModuleBytes inclusive.
                error = "invalid size gz=" + entry.gzSize + " dll=" + entry.dllSize;
            }
            else if (entry.gzSha256 == null || !Sha256Pattern.IsMatch(entry.gzSha256))
            {
                // A hash must be exactly 64 lowercase hex characters. Uppercase is refused because
                // this pattern does not ignore case.
                error = "invalid gzSha256 " + entry.gzSha256;
            }
            else if (entry.dllSha256 == null || !Sha256Pattern.IsMatch(entry.dllSha256))
            {
                error = "invalid dllSha256 " + entry.dllSha256;
            }

            // Every field check must pass. InstallDirectory + "foo.dll" passes, the prefix
            // compared without regard to case. InstallDirectory + "sub/foo.dll" fails the
            // one-level rule, and "foo.dll" alone lacks the prefix.
            if (error != null)
                return false;

            try
            {
                // Root is normalized to end in exactly one separator, so "C:\Game" and "C:\Game\"
                // both become "C:\Game\". A sibling such as "C:\GameX" then cannot pass the prefix
                // test.
                var full = Path.GetFullPath(root).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Forward slashes in installPath become backslashes before the paths are combined.
                var candidate = Path.GetFullPath(Path.Combine(full, entry.installPath.Replace('/', '\\')));
                if (!candidate.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                {
                    // Belt and braces: the segment check above already refuses '..'.
                    error = "installPath escapes install directory " + entry.installPath;
                    return false;
                }
                fullPath = candidate;
                return true;
            }
            catch (Exception e)
            {
                error = "installPath resolve failed " + entry.installPath + " " + e.Message;
                return false;
            }
        }

        // Full paths of every module whose installed file matches the manifest's dllSha256.
        public static HashSet<string> CollectVerifiedPaths(string root, SecModuleManifest manifest)
        {
            var paths = NewPathSet();
            if (manifest == null)
                return paths;

            // An entry is skipped silently when TryResolve fails or when its file is missing,
            // unreadable or different. A missing file hashes to "", which never equals a valid
            // 64-character hash.
            foreach (var pair in manifest.modules)
            {
                string fullPath;
                string error;
                if (TryResolve(root, pair.Value, out fullPath, out error) &&
                    string.Equals(Sha256File(fullPath), pair.Value.dllSha256, StringComparison.Ordinal))
                {
                    paths.Add(fullPath);
                }
            }
            return paths;
        }

        public static HashSet<string> NewPathSet()
        {
            // Case is ignored, so two spellings of the same Windows path are stored once.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static string NormalizePath(string path)
        {
            try
            {
                // Returns the input unchanged when GetFullPath throws, for example on an invalid
                // path.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        // SHA-256 of the file itself; "" when it cannot be read.
        public static string Sha256File(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return string.Empty;

                // FileShare.ReadWrite lets the file be hashed while another handle has it open for
                // writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha = SHA256.Create())
                    return ToHex(sha.ComputeHash(stream));
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return string.Empty;
            }
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data));
        }

        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // Lowercase, two digits per byte, so a 32-byte hash gives the 64 characters that
            // Sha256Pattern expects.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static bool HasDotSegment(string path)
        {
            foreach (var segment in path.Split('/'))
            {
                // An empty segment catches a leading, trailing or doubled slash, and the Trim test
                // catches a segment with spaces around it.
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.Trim() != segment)
                    return true;
            }
            return false;
        }

        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$");

        /// <summary>
        /// The .gz path must start with module/guard/ and contain only letters, digits, dot,
        /// underscore, slash and hyphen.
        /// </summary>
        private static readonly Regex BinaryPathPattern = new Regex("^module/guard/[A-Za-z0-9._/-]+\\.gz$");
        /// <summary>
        /// Install paths may also contain spaces and must end in .dll, in any case.
        /// </summary>
        private static readonly Regex InstallPathPattern = new Regex(
            "^[A-Za-z0-9._ -]+(/[A-Za-z0-9._ -]+)*\\.dll$", RegexOptions.IgnoreCase);
    }
}
