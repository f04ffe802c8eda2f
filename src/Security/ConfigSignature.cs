/*
 * Accepts a remotely published settings CSV only when its last line carries a signed envelope
 * whose payload names the expected brand and site and whose csvSha256 matches the text before that
 * line. TryAccept finds the signature line by searching the raw text for the prefix rather than by
 * parsing CSV. It hands the base64 envelope to SchemeSignature.TryOpen and then checks the payload
 * fields. Any thrown error becomes a false result with a reason.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace implement.Security
{
    /// <summary>
    /// リモート公開して自動反映する設定CSVの署名。
    /// CSV末尾に署名行を 1 行付け足すだけ。CSV はそのままの生バイトで検証し、平文部は触らない。
    /// </summary>
    public static class ConfigSignature
    {
        /// <summary>署名行は CSV 末尾の付け足し。引用符を含む JSON を載せるため生バイト列で終端を判定する。</summary>
        public const string SigLinePrefix = "\r\nconfig_sig,\"";

        public const string PayloadType = "alrano_config";

        /// <summary>
        /// 取得本文から署名行を外して平文と比べ、一致したら平文本文を返す。
        /// フィールド数や区切り方で判定しない。
        /// </summary>
        public static bool TryAccept(string raw, string brand, string site,
            IList<SigningPublicKey> keys, out string csvText, out string reason)
        {
            csvText = null;
            reason = null;
            try
            {
                if (string.IsNullOrEmpty(raw)) { reason = "empty"; return false; }
                string body = raw.TrimStart('\uFEFF');
                // LastIndexOf picks the final occurrence, so earlier text that happens to contain
                // the same prefix stays part of the plain CSV.
                int idx = body.LastIndexOf(SigLinePrefix, StringComparison.Ordinal);
                if (idx < 0) { reason = "unsigned config"; return false; }

                // Trailing CR and LF are dropped, and what remains must end in the closing quote;
                // the base64 inside may hold neither a line break nor another quote, so nothing
                // can follow the signature line.
                string sigField = body.Substring(idx + SigLinePrefix.Length).TrimEnd('\r', '\n');
                if (sigField.Length < 2 || sigField[sigField.Length - 1] != '"') { reason = "sig line malformed"; return false; }
                string b64 = sigField.Substring(0, sigField.Length - 1);
                if (b64.IndexOf('\n') >= 0 || b64.IndexOf('"') >= 0) { reason = "lines after sig line"; return false; }

                byte[] payloadBytes;
                string kid;
                if (!SchemeSignature.TryOpen(Convert.FromBase64String(b64), keys, out payloadBytes, out kid, out reason)) return false;

                JObject p = JObject.Parse(new UTF8Encoding(false).GetString(payloadBytes));
                if (!string.Equals((string)p["type"], PayloadType, StringComparison.Ordinal)) { reason = "type"; return false; }
                if (!string.Equals((string)p["brand"], brand, StringComparison.Ordinal) ||
                    !string.Equals((string)p["site"], site, StringComparison.Ordinal))
                {
                    reason = $"scope={(string)p["brand"]}/{(string)p["site"]} expected={brand}/{site}"; return false;
                }
                // A missing or non-positive publishIndex reads as 0 and is refused.
                if (((long?)p["publishIndex"]).GetValueOrDefault() <= 0) { reason = "publishIndex"; return false; }

                // The hash is taken over the UTF-8 bytes of everything before the CR LF that
                // starts the signature line, with the leading BOM already trimmed.
                string plain = body.Substring(0, idx);
                if (!string.Equals(SchemeSignature.Sha256Hex(new UTF8Encoding(false).GetBytes(plain)),
                        (string)p["csvSha256"], StringComparison.OrdinalIgnoreCase))
                { reason = "csv sha256 mismatch"; return false; }

                csvText = plain;
                return true;
            }
            catch (Exception ex) { reason = "verify exception: " + ex.GetType().Name; return false; }
        }
    }
}
