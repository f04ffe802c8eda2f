using System;
using System.Collections.Generic;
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
            // An Index of 0 means nothing has been accepted yet, so nothing is rejected.
            // Republishing the same index is allowed only with identical content.
            return Index > 0 && (index < Index || (index == Index && !string.Equals(contentSha256, ContentSha256, StringComparison.Ordinal)));
        }
    }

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
}
