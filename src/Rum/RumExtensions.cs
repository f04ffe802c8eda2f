/*
 * Buffers log records in one shared request and uploads them in batches. Append stamps each record
 * with the device id, or with the registry GUID when no device id is set. It then logs the record
 * and adds it to the batch under a lock. SendAll takes the whole batch out under the lock and
 * sends it outside the lock. On failure it puts the batch back ahead of any records appended
 * meanwhile.
 */
using implement.Log;
using implement.Networking;
using implement.Registry;
using Newtonsoft.Json;
using System;

namespace implement.Rum
{
    public static class RumExtensions
    {
        private static RumApi.Request _request;
        private static readonly object _lock = new object();

        public static void SendAll()
        {
            RumApi.Request rumRequest;
            lock (_lock)
            {
                rumRequest = _request;
                // Clearing the field before sending lets Append start a new batch while the upload
                // runs.
                _request = null;
            }
            if (rumRequest == null)
                return;

            bool success = false;
            try {
                success = rumRequest.PutRum(ApiKeys.Rum, out RumApi.Response _);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            if (success)
                return;

            lock (_lock)
            {
                // Records appended during the failed upload go after the returned batch, so the
                // original order is kept.
                if (_request != null)
                    rumRequest.AddRange(_request.Data.ToArray());
                _request = rumRequest;
            }
        }

        public static void Append(this RumLogData logData)
        {
            try
            {
                // From here only one of Guid or DeviceId is filled for each record.
                if (string.IsNullOrWhiteSpace(RumStaticFields.DeviceID))
                    logData.Guid = RegistryHelper.Core.GetString("GUID");
                else
                    logData.DeviceId = RumStaticFields.DeviceID;

                // Each record is also written to the local log as a request holding just that
                // record.
                Logger.Log(JsonConvert.SerializeObject(new RumApi.Request(new RumLogData[] { logData })));

                lock (_lock)
                {
                    if (_request == null)
                        _request = new RumApi.Request(new RumLogData[] { logData });
                    else
                        _request.AddRange(new RumLogData[] { logData });
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
