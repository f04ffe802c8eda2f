namespace implement.Rum
{
    public enum EventState
    {
        Start,
        Succeeded,
        Failed
    }

    public enum LogLevel
    {
        INFO,
        ERROR,
        EXCEPTION
    }

    public static class RumStaticFields
    {
        public static string Path = RumConfig.Path.Prod;

        /// <summary>
        /// Null until set, so Append falls back to the registry GUID.
        /// </summary>
        public static string DeviceID;
    }
}
