/*
 * Shared fixtures for the tests: unique temp directories, RSA signing keys in JSON form with a
 * signing helper, gzip and zip writers, a PublishFolder that lays out an update source, and a
 * loopback HTTP server that records what it receives. PublishFolder writes its scheme, update info
 * and package in the constructor. Verify must sign the folder before it can read and check
 * scheme.sig, so it calls TrySign first. TestServer finds a port with a probe listener, then
 * answers each request on its own background thread through a caller-supplied handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using implement.JsonData;
using implement.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The library keeps static state (the telemetry queue, the log, the registry), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace implement.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Built without a byte order mark preamble.
        /// </summary>
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static string NewDir()
        {
            // Each call gets a new GUID folder in "N" form (32 hex digits, no hyphens), so tests
            // never share files; nothing here deletes the folders.
            string dir = Path.Combine(Path.GetTempPath(), "implement-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An RSA-2048 private key in the JSON form that SchemeSignature.TrySign reads.</summary>
        public static string NewKeyJson(string kid = SchemeSignature.KidPrefix + "test")
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Passing true exports the private parts as well; n and e sit in the same JSON, so
                // PublicKey can read the public half from KeyJson.
                RSAParameters p = rsa.ExportParameters(true);
                return new JObject
                {
                    ["kid"] = kid, ["n"] = B64(p.Modulus), ["e"] = B64(p.Exponent), ["d"] = B64(p.D),
                    ["p"] = B64(p.P), ["q"] = B64(p.Q), ["dp"] = B64(p.DP), ["dq"] = B64(p.DQ),
                    ["inverseQ"] = B64(p.InverseQ)
                }.ToString();
            }
        }

        public static byte[] Sign(object payload, string keyJson)
        {
            byte[] envelope;
            SigningPublicKey publicKey;
            string error;
            // The payload is serialized with the library's own SerializePayload before signing; a
            // signing failure fails the test with the error as its message, and the public key out
            // value is discarded.
            Assert.True(SchemeSignature.TrySign(SchemeSignature.SerializePayload(payload), keyJson,
                out envelope, out publicKey, out error), error);
            return envelope;
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so the final block and gzip footer are
                // written; reading inside this block would return truncated data.
                using (var gz = new GZipStream(output, CompressionMode.Compress))
                    gz.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        public static void WriteZip(string path, params KeyValuePair<string, byte[]>[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // In create mode the archive allows one open entry at a time, so each entry stream
                // is closed before the next entry is created; names may hold "/", as in
                // "bin/a.dll.gz".
                foreach (var entry in entries)
                    using (Stream s = zip.CreateEntry(entry.Key).Open())
                        s.Write(entry.Value, 0, entry.Value.Length);
            }
        }

        public static KeyValuePair<string, byte[]> Entry(string name, byte[] data)
        {
            return new KeyValuePair<string, byte[]>(name, data);
        }

        private static string B64(byte[] data) => Convert.ToBase64String(data);
    }

    /// <summary>
    /// A folder as make_patch leaves it: scheme.json, scheme.json.gz, update_info.json and a full
    /// package holding bin/a.dll (as a .gz entry) and b.txt; the scheme also lists c.txt.
    /// </summary>
    internal sealed class PublishFolder
    {
        /// <summary>
        /// Version also names the package file, 1.0.2.zip.
        /// </summary>
        public const string Version = "1.0.2";
        public static readonly byte[] Dll = TestSupport.Utf8.GetBytes("dll bytes");
        public static readonly byte[] Txt = TestSupport.Utf8.GetBytes("b text");
        public static readonly byte[] OtherTxt = TestSupport.Utf8.GetBytes("c text");

        public readonly string SchemeDir;
        public readonly string PackagesDir;
        public readonly string KeyJson = TestSupport.NewKeyJson();
        public readonly byte[] SchemeBytes;
        /// <summary>
        /// Taken once at construction, so repeated signs of one folder share the same time unless a
        /// test passes its own.
        /// </summary>
        public readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public PublishFolder()
        {
            string root = TestSupport.NewDir();
            SchemeDir = Path.Combine(root, "scheme");
            PackagesDir = Path.Combine(root, "packages");
            Directory.CreateDirectory(SchemeDir);
            Directory.CreateDirectory(PackagesDir);

            var scheme = new Scheme { version = Version, header = "h" };
            // a.dll lives in "bin", matching the gzipped zip entry "bin/a.dll.gz", while b.txt has
            // an empty directory and is stored uncompressed at the zip root.
            scheme.files.Add(FileInfo("a.dll", "bin", Dll));
            scheme.files.Add(FileInfo("b.txt", string.Empty, Txt));
            scheme.files.Add(FileInfo("c.txt", string.Empty, OtherTxt));
            // These exact bytes are written to disk and also passed to the verifier, so both sides
            // hash the same content.
            SchemeBytes = TestSupport.Utf8.GetBytes(JsonConvert.SerializeObject(scheme, Formatting.Indented));
            File.WriteAllBytes(Path.Combine(SchemeDir, "scheme.json"), SchemeBytes);
            File.WriteAllBytes(Path.Combine(SchemeDir, "scheme.json.gz"), TestSupport.Gzip(SchemeBytes));
            // update_info.json carries the upper-case SHA-1 of the scheme bytes and the same
            // header "h".
            File.WriteAllText(Path.Combine(SchemeDir, "update_info.json"),
                JsonConvert.SerializeObject(new UpdateInfo(SchemeSignature.Sha1HexUpper(SchemeBytes), "h")));
            TestSupport.WriteZip(Path.Combine(PackagesDir, Version + ".zip"),
                TestSupport.Entry("bin/a.dll.gz", TestSupport.Gzip(Dll)), TestSupport.Entry("b.txt", Txt));
        }

        public SigningPublicKey PublicKey => SchemePublisher.ReadPublicKey(KeyJson);

        /// <summary>
        /// Read from disk on every access.
        /// </summary>
        public byte[] SigBytes => File.ReadAllBytes(Path.Combine(SchemeDir, "scheme.sig"));

        public bool TrySign(out string error, string brand = "alrano", string site = "live", long now = 0)
        {
            string summary;
            // A now of 0 means the construction time, so epoch 0 itself cannot be passed.
            return SchemePublisher.TrySign(SchemeDir, PackagesDir, brand, site, KeyJson, now == 0 ? Now : now,
                out summary, out error);
        }

        public VerifiedScheme Verify()
        {
            Assert.True(TrySign(out string error), error);
            VerifiedScheme verified;
            // Signing uses the default brand and site, and the expectation names the same pair, so
            // this succeeds only for a correctly signed folder.
            Assert.True(SchemeVerifier.TryVerify(SchemeBytes, SigBytes, new[] { PublicKey },
                new SchemeExpectation { Brand = "alrano", Site = "live" }, out verified, out error), error);
            return verified;
        }

        private static SchemeFileInfo FileInfo(string file, string directory, byte[] data)
        {
            // Each file carries an upper-case SHA-1, a SHA-256 hex and its byte length.
            return new SchemeFileInfo(file, directory, SchemeSignature.Sha1HexUpper(data),
                SchemeSignature.Sha256Hex(data), data.Length);
        }
    }

    /// <summary>An HttpListener on 127.0.0.1 at a free port that answers each request through a handler.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Bodies = new List<string>();
        /// <summary>
        /// Bodies and Requests are filled together under the lock on Bodies, so the same index in
        /// each refers to the same request.
        /// </summary>
        public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();

        public TestServer(Func<HttpListenerRequest, Tuple<int, string>> handler)
        {
            // Port 0 lets the OS choose a free port; the probe is stopped so the HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                // After Dispose closes the listener, GetContext throws, the exception is swallowed
                // and IsListening ends the loop; the background flag keeps this thread from
                // holding the process open.
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = _listener.GetContext();
                        // Each request gets its own thread, so a slow handler does not stop new
                        // requests being accepted.
                        new Thread(() => Serve(context, handler)) { IsBackground = true }.Start();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context, Func<HttpListenerRequest, Tuple<int, string>> handler)
        {
            try
            {
                // The body is read and recorded before the handler runs, so a handler can inspect
                // what has arrived so far.
                using (var reader = new StreamReader(context.Request.InputStream))
                    lock (Bodies) { Bodies.Add(reader.ReadToEnd()); Requests.Add(context.Request); }
                // The handler returns the status code and the text body, which is sent as UTF-8.
                Tuple<int, string> answer = handler(context.Request);
                byte[] body = TestSupport.Utf8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it to the client; any error while serving is
                // swallowed so one bad request cannot stop the server.
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
