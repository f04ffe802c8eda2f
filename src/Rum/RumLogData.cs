/*
 * Builds one structured log record through fluent calls. The constructor stamps the category,
 * event, state, level and a UTC timestamp. AddProperty and its wrappers fill the Data object, and
 * AddObject stores a serialized snapshot in RawData along with its type name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace implement.Rum
{
    [Serializable]
    public class RumLogData
    {
        public string Sender = "Lnc";
        public string LogVer = "1.0.1";
        public string Platform = "pc";
        /// <summary>
        /// Null fields are omitted when the record is serialized, so optional fields that were
        /// never set do not appear.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string MajorType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string MinorType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string Event; // Api name
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string EventState; // Start, Succeeded, Failed
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string TimeStamp; // yyyy-MM-ddTHH:mm:ss.fff
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string DeviceId;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string Guid;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string Type;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public JObject Data;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string LogLevel;

        [JsonIgnore] public const int MaxMessageSize = 2000;

        public RumLogData(string minor, string evt, EventState state, LogLevel level)
        {
            MajorType = "Launcher";
            MinorType = minor;
            EventState = state.ToString();
            Event = evt;
            LogLevel = level.ToString();
            var n = DateTime.UtcNow;
            // Month, day, hour, minute and second are padded to two digits and milliseconds to
            // three, so month 3 and 7 ms become "03" and "007".
            TimeStamp = string.Format("{0}-{1}-{2}T{3}:{4}:{5}.{6}", n.Year.ToString(), n.Month.ToString("D2"), n.Day.ToString("D2"), n.Hour.ToString("D2"),
                n.Minute.ToString("D2"), n.Second.ToString("D2"), n.Millisecond.ToString("D3"));
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string RawData;

        public RumLogData AddProperty(string property, JObject jObject)
        {
            if (Data == null) Data = new JObject();
            // The first value for a key wins; later values for it and null objects are ignored.
            if (Data.ContainsKey(property) || jObject == null) return this;
            Data.Add(property, jObject);
            return this;
        }

        public RumLogData AddProperty(string property, string jToken)
        {
            if (Data == null) Data = new JObject();
            // Blank values are dropped, so AddException skips Trace when there is no stack trace.
            if (Data.ContainsKey(property) || string.IsNullOrWhiteSpace(jToken)) return this;

            // Type 은 따로 설정
            if (property.Equals("Type"))
            {
                Type = jToken;
                return this;
            }

            // Line breaks are removed rather than replaced by spaces, which joins the lines; text
            // longer than 2000 characters is then cut to its first 2000.
            jToken = jToken.Replace("\r\n", "\n").Replace("\n", string.Empty);
            jToken = jToken.Length <= MaxMessageSize ? jToken : jToken.Substring(0, MaxMessageSize);
            Data.Add(property, jToken);
            return this;
        }

        public RumLogData AddMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return this;
            return AddProperty("Message", message);
        }

        public RumLogData AddException(Exception e)
        {
            if (e == null) return this;
            AddProperty("Exception", e.ToString());
            AddProperty("Trace", e.StackTrace);
            return this;
        }

        public RumLogData AddObject(object obj)
        {
            if (obj == null) return this;
            // Serialized with JsonConfig.PrivateInfoExcludeSettings; a second call overwrites both
            // RawData and Type.
            RawData = JsonConvert.SerializeObject(obj, JsonConfig.PrivateInfoExcludeSettings);
            return SetType(obj.GetType());
        }

        public RumLogData SetType(Type type)
        {
            // Type.ToString gives the namespace-qualified name, and this overwrites any Type set
            // through AddProperty.
            Type = type.ToString();
            return this;
        }
    }
}
