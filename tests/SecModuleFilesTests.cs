/*
 * Tests SecModuleFiles, which checks a signed module manifest against its signature envelope,
 * parses it with schema and site checks, resolves each entry's install path and keeps only
 * installed DLLs whose hash matches. The private helpers Manifest, Entry and Sig build a manifest
 * with one "guard" entry for brand "alrano" and site "live". They also build a signed payload that
 * points at the manifest bytes by SHA-256 and length. Each test calls the public Try methods and
 * checks both the success case and the error text returned when input is refused.
 */
using System.Collections.Generic;
using System.IO;
using implement.SecModule;
using implement.Security;
using Newtonsoft.Json;
using Xunit;

namespace implement.Tests
{
    public class SecModuleFilesTests
    {
        /// <summary>
        /// These bytes go into every entry's dllSize, and into dllSha256 unless a test passes
        /// another hash; the last test writes them to disk so that file's hash matches.
        /// </summary>
        private static readonly byte[] Dll = TestSupport.Utf8.GetBytes("module dll");

        [Fact]
        public void VerifySignedAcceptsMatchingManifestAndRefusesOthers()
        {
            string keyJson = TestSupport.NewKeyJson();
            var keys = new[] { SchemePublisher.ReadPublicKey(keyJson) };
            byte[] json = TestSupport.Utf8.GetBytes(JsonConvert.SerializeObject(Manifest(Entry("m.dll", SchemeSignature.Sha256Hex(Dll)))));
            // The publish index 100 put into the payload is what comes back as accepted.Index on
            // success.
            byte[] sig = Sig(SecModuleFiles.Type, 100, json, keyJson);

            // The null argument is the lookup of an earlier accepted mark, which the later call
            // fills with a lambda; without one, index 100 is accepted.
            Assert.True(SecModuleFiles.TryVerifySigned(json, sig, "live", keys, 0, null,
                out SecModuleManifest manifest, out string kid, out IndexMark accepted, out string error), error);
            Assert.Equal(100, accepted.Index);
            Assert.True(manifest.modules.ContainsKey("guard"));

            // The same manifest bytes signed under the scheme payload type are refused, so a
            // scheme signature cannot pass as a module manifest signature.
            Assert.False(SecModuleFiles.TryVerifySigned(json, Sig(SchemeSignature.Type, 100, json, keyJson), "live", keys, 0, null,
                out manifest, out kid, out accepted, out error));
            Assert.StartsWith("unexpected payload type", error);
            // The lookup reports an earlier mark also at index 100, and an equal index is refused
            // as not newer, so each publish must raise the index.
            Assert.False(SecModuleFiles.TryVerifySigned(json, sig, "live", keys, 0, k => new IndexMark(100, "other"),
                out manifest, out kid, out accepted, out error));
            Assert.Contains("not newer than accepted", error);
            // Only the installPath differs, which changes the JSON and its SHA-256, while the old
            // signature still names the hash of the first bytes.
            byte[] changed = TestSupport.Utf8.GetBytes(JsonConvert.SerializeObject(Manifest(Entry("n.dll", SchemeSignature.Sha256Hex(Dll)))));
            Assert.False(SecModuleFiles.TryVerifySigned(changed, sig, "live", keys, 0, null,
                out manifest, out kid, out accepted, out error));
            Assert.Equal("modules.json does not match signed hash", error);
        }

        [Fact]
        public void ParseRefusesOtherSchemaAndSite()
        {
            var manifest = Manifest(Entry("m.dll", SchemeSignature.Sha256Hex(Dll)));
            // The manifest says site "live", so asking for "dev" fails before schema matters.
            Assert.False(SecModuleFiles.TryParse(TestSupport.Utf8.GetBytes(JsonConvert.SerializeObject(manifest)), "dev", out _, out string error));
            Assert.StartsWith("unexpected site", error);
            // With the site now matching, only the schema value can cause the refusal.
            manifest.schema = 2;
            Assert.False(SecModuleFiles.TryParse(TestSupport.Utf8.GetBytes(JsonConvert.SerializeObject(manifest)), "live", out _, out error));
            Assert.Equal("unsupported schema 2", error);
        }

