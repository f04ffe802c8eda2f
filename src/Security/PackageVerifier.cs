/*
 * Checks downloaded update packages and their files against the values carried in a verified
 * scheme. VerifyPackageBytes compares a whole package's length and lowercase sha256 with its
 * signed package entry. TryExtractVerified unzips into a staging directory and accepts only
 * entries whose resolved path, size and hash match FilesByPath; it stops copying as soon as an
 * entry grows past its signed size. FindMismatches walks the same map against an installed tree
 * and lists every path that is missing, different or cannot be resolved under the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using implement.JsonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace implement.Security
{
    /// <summary>
    /// 署名済み scheme に載ったパッケージとファイルの照合。
    /// </summary>
    public static class PackageVerifier
    {
        /// <summary>パッケージのバイト列を署名済みのサイズと sha256 に照合する。</summary>
        public static bool VerifyPackageBytes(byte[] data, SchemePackageInfo package, out string reason)
        {
            reason = null;
            if (package == null) { reason = "package not in signed scheme"; return false; }
            // A null array is reported as size 0, and any length that differs from the signed size
            // fails before hashing.
            if (data == null || data.Length != package.size)
            {
                reason = string.Format(CultureInfo.InvariantCulture, "package size {0} expected {1}",
                    data == null ? 0L : data.Length, package.size);
                return false;
            }
            // The comparison is ordinal, so the signed value must be the same lowercase hex that
            // Sha256Hex produces; SchemeVerifier enforces this form through IsSha256Hex.
            if (!string.Equals(SchemeSignature.Sha256Hex(data), package.sha256, StringComparison.Ordinal))
            { reason = "package sha256 mismatch"; return false; }
            return true;
        }

        /// <summary>
        /// ZIP を直接 production に展開しない。
        /// 戻り値は staging へ置いて sha256 を検証済みの相対パス列。
        /// 伸張中に書込み量がマニフェストのサイズを超えたらその場で止める。
        ///
        /// エントリ名は ZIP 仕様どおり / 区切り。照合とパス制約は \ 正規化後に行う。
        /// </summary>
        public static bool TryExtractVerified(string zipPath, string stagingDir, VerifiedScheme scheme,
            out List<string> stagedRelativePaths, out string reason)
        {
            stagedRelativePaths = new List<string>();
            reason = null;
            // This set is case-insensitive, like FilesByPath, so two entries that differ only in
            // case count as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Any exception from opening or reading the archive, or from gzip decoding or file
                // writing, ends in the catch below as a false result with the exception type and
                // message.
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    // Zero-length entries are not counted, so directory markers and empty files
                    // never trip this limit. For example, with 3 signed paths, a zip holding 4
                    // non-empty entries is refused before anything is written.
                    int fileEntries = zip.Entries.Count(e => e.Length > 0);
                    if (fileEntries > scheme.FilesByPath.Count) { reason = string.Format(CultureInfo.InvariantCulture, "too many entries {0}", fileEntries); return false; }

                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string name = entry.FullName.Replace('/', '\\');
                        if (name.EndsWith("\\", StringComparison.Ordinal) && entry.Length == 0) continue; // 実在ディレクトリエントリ

                        // エントリが .gz として在りマニフェストが .gz を落とした名前だけを持つときは、
                        // 伸張した中身をその名前で照合する。
                        bool gzRenamed = name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                            && !scheme.FilesByPath.ContainsKey(name)
                            && scheme.FilesByPath.ContainsKey(name.Substring(0, name.Length - 3));
                        // For an entry "data\a.bin.gz" when the map holds only "data\a.bin",
                        // relative becomes "data\a.bin" and the stream is gunzipped before the
                        // size and hash comparison.
                        string relative = gzRenamed ? name.Substring(0, name.Length - 3) : name;

                        string destination;
                        if (!PathGuard.TryResolve(stagingDir, relative, out destination))
                        { reason = "entry path invalid " + name; return false; }
                        // This check runs after the .gz rename, so a plain entry and its .gz form
                        // that land on the same relative path are rejected.
                        if (!seen.Add(relative)) { reason = "entry duplicated " + relative; return false; }

                        string expectedSha = null;
                        long expectedSize;
                        SchemeFileInfo info;
                        if (scheme.FilesByPath.TryGetValue(relative, out info))
                        {
                            // size.Value is not null here because SchemeVerifier refuses listed
                            // file entries whose size is null.
                            expectedSize = info.size.Value;
                            expectedSha = info.sha256;
                        }
                        else
                        {
                            // マニフェストにない長さ0エントリは空ディレクトリとして無害に無視する。
                            // 非空のマニフェスト外エントリは拒否する。
                            if (entry.Length == 0) continue;
                            reason = "entry not in signed scheme " + relative;
                            return false;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        long written;
                        string sha;
                        // The raw entry stream is closed in finally as well as through the using
                        // on inner, so it is released on every path, including an aborted copy.
                        Stream source = entry.Open();
                        try
                        {
                            using (Stream inner = gzRenamed ? (Stream)new GZipStream(source, CompressionMode.Decompress) : source)
                            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write))
                            {
                                // CopyLimited stops reading the moment its running total passes
                                // expectedSize, so a highly compressed entry cannot write more
                                // than its signed size.
                                if (!CopyLimited(inner, output, expectedSize, out written, out sha))
                                {
                                    reason = "entry larger than expected " + relative;
                                    return false;
                                }
                            }
                        }
                        finally
                        {
                            // 成功・中断の両系統とも手放す。
                            source.Close();
                        }
                        // Output that is too short, or that has a different hash, still fails
                        // here, because CopyLimited only guards the upper bound.
                        if (written != expectedSize || !string.Equals(sha, expectedSha, StringComparison.Ordinal))
                        {
                            reason = string.Format(CultureInfo.InvariantCulture, "entry mismatch {0} size={1}", relative, written);
                            return false;
                        }
                        stagedRelativePaths.Add(relative);
                    }
                }
                return true;
            }
            catch (Exception ex)
            { reason = "extract failed " + ex.GetType().Name + " " + ex.Message; return false; }
        }

        /// <summary>
        /// 署名済み scheme の各ファイルを root 配下で照合し、欠落・不一致・不正パスの相対パスを返す。
        /// </summary>
        public static List<string> FindMismatches(string root, VerifiedScheme scheme, Func<string, string, bool> skip)
        {
            var mismatches = new List<string>();
            foreach (var kv in scheme.FilesByPath)
            {
                string fullPath;
                // A path that fails PathGuard is reported as a mismatch rather than skipped, so it
                // still reaches the caller.
                if (!PathGuard.TryResolve(root, kv.Key, out fullPath)) { mismatches.Add(kv.Key); continue; }
                // The skip callback receives the relative key and the resolved full path and lets
                // the caller exclude files; it runs only after the path check has passed.
                if (skip != null && skip(kv.Key, fullPath)) continue;
                try
                {
                    FileInfo fi = new FileInfo(fullPath);
                    SchemeFileInfo expect = kv.Value;
                    // Length is compared first, so the hash is computed only for files of the
                    // right size. Sha256File returns an empty string on any read error, and that
                    // never equals a signed hash.
                    if (!fi.Exists || fi.Length != expect.size.Value ||
                        !string.Equals(SchemeSignature.Sha256File(fullPath), expect.sha256, StringComparison.Ordinal))
                        mismatches.Add(kv.Key);
                }
                catch { mismatches.Add(kv.Key); }
            }
            return mismatches;
        }

        /// <summary>
        /// 書込み累計が limit を超えたら false を返す。
        /// </summary>
        private static bool CopyLimited(Stream input, Stream output, long limit, out long written, out string sha256)
        {
            written = 0;
            sha256 = null;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    // The total is checked before the chunk is hashed or written, so at most limit
                    // bytes reach the output. For example, with limit 100 and two reads of 64
                    // bytes, the second read makes written 128 and returns false with 64 bytes
                    // written.
                    if (written > limit) return false;
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    output.Write(buffer, 0, read);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // This is the same lowercase hex form that Sha256Hex produces, so the result
                // compares ordinally with the signed value.
                sha256 = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
            return true;
        }
    }
}
