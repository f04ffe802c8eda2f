/*
 * Tests verification of a signed scheme.json, which yields files by path and packages by version.
 * It refuses a wrong site, an index below the floor, an index not newer than the stored high-water
 * mark, and scheme bytes that differ from the signed hash.
 */
using implement.Security;
using Xunit;

namespace implement.Tests
{
    public class SchemeVerifierTests
    {
        [Fact]
        public void VerifyAcceptsPublishedSchemeAndGivesFilesAndPackages()
        {
            var folder = new PublishFolder();
            VerifiedScheme verified = folder.Verify();
            // Entries are keyed by backslash-joined relative path, and scheme.json itself is
            // listed.
            Assert.Equal(PublishFolder.Dll.Length, verified.FilesByPath["bin\\a.dll"].size);
            Assert.True(verified.FilesByPath.ContainsKey("scheme.json"));
            Assert.NotNull(verified.FindPackage(PublishFolder.Version));
            Assert.Null(verified.FindPackage("0.0.1"));
        }

        [Fact]
        public void VerifyRefusesScopeRollbackAndChangedScheme()
        {
            var folder = new PublishFolder();
            Assert.True(folder.TrySign(out string error), error);
            var keys = new[] { folder.PublicKey };

            Assert.False(Verify(folder, folder.SchemeBytes, keys, new SchemeExpectation { Brand = "alrano", Site = "dev" }, out error));
            Assert.StartsWith("scope=", error);

            Assert.False(Verify(folder, folder.SchemeBytes, keys,
                new SchemeExpectation { Brand = "alrano", Site = "live", FloorIndex = folder.Now + 1 }, out error));
            Assert.StartsWith("publishIndex=", error);

            // Given a kid, the callback returns a stored index one above the signed one.
            var newer = new SchemeExpectation { Brand = "alrano", Site = "live", HighWaterMark = kid => new IndexMark(folder.Now + 1, "x") };
            Assert.False(Verify(folder, folder.SchemeBytes, keys, newer, out error));
            Assert.Contains("not newer than accepted", error);

            byte[] changed = (byte[])folder.SchemeBytes.Clone();
            // Changing one byte near the end while keeping the length is enough to break the hash
            // match.
            changed[changed.Length - 2] = (byte)' ';
            Assert.False(Verify(folder, changed, keys, new SchemeExpectation { Brand = "alrano", Site = "live" }, out error));
            Assert.Equal("scheme.json does not match signed hash", error);
        }

        [Fact]
        public void IndexMarkAllowsSameIndexOnlyWithSameContent()
        {
            var mark = new IndexMark(10, "abc");
            // The same index is accepted only with the same content string, and a lower index is
            // always rejected.
            Assert.False(mark.Rejects(10, "abc"));
            Assert.True(mark.Rejects(10, "abd"));
            Assert.True(mark.Rejects(9, "abc"));
            // A zero mark with null content accepts any higher index.
            Assert.False(new IndexMark(0, null).Rejects(1, "x"));
        }

        private static bool Verify(PublishFolder folder, byte[] scheme, SigningPublicKey[] keys, SchemeExpectation expect, out string error)
        {
            // The signature bytes always come from the fixture, so only the scheme bytes and the
            // expectation vary between calls.
            return SchemeVerifier.TryVerify(scheme, folder.SigBytes, keys, expect, out _, out error);
        }
    }
}
