using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace Evtalor.Logging
{
    /// <summary>
    /// Log levels
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Debug
        /// </summary>
        Debug = 1,

        /// <summary>
        /// Log data level
        /// </summary>
        Info = 2,

        /// <summary>
        /// Warning
        /// </summary>
        Warning = 3,

        /// <summary>
        /// Error
        /// </summary>
        Error = 4,
    }

    /// <summary>
    /// Class for logging.  all of these are static functions.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// File name
        /// </summary>
        public const string FileName = "EvtalorDeviceAppWin32.log";

        /// <summary>
        /// Max log size
        /// </summary>
        private const long MaxLogSize = 5 * 1024 * 1024;
        /// <summary>
        /// Created lazily under InstanceLock, so two threads racing on first use share one Log.
        /// </summary>
        private static Log _instance;
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Log update event
        /// </summary>
        public static event Action<string> LogUpdated;

        /// <summary>
        /// Name of the log locking mutex
        /// </summary>
        public const string LogMutextName = "EvtalorLogMutex";

        /// <summary>
        /// Name of the mutes to log that changes the stream
        /// </summary>
        public const string LogGetStreamMutextName = "EvtalorLogGetStreamMutex";
        /// <summary>
        /// Named, machine-wide wait handles, so other processes that open the same names share this
        /// locking. They start signaled, which means unlocked.
        /// </summary>
        private readonly EventWaitHandle _lockGetStream = new EventWaitHandle(true, EventResetMode.AutoReset, LogGetStreamMutextName);
        /// <summary>
        /// An auto-reset event used as a lock: WaitOne takes it and Set gives it back, so one
        /// writer at a time holds it.
        /// </summary>
        private readonly EventWaitHandle _lock = new EventWaitHandle(true, EventResetMode.AutoReset, LogMutextName);

        private string _filePath;
        private Stream _logStream;

        private Log()
        {

        }

        private static Log Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new Log();
                    }

                    return _instance;
                }
            }
        }
        private static string GetLevelString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.None:
                    return "";
                case LogLevel.Debug:
                    return "[D]";
                case LogLevel.Info:
                    return "[I]";
                case LogLevel.Warning:
                    return "[W]";
                case LogLevel.Error:
                    return "[E]";
                default:
                    return "[U]";
            }
        }

        // We do not write debug messages to the log.
        /// <summary>
        /// Write debug message to log
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Successful</returns>
        public static bool WriteDebug(object value)
        {
            // Deliberately discards input and always reports success.
            return true;
        }

        // We do not write debug messages to the log.
        /// <summary>
        /// Write debug message to log
        /// </summary>
        /// <param name="format">Format</param>
        /// <param name="args">Arguments</param>
        /// <returns>Successful</returns>
        public static bool WriteDebug(string format, params object[] args)
        {
            return true;
        }

        /// <summary>
        /// Write information message to log
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Successful</returns>
        public static bool WriteInfo(object value)
        {
            return WriteLine(LogLevel.Info, value);
        }

        /// <summary>
        /// Write information message to log
        /// </summary>
        /// <param name="format">Format</param>
        /// <param name="args">Arguments</param>
        /// <returns>Successful</returns>
        public static bool WriteInfo(string format, params object[] args)
        {
            return WriteLine(LogLevel.Info, format, args);
        }

        /// <summary>
        /// Write warning message to log
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Successful</returns>
        public static bool WriteWarning(object value)
        {
            return WriteLine(LogLevel.Warning, value);
        }

        /// <summary>
        /// Write warning message to log
        /// </summary>
        /// <param name="format">Format</param>
        /// <param name="args">Arguments</param>
        /// <returns>Successful</returns>
        public static bool WriteWarning(string format, params object[] args)
        {
            return WriteLine(LogLevel.Warning, format, args);
        }

        /// <summary>
        /// Write error message to log
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Successful</returns>
        public static bool WriteError(object value)
        {
            return WriteLine(LogLevel.Error, value);
        }

        /// <summary>
        /// Write error message to log
        /// </summary>
        /// <param name="format">Format</param>
        /// <param name="args">Arguments</param>
        /// <returns>Successful</returns>
        public static bool WriteError(string format, params object[] args)
        {
            return WriteLine(LogLevel.Error, format, args);
        }

        /// <summary>
        /// Write exception message to log
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="e">Exception</param>
        /// <returns>Successful</returns>
        public static bool WriteError(string value, Exception e)
        {
            WriteLine(LogLevel.Error, value);
            bool retVal = WriteLine(LogLevel.Error, e);
            // Logs the message, then the full exception text, then the message again. With a null
            // exception it writes the line "null". The result reflects only the exception line.
            if (e != null) WriteLine(LogLevel.Error, e.Message);
            return retVal;
        }

        private static bool WriteLine(LogLevel level, object obj)
        {
            // A null value is logged as the text "null" rather than as an empty line.
            return WriteLine(level, (obj == null ? "null" : obj.ToString()));
        }

        private static bool WriteLine(LogLevel level, string format, params object[] args)
        {
            return Instance._WriteLine(level, format, args);
        }

        private static bool WriteLine(LogLevel level, string value)
        {
            return Instance._WriteLine(level, value);
        }

        private bool _WriteLine(LogLevel level, string text, params object[] args)
        {
            // Format is applied only when arguments are given, so text containing braces and
            // passed without arguments is written as is.
            if (args != null && args.Length > 0) text = string.Format(text, args);
            return _WriteLine(level, text);
        }

        private string CreateLogMessageLine(LogLevel level, string message)
        {
            // The line holds the local time, the process id and the managed thread id (written
            // twice), followed by the level tag.
            return "[" + DateTime.Now + "]: [" + Process.GetCurrentProcess().Id + "]: [" +
                Thread.CurrentThread.ManagedThreadId + "]: [" + Environment.CurrentManagedThreadId + "]: " + GetLevelString(level) + " " + message;
        }

        private bool _WriteLine(LogLevel level, string sNewLine)
        {
            try
            {
                sNewLine = CreateLogMessageLine(level, sNewLine);
                // Debug lines return before any write is queued, even though the line was already
                // formatted.
                if (level == LogLevel.Debug)
                    return true;
                // The write is queued and not awaited, so true means the write was queued, not
                // that it landed, and line order across threads is not guaranteed.
                Task.Run(
                    () =>
                    {
                        Stream output = GetStream(false);
                        if (output == null) return false;
                        try
                        {
                            _lock.WaitOne();
                            // Seeks to the end before each write because readers in other
                            // processes may share the file.
                            output.Seek(0, SeekOrigin.End);
                            WriteLine(sNewLine);
                        }
                        finally
                        {
                            _lock.Set();
                        }
                        LogUpdated?.Invoke(sNewLine);
                        return true;
                    });
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Get log text buffer
        /// </summary>
        /// <param name="length">Length of buffer</param>
        /// <returns>Log text if success, else null</returns>
        public static string GetLog(int length)
        {
            // A length of zero or less returns null without opening the file.
            if (length <= 0) return null;
            Stream output = Instance.GetStream(true);
            if (output == null)
            {
                return null;
            }
            using (output)
            {
                try
                {
                    if (output.Length == 0)
                    {
                        return null;
                    }
                    // Only the last `length` bytes are read. For example, with a 1000-byte file
                    // and a length of 200, reading starts at 800. The cut can fall in the middle
                    // of a UTF-8 character.
                    if (output.Length > length) output.Seek(output.Length - length, SeekOrigin.Begin);
                    int count;
                    byte[] data;

                    try
                    {
                        Instance._lock.WaitOne();
                        // The buffer is sized to the whole file, but Read stops at the end, so
                        // count limits the decoded bytes to the tail.
                        data = new byte[output.Length];
                        count = output.Read(data, 0, data.Length);
                    }
                    finally
                    {
                        Instance._lock.Set();
                    }

                    return Encoding.UTF8.GetString(data, 0, count);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private string GetLogFilePath()
        {
            if (!string.IsNullOrEmpty(_filePath))
            {
                return _filePath;
            }

            // The log lives in the app's local data folder; the path is computed once and cached.
            _filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, FileName);
            return _filePath;
        }
        private void WriteLine(string str)
        {
            var encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(str + Environment.NewLine);
            // Callers must ensure that _logStream is open, which GetStream does before any write.
            _logStream.Write(bytes, 0, bytes.Length);
        }

        private Stream GetStream(bool openForReading)
        {
            try
            {
                _lockGetStream.WaitOne();
                // A write stream is opened once and reused; readers always get a new read-only
                // stream that they must dispose.
                if (!openForReading && _logStream != null) return _logStream;
                GetLogFilePath();
                if (string.IsNullOrEmpty(_filePath))
                {
                    return null;
                }
                if (openForReading)
                {
                    try
                    {
                        // Fails, returning null, if the log file does not exist yet. The write
                        // stream may be open, so writing is shared.
                        return new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                Stream logStream = null;
                try
                {
                    // FileShare.Read lets GetLog and other processes read while this stream
                    // writes.
                    logStream = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                }
                catch (Exception)
                {
                    return null;
                }

                //size check
                if (logStream.Length > MaxLogSize)
                {
                    logStream.Dispose();
                    try
                    {
                        // A failed delete is ignored; the reopen below then appends to the old,
                        // oversized file.
                        File.Delete(_filePath);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        logStream = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.Write);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                _logStream = logStream;
                // Blank lines around a "Started" marker separate each session in the file. A level
                // of None adds no tag.
                string str = CreateLogMessageLine(LogLevel.None, "Started");
                try
                {
                    _lock.WaitOne();
                    _logStream.Seek(0, SeekOrigin.End);
                    WriteLine("");
                    WriteLine("");
                    WriteLine(str);
                    WriteLine("");
                    WriteLine("");
                }
                finally
                {
                    _lock.Set();
                }

                return _logStream;
            }
            finally
            {
                _lockGetStream.Set();
            }
        }
        /// <summary>
        /// Close the log file
        /// </summary>
        public static void Close()
        {
            // After Close, the next write creates a new Log with new handles and a new stream.
            if (_instance != null)
            {
                _instance.CloseLog();
                _instance = null;
            }
        }
        /// <summary>
        /// Close the log stream
        /// </summary>
        /// <returns>Successful</returns>
        public bool CloseLog()
        {
            try
            {
                _lock.WaitOne();
                try
                {
                    if (_logStream != null)
                    {
                        _logStream.Dispose();
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    // Cleared even when Dispose throws, so a later GetStream opens a new stream.
                    _logStream = null;
                }
            }
            finally
            {
                _lock.Set();
                // The handles are closed, so this instance cannot be used again; Close drops it
                // for that reason.
                _lock.Close();
                if (_lockGetStream != null)
                {
                    _lockGetStream.Close();
                }
            }
        }
    }
}
