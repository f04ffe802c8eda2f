/*
 * Reads and writes string values under one registry subkey of either the current-user or the
 * local-machine hive. It can store both value names and data as Base64 of their UTF-8 bytes. Each
 * call opens the subkey afresh and disposes it. GetString, TrySetString, Any and IsEquals catch
 * exceptions and return an empty string or false. CollectInfo copies the subkey's values into
 * serializable RegistryInfo and RegistryKeyValue objects, decoding Base64 names and string data
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace implement.Registry
{
    public class RegistryAgent
    {
        public enum EncodingType
        {
            None = 0,
            Base64 = 1,
        }

        public enum RegistryKeyType
        {
            CurrentUser = 0,
            LocalMachine = 1,
        }

        private readonly EncodingType _encodingType;
        private readonly RegistryKeyType _registryKeyType;

        private readonly string _path;

        public RegistryAgent(string path, EncodingType encodingType, RegistryKeyType registryKeyType)
        {
            _path = path;
            _encodingType = encodingType;
            _registryKeyType = registryKeyType;
        }

        /// <summary>
        /// Any kind other than LocalMachine falls back to the current-user hive.
        /// </summary>
        private RegistryKey Registry
        {
            get
            {
                switch (_registryKeyType)
                {
                    case RegistryKeyType.LocalMachine:
                        {
                            return Microsoft.Win32.Registry.LocalMachine;
                        }
                    default:
                        {
                            return Microsoft.Win32.Registry.CurrentUser;
                        }
                }
            }
        }

        public bool TrySetString(string name, string value)
        {
            try
            {
                // CreateSubKey creates the subkey when it is missing, so a write does not depend
                // on the path already existing.
                using (var registry = Registry.CreateSubKey(_path))
                {
                    // Both the name and the value are encoded, so with Base64 the stored value
                    // name is not the plain name either.
                    registry?.SetValue(Encode(name), Encode(value));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes the UTF-8 bytes as Base64; for example "ab" becomes "YWI=".
        /// </summary>
        private string Encode(string value)
        {
            if (_encodingType == EncodingType.Base64)
                return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            return value;
        }

        private string Decode(string value)
        {
            // FromBase64String throws on text that is not Base64. In GetString the catch turns
            // that into an empty string.
            if (_encodingType == EncodingType.Base64)
                return Encoding.UTF8.GetString(System.Convert.FromBase64String(value));
            return value;
        }

        public string GetString(string name)
        {
            try
            {
                // The false argument opens the subkey read-only, but the subkey is still created
                // if it does not exist.
                using (var registry = Registry.CreateSubKey(_path, false))
                {
                    // The lookup name is encoded because stored names are encoded too. With Base64
                    // a lookup of "GUID" asks for "R1VJRA==".
                    var value = registry?.GetValue(Encode(name));
                    // A missing value, or a key that came back null, gives an empty string rather
                    // than null.
                    return value == null ? string.Empty : Decode(value.ToString());
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool Any()
        {
            try
            {
                using (var registryKey = Registry.CreateSubKey(_path))
                {
                    // Only this key's own values are counted, not its subkeys. A null key makes
                    // the lifted comparison false.
                    return registryKey?.ValueCount > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        public bool IsEquals(string name, string to)
        {
            try
            {
                // Missing values compare as empty strings, so IsEquals(name, "") is true for a
                // value that is absent.
                return string.Equals(GetString(name), to);
            }
            catch
            {
                return false;
            }
        }

        public RegistryInfo CollectInfo()
        {
            // This method has no catch, so an exception from opening the key reaches the caller. A
            // null key yields an info with no values.
            using (var registry = Registry.CreateSubKey(_path, false))
            {
                return RegistryInfo.Collect(registry, _encodingType);
            }
        }

        [Serializable]
        public class RegistryKeyValue
        {
            public string Name { get; set; }

            public string Value { get; set; }

            public string Kind { get; set; }

            /// <summary>
            /// Only the name is decoded here. String data is decoded inside ToValueString, and
            /// other kinds are left as read.
            /// </summary>
            public RegistryKeyValue(string name, object value, RegistryValueKind kind, EncodingType encodingType)
            {
                if (encodingType == EncodingType.Base64)
                    name = Encoding.UTF8.GetString(System.Convert.FromBase64String(name));
                Name = name;
                Value = ToValueString(value, kind, encodingType);
                Kind = kind.ToString();
            }

            private string ToValueString(Object value, RegistryValueKind valueKind, EncodingType encodingType)
            {
                var rv = string.Empty;

                if (value == null)
                    return rv;

                // Binary data becomes text through the system default encoding, and DWord and
                // QWord become decimal numbers. Kinds not listed here give an empty string, and so
                // does a value whose runtime type does not fit its kind.
                switch (valueKind)
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        {
                            rv = value.ToString();
                            // With Base64 the string data is decoded too, matching how
                            // TrySetString stored it.
                            if (encodingType == EncodingType.Base64)
                                rv = Encoding.UTF8.GetString(System.Convert.FromBase64String(rv));
                            break;
                        }
                    case RegistryValueKind.Binary:
                        {
                            var bytes = value as byte[];
                            if (bytes != null)
                                rv = Encoding.Default.GetString(bytes);
                            break;
                        }
                    case RegistryValueKind.DWord:
                        {
                            if (value is int)
                                rv = ((int)value).ToString();
                            break;
                        }
                    case RegistryValueKind.MultiString:
                        {
                            var strings = value as string[];
                            if (strings != null)
                                rv = string.Join(",", strings);
                            break;
                        }
                    case RegistryValueKind.QWord:
                        {
                            if (value is long)
                                rv = ((long)value).ToString();
                            break;
                        }
                    case RegistryValueKind.Unknown:
                        {
                            rv = value.ToString();
                            break;
                        }
                }

                return rv;
            }
        }

        [Serializable]
        public class RegistryInfo
        {
            public string Name;

            /// <summary>
            /// Null lists are left out of the JSON, so a key without values serializes with just
            /// its name.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
            public List<RegistryKeyValue> KeyValues;

            [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
            public List<RegistryInfo> SubInfoes;

            private RegistryInfo(string name)
            {
                Name = name;
            }

            /// <summary>
            /// One catch wraps the whole loop, so the first failure ends it. That failure could be
            /// a value name that is not valid Base64. Values added before the failure are kept.
            /// </summary>
            private void ReadValues(RegistryKey registry, EncodingType encodingType)
            {
                try
                {
                    string[] valueNames = registry.GetValueNames();
                    foreach (var valueName in valueNames)
                    {
                        var rvalue = registry.GetValue(valueName);
                        var valueKind = registry.GetValueKind(valueName);

                        // Values that read back null are skipped, and the list is created only
                        // when the first value is kept.
                        if (rvalue != null)
                        {
                            if (KeyValues == null)
                                KeyValues = new List<RegistryKeyValue>();
                            KeyValues.Add(new RegistryKeyValue(valueName, rvalue, valueKind, encodingType));
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Only the key's own values are read. The result is named rootName, which is "Root"
            /// unless another name is given.
            /// </summary>
            public static RegistryInfo Collect(RegistryKey registry, EncodingType encodingType, string rootName = "Root")
            {
                var rv = new RegistryInfo(rootName);
                if (registry != null)
                    rv.ReadValues(registry, encodingType);
                return rv;
            }
        }
    }
}
