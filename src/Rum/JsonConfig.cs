/*
 * Provides Json.NET settings whose contract resolver drops each property whose serialized name
 * contains one of a fixed set of words, matched case-insensitively as a substring.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace implement.Rum
{
    public static class JsonConfig
    {
        /// <summary>
        /// Leaves out of telemetry every property whose name holds private info.
        /// </summary>
        public static readonly JsonSerializerSettings PrivateInfoExcludeSettings = new JsonSerializerSettings
        {
            ContractResolver = new PrivateInfoExcludeResolver()
        };

        private class PrivateInfoExcludeResolver : DefaultContractResolver
        {
            private static readonly string[] PrivateWords = { "password", "token", "secret", "key", "email", "phone" };

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // This is a substring match on the JSON name, so PhoneNumber and accessToken are
                // dropped. So is any name that merely contains a word, such as monkey, which
                // contains key.
                if (PrivateWords.Any(w => property.PropertyName.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    property.ShouldSerialize = _ => false;
                return property;
            }
        }
    }
}
