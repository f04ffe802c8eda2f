/*
 * Checks that relative paths are refused when they hold a parent step, a drive or root prefix, an
 * empty segment or a trailing dot, or are empty. An accepted path resolves to the same full path
 * under the root whether or not the root ends in a separator.
 */
using System.IO;
using implement.Security;
using Xunit;

namespace implement.Tests
{
    public class PathGuardTests
    {
        [Theory]
        [InlineData("a/../b.dll")]
        [InlineData("C:\\b.dll")]
        [InlineData("\\b.dll")]
        [InlineData("a//b.dll")]
        [InlineData("a/b.")]
        [InlineData("")]
        public void IsSafeRelativeRefusesEscapes(string relative)
        {
            Assert.False(PathGuard.IsSafeRelative(relative));
            // TryResolve refuses the same inputs as IsSafeRelative.
            Assert.False(PathGuard.TryResolve(TestSupport.NewDir(), relative, out _));
        }

        [Fact]
        public void TryResolvePutsSafePathUnderRoot()
        {
            string root = TestSupport.NewDir();
            Assert.True(PathGuard.TryResolve(root, "dir/file.dll", out string full));
            Assert.StartsWith(Path.GetFullPath(root), full);
            Assert.True(PathGuard.TryResolve(root + Path.DirectorySeparatorChar, "dir/file.dll", out string fromSlashedRoot));
            Assert.Equal(full, fromSlashedRoot);
            Directory.CreateDirectory(Path.Combine(root, "dir"));
            // Writing through the resolved path lands on root/dir/file.dll, so forward slashes map
            // onto the platform separator.
            File.WriteAllText(full, "x");
            Assert.True(File.Exists(Path.Combine(root, "dir", "file.dll")));
        }
    }
}
