/*
 * Data model for a JSON scheme document: a version, a header string and a list of file entries.
 * Each entry has a name, a directory, a hash and an optional SHA-256 and size.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace implement.JsonData
{
    [Serializable]
    public class Scheme : JsonDataBase
    {
        // Version
        public string version { get; set; }

        public string header { get; set; }

        public List<SchemeFileInfo> files { get; set; } = new List<SchemeFileInfo>();
    }

    [Serializable]
    public class SchemePackageInfo
    {
        public string name { get; set; }
        public string from { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    [Serializable]
    public class SchemeFileInfo
    {
        /// <summary>
        /// Newtonsoft builds entries through this constructor, and sha256 and size are then filled
        /// through their setters when the JSON has them.
        /// </summary>
        [JsonConstructor]
        public SchemeFileInfo(string file, string directory, string hash)
        {
            this.file = file;
            this.directory = directory;
            this.hash = hash;
        }

        public SchemeFileInfo(string file, string directory, string hash, string sha256, long size)
            : this(file, directory, hash)
        {
            this.sha256 = sha256;
            this.size = size;
        }

        public string file { get; set; }
        public string directory { get; set; }
        public string hash { get; set; }
        /// <summary>
        /// Null values are left out when writing, so entries built with the three-argument
        /// constructor serialize without sha256 or size.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sha256 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? size { get; set; }

        [JsonIgnore]
        public string RelativePath
        {
            get
            {
                if (string.IsNullOrEmpty(directory))
                    return file;

                // Only trailing separators are trimmed and a backslash joins the parts, so
                // directory "data/" with file "a.txt" gives data\a.txt.
                return directory.TrimEnd('\\', '/') + "\\" + file;
            }
        }
    }
}
