/*
 * Starts a copy of the sleep binary named launcher and checks that a proxy is found by process id
 * and by the id stored under LAUNCHER_PROC_ID. A process with another name yields a proxy with id
 * -1 that is not running.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using implement.Proc;
using implement.Registry;
using Xunit;

namespace implement.Tests
{
    public class ProcProxyTests
    {
        [Fact]
        public void FindsLauncherByIdAndByRegistry()
        {
            string launcher = Path.Combine(TestSupport.NewDir(), "launcher");
            // The copy's file name gives the process the name launcher, which the lookups below
            // depend on.
            File.Copy("/bin/sleep", launcher);
            using (Process process = Process.Start(launcher, "30"))
            {
                try
                {
                    // Waits up to five seconds for the process to report its new name before
                    // looking it up.
                    SpinWait.SpinUntil(() => Process.GetProcessById(process.Id).ProcessName == "launcher", 5000);
                    Assert.True(ProcProxy.TryGetLauncherProxy(process.Id, out ProcProxy proxy));
                    Assert.True(proxy.IsRunning);
                    Assert.Equal(process.Id, proxy.Id);

                    Assert.True(RegistryHelper.Core.TrySetString("LAUNCHER_PROC_ID", process.Id.ToString()));
                    Assert.True(ProcProxy.TryGetLauncherProxy(out proxy));
                    Assert.Equal(process.Id, proxy.Id);

                    Assert.False(ProcProxy.TryGetLauncherProxy(Process.GetCurrentProcess().Id, out proxy));
                    Assert.Equal(-1, proxy.Id);
                    Assert.False(proxy.IsRunning);
                }
                finally
                {
                    // Killing in finally means a failed assertion does not leave the 30-second
                    // sleep running.
                    process.Kill();
                }
            }
        }
    }
}
