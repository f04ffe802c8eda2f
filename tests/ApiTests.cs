/*
 * Exercises the HTTP helpers against an in-process TestServer: typed POST requests, plain-text GET
 * and a bulk GET over several URLs. It also covers the mirror list's index stepping and wrapping,
 * a boolean flag toggle, and the mapping from certificate type to pinned public key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Networking;
using implement.Networking;
using Xunit;

namespace implement.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// A minimal request type. Its Path becomes the request path /echo, and name is serialized
        /// into the body.
        /// </summary>
        private class EchoRequest : ApiRequest
        {
            public override string Path => "echo";
            public override string ToString_Short() => "Echo";
            public string name { get; set; }
        }

        private class EchoResponse : ApiResponse
        {
            public string answer { get; set; }
        }

        [Fact]
        public void PostSendsRequestJsonAndReadsTypedAnswer()
        {
            // The handler answers 500 for every path except /echo, so a true result also proves
            // that the URL was built from Path.
            using (var server = new TestServer(r => Tuple.Create(r.Url.AbsolutePath == "/echo" ? 200 : 500, "{\"answer\":\"ok\"}")))
            {
                Assert.True(new EchoRequest { name = "n" }.Post(server.Url, 5, out EchoResponse response));
                Assert.Equal("ok", response.answer);
                // The body holds the request's own name plus a platform field that EchoRequest
                // does not declare. The exact string pins property order and shows that no other
                // fields are sent.
                Assert.Equal("{\"name\":\"n\",\"platform\":31}", server.Bodies[0]);
                Assert.Equal("POST", server.Requests[0].HttpMethod);
            }
            using (var server = new TestServer(r => Tuple.Create(500, "")))
                Assert.False(new EchoRequest().Post(server.Url, 5, out EchoResponse response));
            Assert.False(new EchoRequest().Post("", 5, out EchoResponse none));
        }

        [Fact]
        public void GetTextReturnsBodyOrEmpty()
        {
            using (var server = new TestServer(r => Tuple.Create(r.Url.AbsolutePath == "/text" ? 200 : 404, "body")))
            {
                Assert.Equal("body", Api.GetText(server.Url + "text", 5));
                // A 404 gives an empty string, not null or an exception.
                Assert.Equal("", Api.GetText(server.Url + "none", 5));
            }
        }

        [Fact]
        public async Task BulkGetReturnsFirstNonBlankBodyInUrlOrder()
        {
            using (var server = new TestServer(r =>
            {
                // /two is slowed by a second. Blank and failed bodies are skipped, so /one is the
                // first usable body in URL order.
                if (r.Url.AbsolutePath == "/two")
                    Thread.Sleep(1000);
                return r.Url.AbsolutePath == "/blank" ? Tuple.Create(200, " ") :
                    r.Url.AbsolutePath == "/fail" ? Tuple.Create(500, "error") :
                    Tuple.Create(200, r.Url.AbsolutePath);
            }))
            {
                string body = await Api.GetStringBulkAsync(
                    new[] { server.Url + "blank", server.Url + "fail", server.Url + "one", server.Url + "two" }, 5);
                Assert.Equal("/one", body);
            }
        }

        [Fact]
        public void MirrorListStepsAndWraps()
        {
            var mirrors = new ApiDomainArray("a", "b", "c");
            Assert.Equal("a", mirrors.Get(out int index));
            // With three urls, stepping from index 2 wraps: 2 + 1 = 3, which wraps to index 0,
            // giving "a".
            Assert.Equal("a", mirrors.Next(2, out int next));
            Assert.Equal(0, next);
            mirrors.CurrentIndex = 2;
            Assert.Equal("c", mirrors.Get(out index));
            // An index equal to the count wraps back to 0 instead of failing.
            mirrors.CurrentIndex = 3;
            Assert.Equal(0, mirrors.CurrentIndex);

            mirrors.CurrentIndex = 2;
            // SetUrls resets the index to 0. A call with no urls leaves the previous list in
            // place.
            mirrors.SetUrls("x", "y");
            Assert.Equal(0, mirrors.CurrentIndex);
            mirrors.SetUrls();
            Assert.Equal(new[] { "x", "y" }, mirrors.Urls);

            // Use starts false, and each Invert flips it.
            var flag = new ApiDomainDsa();
            flag.Invert();
            Assert.True(flag.Use);
            flag.Invert();
            Assert.False(flag.Use);
        }

        [Fact]
        public void CertTypeGivesPinnedKey()
        {
            // PassWithPublicKey maps to the first entry of ApiKeys.PublicKeys, the second type
            // maps to its dedicated key field, and None maps to an empty string.
            Assert.Equal(ApiKeys.PublicKeys[0], ApiDefines.CertType.PassWithPublicKey.ToPublicKey());
            Assert.Equal(ApiKeys.PublicKeyAkamai, ApiDefines.CertType.PassWithPublicKeyAkamai.ToPublicKey());
            Assert.StartsWith("3082010A02820101", ApiDefines.CertType.PassWithPublicKey.ToPublicKey());
            Assert.Equal("", ApiDefines.CertType.None.ToPublicKey());
        }
    }
}
