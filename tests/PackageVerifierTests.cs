/*
 * Tests package checks against a published fixture folder. The whole zip is checked for size and
 * hash against the signed scheme, and extraction stages only entries listed in the scheme and no
 * larger than recorded. A scan of an install folder reports missing or changed files.
 */
using System.Collections.Generic;
using System.IO;
using implement.JsonData;
using implement.Security;
using Xunit;

namespace implement.Tests
{
    public class PackageVerifierTests
    {
        [Fact]
        public void VerifyPackageBytesChecksSignedSizeAndHash()
        {
            var folder = new PublishFolder();
            // FindPackage gives the signed entry for the fixture version, and VerifyPackageBytes
            // compares the zip against it.
            SchemePackageInfo package = folder.Verify().FindPackage(PublishFolder.Version);
            byte[] zip = File.ReadAllBytes(Path.Combine(folder.PackagesDir, PublishFolder.Version + ".zip"));
            Assert.True(PackageVerifier.VerifyPackageBytes(zip, package, out string reason), reason);

            // Size is checked before the hash. A buffer one byte longer fails on size, while a
            // zeroed buffer of the right length gets through to the hash check.
            Assert.False(PackageVerifier.VerifyPackageBytes(new byte[zip.Length + 1], package, out reason));
            Assert.StartsWith("package size", reason);
            Assert.False(PackageVerifier.VerifyPackageBytes(new byte[zip.Length], package, out reason));
            Assert.Equal("package sha256 mismatch", reason);
            // A null package means the version is not in the signed scheme.
            Assert.False(PackageVerifier.VerifyPackageBytes(zip, null, out reason));
            Assert.Equal("package not in signed scheme", reason);
        }

        [Fact]
        public void ExtractStagesCheckedEntriesAndRefusesOthers()
        {
            var folder = new PublishFolder();
            VerifiedScheme verified = folder.Verify();
            string staging = TestSupport.NewDir();
            Assert.True(PackageVerifier.TryExtractVerified(Path.Combine(folder.PackagesDir, PublishFolder.Version + ".zip"),
                staging, verified, out List<string> staged, out string reason), reason);
            // Staged paths come back in scheme form with backslashes, and the files land under the
            // staging folder with their recorded bytes.
            Assert.Equal(new[] { "bin\\a.dll", "b.txt" }, staged);
            Assert.Equal(PublishFolder.Dll, File.ReadAllBytes(Path.Combine(staging, "bin", "a.dll")));
            Assert.Equal(PublishFolder.Txt, File.ReadAllBytes(Path.Combine(staging, "b.txt")));

            string foreign = Path.Combine(TestSupport.NewDir(), "foreign.zip");
            TestSupport.WriteZip(foreign, TestSupport.Entry("d.txt", PublishFolder.Txt));
            // A single entry absent from the scheme refuses the whole archive.
            Assert.False(PackageVerifier.TryExtractVerified(foreign, TestSupport.NewDir(), verified, out staged, out reason));
            Assert.Equal("entry not in signed scheme d.txt", reason);

            string larger = Path.Combine(TestSupport.NewDir(), "larger.zip");
            // This entry has the same name as a signed entry but more bytes than the scheme
            // records.
            TestSupport.WriteZip(larger, TestSupport.Entry("b.txt", TestSupport.Utf8.GetBytes("b text, and more")));
            Assert.False(PackageVerifier.TryExtractVerified(larger, TestSupport.NewDir(), verified, out staged, out reason));
            Assert.Equal("entry larger than expected b.txt", reason);
        }

        [Fact]
        public void FindMismatchesListsMissingAndChangedFiles()
        {
            VerifiedScheme verified = new PublishFolder().Verify();
            string root = TestSupport.NewDir();
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            File.WriteAllBytes(Path.Combine(root, "bin", "a.dll"), PublishFolder.Dll);
            File.WriteAllText(Path.Combine(root, "b.txt"), "b texT");

            // The filter skips scheme.json. bin/a.dll matches, b.txt holds different text, and
            // c.txt is never written, so b.txt and c.txt are reported.
            List<string> mismatches = PackageVerifier.FindMismatches(root, verified, (relative, full) => relative == "scheme.json");
            // Sorting makes the comparison independent of the order the scan returns.
            mismatches.Sort();
            Assert.Equal(new[] { "b.txt", "c.txt" }, mismatches);
        }
    }
}
