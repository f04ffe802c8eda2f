/*
 * Gunzips a byte array in memory and reports failure through the return value instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using implement.Log;

namespace implement.Compression
{
    public static class CompressionUtils
    {
        /// <summary>
        /// Gunzips the bytes; false, with the exception logged, on data that is not gzip.
        /// </summary>
        public static bool TryDecompress(byte[] data, out byte[] result)
        {
            // Cleared first so that a failed call leaves result null.
            result = null;
            try
            {
                // A null data array throws inside the try, so it also yields false.
                using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    result = output.ToArray();
                }
                return true;
            }
            catch (Exception e)
            {
                // Every exception, including a bad gzip header, is logged before false is
                // returned.
                Logger.LogException(e);
                return false;
            }
        }
    }
}
