/*
 * Base types for API calls: requests name their URL Path and a short label, and carry a platform
 * number in the body.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace implement.Networking
{
    [Serializable]
    public abstract class ApiRequest
    {
        [JsonIgnore]
        public abstract string Path { get; }
        public abstract string ToString_Short();
        public int platform { get; set; } = 31;
    }

    [Serializable]
    public abstract class ApiResponse
    {
    }
}
