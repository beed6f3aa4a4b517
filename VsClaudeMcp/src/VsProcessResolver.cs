using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VsClaudeMcp;

/// <summary>
/// Which Visual Studio this server works for: the one whose extension started it (it passes its
/// own process id in VS_CLAUDE_MCP_PID), else the nearest devenv among this process's
/// ancestors (Claude Code started from VS's terminal), else none.
/// </summary>
internal static class VsProcessResolver
{
    private const string PidVariable = "VS_CLAUDE_MCP_PID";

    /// <summary>The hosting Visual Studio's process id, or 0 when there is none.</summary>
    public static int GetHostingVsPid()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable(PidVariable), out var pid) && pid > 0 && IsAlive(pid))
            return pid;

        // Walks up the parent chain; the visited set stops a cycle left by a reused process id.
        var visited = new HashSet<int>();
        var current = Environment.ProcessId;
        while (visited.Add(current))
        {
            var parent = ParentOf(current);
            if (parent <= 0)
                break;
            if (IsDevenv(parent))
                return parent;
            current = parent;
        }
        return 0;
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsDevenv(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return string.Equals(process.ProcessName, "devenv", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static int ParentOf(int pid)
    {
        try
        {
            // devenv runs on Windows only, so only there are the ancestors worth walking.
            return OperatingSystem.IsWindows() ? WindowsParentOf(pid) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static int WindowsParentOf(int pid)
    {
        using var process = Process.GetProcessById(pid);
        var info = new ProcessBasicInformation();
        return NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf(info), out _) == 0
            ? (int)info.InheritedFromUniqueProcessId
            : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
        ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
}
