using System;
using System.Globalization;
using System.IO;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Append-only trace of what the bridge is doing, kept in the temp folder and
    /// restarted once it grows past a size limit.
    /// </summary>
    internal static class BridgeLog
    {
        private static readonly object _gate = new object();
        private const long MaxBytes = 2 * 1024 * 1024;

        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), "vs-claude-mcp-bridge.log"); }
        }

        public static void Write(string message)
        {
            try
            {
                // The lock serializes writers within this process so lines from different threads
                // do not interleave.
                lock (_gate)
                {
                    var path = LogPath;
                    try
                    {
                        // Once the log passes 2 MB it is deleted and restarted, not rotated; a
                        // failure here is ignored so the append can still run.
                        if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                        {
                            File.Delete(path);
                        }
                    }
                    catch
                    {
                    }

                    // Invariant culture keeps timestamps and thread ids in one format whatever the
                    // user's locale.
                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + "  [" + Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture) + "]  "
                        + message
                        + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never be the thing that breaks a command.
            }
        }
    }
}
