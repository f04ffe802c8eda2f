/*
 * Tests signing on a fixture publish folder. A successful sign writes a scheme.sig that verifies
 * together with its packages. Signing is refused for a wrong brand or site, an implausible clock,
 * a missing full package, a changed scheme or an already signed folder.
 */
using System.IO;
using implement.Security;
using Xunit;

namespace implement.Tests
{
    public class SchemePublisherTests
    {
        [Fact]
        public void SignWritesSigThatVerifiesWithPackages()
        {
            var folder = new PublishFolder();
            Assert.True(SchemePublisher.TryReadKey(folder.KeyJson, out string keyJson, out string error), error);
            // Brand and site are passed in mixed or upper case, yet verification with lower-case
            // values passes.
            Assert.True(SchemePublisher.TrySign(folder.SchemeDir, folder.PackagesDir, "Alrano", "LIVE", keyJson, folder.Now,
                out string summary, out error), error);
            Assert.Contains("packages=1", summary);
            Assert.True(File.Exists(Path.Combine(folder.SchemeDir, "scheme.sig")));

            Assert.True(SchemePublisher.TryVerifyPublished(folder.SchemeDir, folder.PackagesDir, new[] { folder.PublicKey },
                "alrano", "live", PublishFolder.Version, out summary, out error), error);
            Assert.Contains("packagesChecked=1", summary);

            // Signing a second time fails because the folder is already signed.
            Assert.False(folder.TrySign(out error));
            Assert.Contains("already signed", error);
        }

        [Fact]
        public void SignRefusesScopeClockAndChangedInputs()
        {
            var folder = new PublishFolder();
            Assert.False(folder.TrySign(out string error, brand: "other"));
            Assert.StartsWith("invalid brand/site", error);
            Assert.False(folder.TrySign(out error, site: "prod"));
            Assert.StartsWith("invalid brand/site", error);
            // One second below SaneMinIndex is treated as a wrong clock.
            Assert.False(folder.TrySign(out error, now: SchemePublisher.SaneMinIndex - 1));
            Assert.StartsWith("clock looks wrong", error);

            // Only a patch zip named 1.0.1_ plus the version remains, and without the full zip
            // signing fails.
            File.WriteAllText(Path.Combine(folder.PackagesDir, "1.0.1_" + PublishFolder.Version + ".zip"), "diff");
            File.Delete(Path.Combine(folder.PackagesDir, PublishFolder.Version + ".zip"));
            Assert.False(folder.TrySign(out error));
            Assert.StartsWith("full package", error);

            // Overwriting update_info.json with another hash is reported as scheme.json having
            // changed after make_patch, and no scheme.sig is left behind.
            File.WriteAllText(Path.Combine(folder.SchemeDir, "update_info.json"), "{\"hash\":\"0000\"}");
            Assert.False(folder.TrySign(out error));
            Assert.StartsWith("scheme.json changed after make_patch", error);
            Assert.False(File.Exists(Path.Combine(folder.SchemeDir, "scheme.sig")));
        }

        [Fact]
        public void VerifyPublishedRefusesChangedPackage()
        {
            var folder = new PublishFolder();
            Assert.True(folder.TrySign(out string error), error);
            // Appending one byte after signing makes the package fail verification.
            File.AppendAllText(Path.Combine(folder.PackagesDir, PublishFolder.Version + ".zip"), "x");
            Assert.False(SchemePublisher.TryVerifyPublished(folder.SchemeDir, folder.PackagesDir, new[] { folder.PublicKey },
                "alrano", "live", PublishFolder.Version, out _, out error));
            Assert.Equal("package " + PublishFolder.Version + ": mismatch", error);
        }
    }
}