        [Fact]
        public void ResolveAcceptsOneLevelUnderInstallDirectoryOnly()
        {
            string root = TestSupport.NewDir();
            // installPath is InstallDirectory plus the file name, and it resolves to
            // root/AlraNo_Data/Plugins/x86_64/m.dll.
            Assert.True(SecModuleFiles.TryResolve(root, Entry("m.dll", SchemeSignature.Sha256Hex(Dll)), out string full, out string error), error);
            Assert.Equal(Path.Combine(root, "AlraNo_Data", "Plugins", "x86_64", "m.dll"), full);
            // A trailing separator on the root must not change the result.
            Assert.True(SecModuleFiles.TryResolve(root + Path.DirectorySeparatorChar, Entry("m.dll", SchemeSignature.Sha256Hex(Dll)), out string fromSlashedRoot, out error), error);
            Assert.Equal(full, fromSlashedRoot);

            // A name one directory deeper is refused, and so is one using "..", so entries stay
            // directly in the install directory.
            Assert.False(SecModuleFiles.TryResolve(root, Entry("sub/m.dll", SchemeSignature.Sha256Hex(Dll)), out full, out error));
            Assert.StartsWith("invalid installPath", error);
            Assert.False(SecModuleFiles.TryResolve(root, Entry("../m.dll", SchemeSignature.Sha256Hex(Dll)), out full, out error));
            Assert.StartsWith("invalid installPath", error);
            // "ABC" is not a valid SHA-256 hex string, so the DLL hash field is checked here as
            // well as the path.
            Assert.False(SecModuleFiles.TryResolve(root, Entry("m.dll", "ABC"), out full, out error));
            Assert.StartsWith("invalid dllSha256", error);
        }

        [Fact]
        public void CollectVerifiedPathsKeepsOnlyMatchingInstalledModules()
        {
            string root = TestSupport.NewDir();
            string dir = Path.Combine(root, "AlraNo_Data", "Plugins", "x86_64");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "m.dll"), Dll);
            // n.dll gets different bytes from the hash its entry lists, so it must be dropped.
            File.WriteAllBytes(Path.Combine(dir, "n.dll"), TestSupport.Utf8.GetBytes("changed"));
            var manifest = Manifest(Entry("m.dll", SchemeSignature.Sha256Hex(Dll)));
            // modules is used as a dictionary keyed by module name; this adds a second entry
            // beside "guard".
            manifest.modules["other"] = Entry("n.dll", SchemeSignature.Sha256Hex(Dll));

            HashSet<string> paths = SecModuleFiles.CollectVerifiedPaths(root, manifest);
            // Assert.Equal compares the array and the set as sequences, so exactly one path,
            // m.dll, must remain.
            Assert.Equal(new[] { Path.Combine(dir, "m.dll") }, paths);
        }

        private static SecModuleManifest Manifest(SecModuleEntry entry)
        {
            var manifest = new SecModuleManifest { schema = SecModuleFiles.Schema, brand = "alrano", site = "live" };
            manifest.modules["guard"] = entry;
            return manifest;
        }

        private static SecModuleEntry Entry(string name, string dllSha256)
        {
            // gzSize and gzSha256 do not describe real compressed bytes, and no test here opens
            // the .gz path.
            return new SecModuleEntry
            {
                installPath = SecModuleFiles.InstallDirectory + name, path = "module/guard/" + name + ".gz",
                gzSize = 10, gzSha256 = SchemeSignature.Sha256Hex(new byte[1]), dllSize = Dll.Length, dllSha256 = dllSha256
            };
        }

        private static byte[] Sig(string type, long publishIndex, byte[] json, string keyJson)
        {
            // The payload ties brand, site and publish index to the manifest file by name, SHA-256
            // and byte length of json; TestSupport.Sign turns it into a signed envelope.
            return TestSupport.Sign(new SecModuleSigPayload
            {
                type = type, brand = "alrano", site = "live", publishIndex = publishIndex,
                manifest = new SignedFileRef { name = SecModuleFiles.ManifestFileName, sha256 = SchemeSignature.Sha256Hex(json), size = json.Length }
            }, keyJson);
        }
    }
}
