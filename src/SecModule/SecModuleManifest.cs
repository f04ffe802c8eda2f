using System;
using System.Collections.Generic;
using implement.Security;
using Newtonsoft.Json;

namespace implement.SecModule
{
    // The modules.json body. An unknown schema is rejected by the parser.
    [Serializable]
    public class SecModuleManifest
    {
        public int schema;
        public string brand;
        public string site;
        // Informational only; never compared.
        public string updatedAt;
        /// <summary>
        /// Only the values are checked and used; the keys are never compared.
        /// </summary>
        public Dictionary<string, SecModuleEntry> modules = new Dictionary<string, SecModuleEntry>();
    }

    /// <summary>
    /// publishIndex must be positive, not below the floor, and pass the mark kept for the signing
    /// key.
    /// </summary>
    [Serializable]
    public class SecModuleSigPayload
    {
        public string type;
        public string brand;
        public string site;
        public long publishIndex;
        public SignedFileRef manifest;
    }

    // One module. path/gzSha256/gzSize describe the compressed download;
    // dllSha256/dllSize describe the decompressed file.
    [Serializable]
    public class SecModuleEntry
    {
        /// <summary>
        /// TryResolve checks neither version nor deployedAt.
        /// </summary>
        public string version;
        public string installPath;
        public string path;
        public long gzSize;
        public string gzSha256;
        public long dllSize;
        public string dllSha256;
        public string deployedAt;
    }
}
