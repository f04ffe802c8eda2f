/*
 * Checks that Logger.Init moves an existing log to a -prev file. Messages below the chosen level
 * are dropped, while warnings and errors are written with a level tag and the caller's name.
 */
using System.IO;
using implement.Log;
using Xunit;

namespace implement.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InitRotatesLastLogAndWritesAtOrAboveLevel()
        {
            // A unique name keeps these log files apart from any other file in the working
            // directory.
            string name = "implement-test-" + System.Guid.NewGuid().ToString("N");
            string root = Util.CurrentDirectory.FullName;
            File.WriteAllText(Path.Combine(root, name + ".log"), "earlier run");

            Logger.Init(Logger.LogLevel.WARNING, name);
            Logger.Log("info line");
            Logger.LogWarning("warning line");
            Logger.LogError("error line");

            Assert.Equal("earlier run", File.ReadAllText(Path.Combine(root, name + "-prev.log")));
            string log;
            // FileShare.ReadWrite lets the read succeed while another handle may still have the
            // file open for writing.
            using (var stream = new FileStream(Path.Combine(root, name + ".log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                log = reader.ReadToEnd();
            Assert.Contains("WARN  - [", log);
            // The test method's name follows the message, so the caller is recorded.
            Assert.Contains("warning line ( InitRotatesLastLogAndWritesAtOrAboveLevel", log);
            Assert.Contains("error line", log);
            Assert.DoesNotContain("info line", log);
        }
    }
}
