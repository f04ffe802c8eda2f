/*
 * Validates relative paths taken from a zip or a signed scheme and resolves them under a root
 * directory. IsSafeRelative rejects paths by their text alone. TryResolve runs it first, then lets
 * System.IO normalise the combined path and requires the result to start with the root plus a
 * separator.
 */
using System;
using System.IO;

namespace implement.Security
{
    /// <summary>
    /// 展開先の相対パスを検証し、root 配下に解決する。
    /// 判定順: 空/長さ → 禁止文字・禁止字面 → \ / .. 成分 → System.IO の正規化 → 前方一致。
    /// </summary>
    public static class PathGuard
    {
        private static readonly char[] InvalidChars = Path.GetInvalidPathChars();

        public static bool IsSafeRelative(string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 400) return false;
            if (relative.IndexOfAny(InvalidChars) >= 0) return false;
            if (relative.IndexOf(':') >= 0) return false;           // ADS / 絶対指定 / ドライブレター
            if (relative.IndexOf('*') >= 0 || relative.IndexOf('?') >= 0) return false;

            string normalized = relative.Replace('/', '\\');
            if (normalized.StartsWith("\\", StringComparison.Ordinal)) return false;
            // Every separator-delimited segment must be non-empty, so doubled, leading or trailing
            // separators fail, and "." or ".." segments fail. Segments with surrounding spaces or
            // a trailing dot are refused because Windows path normalisation silently drops those
            // characters.
            foreach (string s in normalized.Split('\\'))
            {
                if (s.Length == 0 || s == "." || s == "..") return false;
                if (s.Trim() != s || s.EndsWith(".", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// GetFullPath した結果が root 配下であることを比較する。
        /// </summary>
        public static bool TryResolve(string root, string relative, out string fullPath)
        {
            fullPath = null;
            if (!IsSafeRelative(relative)) return false;
            try
            {
                // The trailing separator stops a sibling such as "root2" from matching the prefix
                // of "root".
                string rootFull = Path.GetFullPath(root).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string candidate = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', '\\')));
                // The prefix check is case-insensitive, matching how Windows compares paths.
                if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return false;
                fullPath = candidate;
                return true;
            }
            catch { return false; }
        }
    }
}
