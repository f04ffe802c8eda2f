/*
 * Static logging front end over log4net. Init must run first: it records the file name, rotates
 * the last log to a -prev file and sets the minimum level, and until then every log call returns
 * at once. Each call filters by level and prefixes a process-wide sequence number and the caller's
 * member and line. It then writes through a lazily built logger whose file appender lives under
 * Util.CurrentDirectory.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace implement.Log
{
    public static class Logger
    {
        /// <summary>
        /// A call is dropped when the configured minimum is greater than its level, so INVALID
        /// (255), which sits above EXCEPTION (3), drops everything.
        /// </summary>
        public enum LogLevel
        {
            INFO = 0,
            WARNING,
            ERROR,
            EXCEPTION,
            
            INVALID = 255
        }

        private static LogLevel _minLevel = LogLevel.INVALID;
        private static long _logCount;

        public static void Init(LogLevel minLevel, string fileName)
        {
            // _initialized is set before any work, so a second Init is ignored even if the first
            // one threw during rotation.
            if (_initialized)
                return;
            
            _initialized = true;
            
            try
            {
                _fileName = fileName + ".log";
                _fileNamePrev = fileName + "-prev.log";
                
                // The existing log becomes the -prev file only when deleting the old -prev file
                // reports success; any exception from either step is swallowed.
                if (Util.TryDeleteFile(Path.Combine(_root, _fileNamePrev)))
                {
                    Util.TryRename(_root, _fileName, _fileNamePrev);
                }
            }
            catch
            {
            }

            _minLevel = minLevel;
        }

        public static void Log(string log, bool isIgnore = false,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (_initialized == false)
                return;

            // With minimum WARNING (1), INFO (0) calls stop here while warnings, errors and
            // exceptions pass.
            if (_minLevel > LogLevel.INFO)
                return;

            // isIgnore leaves off the caller member and line. The counter is shared by all levels,
            // so the numbers show the global order of calls.
            string message = isIgnore
                ? $"[{Interlocked.Increment(ref _logCount)}] - {log}"
                : $"[{Interlocked.Increment(ref _logCount)}] - {log} ( {memberName} {lineNumber} )";
            
            Current.Info(message);
        }
        
        public static void LogWarning(string log,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (_initialized == false)
                return;

            if (_minLevel > LogLevel.WARNING)
                return;

            string message = $"[{Interlocked.Increment(ref _logCount)}] - {log} ( {memberName} {lineNumber} )";
            
            Current.Warn(message);
        }
        
        public static void LogError(string log,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (_initialized == false)
                return;

            if (_minLevel > LogLevel.ERROR)
                return;

            string message = $"[{Interlocked.Increment(ref _logCount)}] - {log} ( {memberName} {lineNumber} )";
            
            Current.Error(message);
        }
        
        public static void LogException(Exception e,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (_initialized == false)
                return;

            if (_minLevel > LogLevel.EXCEPTION)
                return;

            // Only the exception message is written, not its type or stack trace.
            string message = $"[{Interlocked.Increment(ref _logCount)}] - {e.Message} ( {memberName} {lineNumber} )";
            
            Current.Fatal(message);
        }
        
        private static readonly string _root;

        private static string _fileName;
        private static string _fileNamePrev;

        private static bool _initialized;

        static Logger()
        {
            // Util.CurrentDirectory is read once, in the static constructor, and every log path is
            // built under it.
            _root = Util.CurrentDirectory.FullName;
        }

        private static ILog _current;
        private static ILog Current
        {
            get
            {
                // Built on the first write, after Init has set _fileName. The appender is attached
                // to the root of the log4net repository, so output from other log4net loggers in
                // the process also reaches it.
                if (_current == null)
                {
                    _current = LogManager.GetLogger("DEBUG");
                    var repository = (Hierarchy)LogManager.GetRepository();

                    var patternLayout = new PatternLayout
                    {
                        ConversionPattern = "%utcdate{UTC yyyy/MM/dd HH:mm:ss.fff} [%2thread] %-5level - %message%newline"
                    };
                    patternLayout.ActivateOptions();
                    
                    var appender = new RollingFileAppender
                    {
                        AppendToFile = true,
                        File = Path.Combine(_root, _fileName),
                        Layout = patternLayout,
                        Encoding = Encoding.UTF8,
                        StaticLogFileName = true,
                    };
                    appender.ActivateOptions();
                    
                    repository.Root.AddAppender(appender);
                    repository.Configured = true;
                }
                
                return _current;
            }
        }
    }
}
