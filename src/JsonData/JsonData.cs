/*
 * Reads and writes JsonDataBase-derived types as JSON files with Newtonsoft. Get throws on any
 * failure, while the Try methods log through Logger and return false with data left null. The
 * public TryGet checks the path and then hands a FileInfo to the private overload, which reads and
 * deserializes. TryDeserialize does the same for raw bytes, and TryWrite serializes indented text
 * to a file.
 */
using System;
using System.IO;
using implement.Log;
using Newtonsoft.Json;

namespace implement.JsonData
{
    [Serializable]
    public class JsonDataBase
    {
    }

    public static class JsonDataUtils
    {
        /// <summary>
        /// There is no existence check or catch here, so a missing file, unreadable text or invalid
        /// JSON reaches the caller as an exception.
        /// </summary>
        public static T Get<T>(string fileName) where T : JsonDataBase
        {
            return JsonConvert.DeserializeObject<T>(
                File.ReadAllText(new FileInfo(fileName).FullName));
        }

        /// <summary>
        /// Returns true only when the file exists and deserializes to a non-null object; both
        /// failure paths log the path as a warning.
        /// </summary>
        public static bool TryGet<T>(string fileName, out T data) where T : JsonDataBase
        {
            data = null;
            
            try
            {
                if (File.Exists(fileName) == false)
                {
                    Logger.LogWarning(fileName);
                    return false;
                }
        
                if (TryGet<T>(new FileInfo(fileName), out data) == false)
                {
                    Logger.LogWarning(fileName);
                    return false;
                }
        
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }
        
        private static bool TryGet<T>(FileInfo jsonFile, out T data) where T : JsonDataBase
        {
            data = null;

            try
            {
                if (jsonFile == null)
                {
                    Logger.LogWarning("json file null!");
                    return false;
                }

                if (File.Exists(jsonFile.FullName) == false)
                {
                    Logger.LogWarning($"file exists! {jsonFile.FullName}");
                    return false;
                }

                var jsonData = File.ReadAllText(jsonFile.FullName);

                data = JsonConvert.DeserializeObject<T>(jsonData);

                // A file holding only the JSON literal null deserializes to null, so it is
                // reported as failure rather than success.
                return data != null;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return false;
        }

        public static bool TryDeserialize<T>(byte[] json, out T data) where T : JsonDataBase
        {
            data = null;

            try
            {
                if (json == null || json.Length == 0)
                {
                    Logger.LogError("json data null or empty!");
                    return false;
                }
                
                // StreamReader decodes the bytes, by default as UTF-8 with byte-order-mark
                // detection, before the text is parsed.
                using (var memoryStream = new MemoryStream(json))
                using (var streamReader = new StreamReader(memoryStream))
                {
                    data = JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd());
                }

                return data != null;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            
            return false;
        }
        
        /// <summary>
        /// Extension method. The target path must contain a backslash, because the directory to
        /// create is everything before the last one: C:\data\scheme.json makes sure C:\data exists.
        /// A path that uses only forward slashes is logged and rejected.
        /// </summary>
        public static bool TryWrite<T>(this T jsonData, string fullFilePath) where T : JsonDataBase
        {
            try
            {
                if (jsonData == null)
                {
                    Logger.LogError("Error On " + typeof(T).Name + " : Data is null");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(fullFilePath))
                {
                    Logger.LogError("Error On " + typeof(T).Name + " : Target path is null or whitespace");
                    return false;
                }

                var index = fullFilePath.LastIndexOf("\\", StringComparison.Ordinal);
                if (-1 == index)
                {
                    Logger.LogError(fullFilePath);
                    return false;
                }

                var directoryPath = fullFilePath.Substring(0, index);
                if (Directory.Exists(directoryPath) == false)
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // 변경 처리해주지 않으면 배열 원소당 한줄?로만 보임
                var jsonStr = JsonConvert.SerializeObject(jsonData, Formatting.Indented);
                // File.Create replaces any existing file, and StreamWriter with Encoding.UTF8
                // writes a byte-order mark before the text.
                using (var fileStream = File.Create(fullFilePath))
                using (var streamWriter = new StreamWriter(fileStream, System.Text.Encoding.UTF8))
                {
                    streamWriter.Write(jsonStr);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }
    }
}
