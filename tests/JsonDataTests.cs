/*
 * Round-trips a Scheme through its JSON writer and both readers. It also checks that reads fail
 * cleanly on missing, malformed or empty input, and that a BOM-prefixed UTF-8 buffer deserializes.
 */
using System.IO;
using System.Linq;
using implement.JsonData;
using Xunit;

namespace implement.Tests
{
    public class JsonDataTests
    {
        [Fact]
        public void WriteThenReadScheme()
        {
            var scheme = new Scheme { version = "1.0.2", header = "h" };
            // The first entry gets a folder, hash, 64-character sha256 and size. The second uses
            // the shorter constructor, so its sha256 stays null after the round trip.
            scheme.files.Add(new SchemeFileInfo("a.dll", "bin", "H", new string('a', 64), 5));
            scheme.files.Add(new SchemeFileInfo("b.txt", "", "H2"));
            // The sub folder does not exist yet, so the successful TryWrite below shows that it
            // creates the folder.
            string path = TestSupport.NewDir() + "\\sub\\scheme.json";
            Assert.True(scheme.TryWrite(path));

            Scheme read = JsonDataUtils.Get<Scheme>(path);
            Assert.True(JsonDataUtils.TryGet(path, out Scheme tried));
            foreach (Scheme s in new[] { read, tried })
            {
                Assert.Equal("1.0.2", s.version);
                // RelativePath joins folder and name with a backslash, and an empty folder gives
                // the bare name.
                Assert.Equal(new[] { "bin\\a.dll", "b.txt" }, s.files.Select(f => f.RelativePath));
                Assert.Equal(5, s.files[0].size);
                Assert.Null(s.files[1].sha256);
            }
        }

        [Fact]
        public void ReadFailuresGiveFalseAndNull()
        {
            string dir = TestSupport.NewDir();
            // Both failures leave the out value null rather than a partial object.
            Assert.False(JsonDataUtils.TryGet(Path.Combine(dir, "missing.json"), out Scheme data));
            Assert.Null(data);
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
            Assert.False(JsonDataUtils.TryGet(Path.Combine(dir, "bad.json"), out data));
            Assert.Null(data);
            // A path written with forward slashes makes TryWrite return false here.
            Assert.False(new Scheme().TryWrite(Path.Combine(dir, "x.json").Replace('\\', '/')));
        }

        [Fact]
        public void DeserializeReadsUtf8WithByteOrderMark()
        {
            // The three leading bytes are the UTF-8 byte order mark. The non-ASCII header shows
            // that the text is decoded as UTF-8.
            byte[] json = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(TestSupport.Utf8.GetBytes("{\"hash\":\"ABC\",\"header\":\"é\"}")).ToArray();
            Assert.True(JsonDataUtils.TryDeserialize(json, out UpdateInfo info));
            Assert.Equal("ABC", info.hash);
            Assert.Equal("é", info.header);
            // An empty buffer is a failure, not an empty object.
            Assert.False(JsonDataUtils.TryDeserialize(new byte[0], out info));
        }
    }
}
