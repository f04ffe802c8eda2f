/*
 * Shared constants for log-record uploads. They hold the service base URL, a sender tag, level and
 * message strings, two stream paths named for stage and production, and property name strings.
 */
namespace implement.Rum
{
    public static class RumConfig
    {
        /// <summary>
        /// Unlike the others this is not const, so it can be reassigned at run time. RumApi.PutRum
        /// appends a path to it with no separator added, so the value needs its trailing slash.
        /// </summary>
        public static string Url = "https://rum-api.example/";
        public const string Sender = "CL";

        public static class LogLevel
        {
            public const string DEBUG = "DEBUG";
            public const string INFO = "INFO";
            public const string WARNING = "WARNING";
            public const string ERROR = "ERROR";
            public const string EXCEPTION = "EXCEPTION";
        }

        public static class Message
        {
            public const string Timeout = "Timeout";
        }

        public static class Path
        {
            /// <summary>
            /// One stream name for each environment; this class itself does not choose between
            /// them.
            /// </summary>
            public const string Stage = @"alrano-rum-kinesis-stage";
            public const string Prod = @"alrano-rum-kinesis-prod";
        }

        public static class Property
        {
            public const string Ip = "Ip";
            public const string Port = "Port";
            public const string DsnYn = "DsnYn";
            public const string Message = "Message";
            public const string Duration = "Duration";
            public const string ConnectInterval = "ConnectInterval";
            public const string TryCount = "TryCount";
            public const string Flags = "Flags";
            public const string ErrorCode = "ErrorCode";
            public const string Uri = "Uri";
            public const string Trace = "Trace";
            public const string Type = "Type";
            public const string Step = "Step";
            public const string GcKey = "GcKey";
            public const string Exception = "Exception";
            public const string TourNo = "TourNo";
            public const string TableNo = "TableNo";
            public const string TestResult = "TestResult";
            public const string EventState = "EventState";
        }
    }
}
