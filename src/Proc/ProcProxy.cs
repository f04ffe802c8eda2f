/*
 * Wraps a running process found either through a process id stored as a Core registry value or
 * through an id passed in, and keeps it only when the process name also matches. The private
 * constructors catch every failure and leave the wrapped process null. The static TryGet methods
 * build a proxy and report success by checking IsNull. Id and IsRunning then read from that
 * wrapped process.
 */
using System;
using System.Diagnostics;
using implement.Registry;

namespace implement.Proc
{
    public class ProcProxy
    {
        private readonly Process _internal;
        private int _id = 0;
        public int Id
        {
            get
            {
                if (_internal == null)
                    return -1;
                // _id is set before the name check, so it can hold a number even when no process
                // was kept. Id hides that number by returning -1 whenever nothing is wrapped.
                return _id;
            }
        }
        public bool IsNull => _internal == null;
        /// <summary>
        /// False when nothing is wrapped or when the wrapped process has exited.
        /// </summary>
        public bool IsRunning => (_internal != null) && (_internal?.HasExited == false);

        private ProcProxy(String regName, String procName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(regName))
                    throw new ArgumentException();

                var readStrId = RegistryHelper.Core.GetString(regName);
                // A missing value reads back from GetString as an empty string. That case and
                // non-numeric text both leave the proxy empty.
                if (string.IsNullOrWhiteSpace(readStrId) || !int.TryParse(readStrId, out var readIntId))
                {
                    return;
                }

                _id = readIntId;

                // GetProcessById throws when no process has this id, and the catch below turns
                // that into an empty proxy.
                var cProc = Process.GetProcessById(readIntId);
                // An id alone could now belong to another program, so the name must also match
                // exactly, case included.
                if (!string.Equals(cProc.ProcessName, procName))
                    return;

                _internal = cProc;
            }
            catch (Exception)
            {
            }
        }

        private ProcProxy(int procId, String procName)
        {
            try
            {
                _id = procId;

                Process cProc = Process.GetProcessById(procId);
                if (!string.Equals(cProc.ProcessName, procName))
                    return;

                _internal = cProc;
            }
            catch (Exception)
            {
            }
        }

        private static bool TryGetProcProxy(String regName, String procName, out ProcProxy procProxy)
        {
            procProxy = new ProcProxy(regName, procName);
            return !procProxy.IsNull;
        }

        private static bool TryGetProcProxy(int procId, String procName, out ProcProxy procProxy)
        {
            procProxy = new ProcProxy(procId, procName);
            return !procProxy.IsNull;
        }

        public static bool TryGetClientProxy(out ProcProxy procProxy)
        {
            // The client and launcher ids are read from Core registry values under these names.
            return TryGetProcProxy("CLIENT_PROC_ID", "AlraNo", out procProxy);
        }

        public static bool TryGetLauncherProxy(out ProcProxy procProxy)
        {
            return TryGetProcProxy("LAUNCHER_PROC_ID", "launcher", out procProxy);
        }

        public static bool TryGetLauncherProxy(int procId, out ProcProxy procProxy)
        {
            return TryGetProcProxy(procId, "launcher", out procProxy);
        }
    }
}
