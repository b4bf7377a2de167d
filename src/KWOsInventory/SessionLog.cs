/*
 * Start opens one log file per session and records which product version ran on which machine and
 * under which user. Write appends timestamped, level-padded lines under a shared lock, and Close
 * disposes the writer. Gate, _writer and _failed are shared static state. Once opening or writing
 * throws, _failed stays set and every later Write returns without output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace KWOsInventory
{
    // Operational log: one UTF-8 file per session under
    //   %ProgramData%\KWTechSolutions\ADOSInventory\logs\session-<timestamp>-<pid>.log
    // Lines are "yyyy-MM-dd HH:mm:ss  LEVEL  message" (timestamp, level, message).
    // Writing is best-effort: any IO failure disables logging silently and never affects
    // the inventory run.
    internal static class SessionLog
    {
        private static readonly object Gate = new object();
        private static StreamWriter _writer;
        private static bool _failed;

        public static string FilePath { get; private set; }

        public static void Start(string product, string version)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EvsaVik", "ADOSInventory", "logs");
                Directory.CreateDirectory(dir);
                // The process id after the second-resolution timestamp keeps two runs started in
                // the same second from sharing a file, giving names shaped like
                // session-yyyyMMdd-HHmmss-<pid>.log.
                var name = "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-"
                           + Process.GetCurrentProcess().Id + ".log";
                var path = Path.Combine(dir, name);
                // FileShare.Read lets other tools read the file while it is open, and AutoFlush
                // pushes each line out at once so a crash keeps what was already written.
                // UTF8Encoding(false) writes no byte-order mark.
                _writer = new StreamWriter(
                    new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false)) { AutoFlush = true };
                FilePath = path;
                Write("INFO", product + " v" + version + " on " + Environment.MachineName
                              + " by " + Environment.UserDomainName + "\\" + Environment.UserName);
            }
            catch
            {
                _failed = true;
                _writer = null;          // never let a log problem touch the run
            }
        }

        public static void Write(string level, string message)
        {
            lock (Gate)
            {
                if (_failed || _writer == null) return;
                try
                {
                    // PadRight(5) widens shorter levels, so "INFO" becomes "INFO " and messages
                    // line up after a five-character column.
                    _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                                      + level.PadRight(5) + "  " + message);
                }
                catch
                {
                    _failed = true;
                }
            }
        }

        public static void Close()
        {
            lock (Gate)
            {
                // Disposal errors are swallowed, and nulling _writer makes any later Write return
                // silently.
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }
    }
}
