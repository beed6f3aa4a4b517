/*
 * Collects version strings for the extension assembly, the installed server executable, the bridge
 * protocol and the process this code runs in. Every property is computed afresh on each read;
 * nothing is cached. Each getter catches any exception, logs it and returns "unknown" (or "not
 * installed" when the server executable is absent), so callers never see a throw. Summary joins
 * all four into one line, and ReportIssueUrl escapes the extension and host versions into the
 * issue page query.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    // The versions a person needs when reporting a fault; ReportIssueUrl prefills
    // `?extension=` and `?vs=` on the issue page. Best effort throughout: "unknown"
    // beats an exception.
    internal static class VersionInfo
    {
        public static string Extension
        {
            get
            {
                try
                {
                    var assembly = typeof(VersionInfo).Assembly;
                    // The informational version is preferred because it can carry a prerelease
                    // tag. Trim drops any build suffix, so "1.4.0-beta+abc" becomes "1.4.0-beta".
                    // Without the attribute, the four-part assembly version is used.
                    var informational = (AssemblyInformationalVersionAttribute)
                        Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
                    if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                        return Trim(informational.InformationalVersion);
                    return assembly.GetName().Version.ToString();
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("versions: extension version unavailable: " + ex.Message);
                    return "unknown";
                }
            }
        }

        public static string Server
        {
            get
            {
                try
                {
                    // The server is looked for only at this fixed per-user path under local
                    // application data, so a copy installed anywhere else reports "not installed".
                    var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\vs-claude-mcp", "VsClaudeMcp.exe");
                    if (!File.Exists(exe)) return "not installed";
                    var info = FileVersionInfo.GetVersionInfo(exe);
                    // ProductVersion is preferred, and FileVersion is used only when it is blank.
                    var version = string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
                    return string.IsNullOrWhiteSpace(version) ? "unknown" : Trim(version);
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("versions: server version unavailable: " + ex.Message);
                    return "unknown";
                }
            }
        }

        public static string Protocol => "v" + BridgeProtocol.Version;

        public static string VisualStudio
        {
            get
            {
                try
                {
                    // MainModule can be null, hence the null-conditional; the version comes from
                    // that executable's file version resource.
                    var path = Process.GetCurrentProcess().MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) return "unknown";
                    var info = FileVersionInfo.GetVersionInfo(path);
                    var version = string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
                    return string.IsNullOrWhiteSpace(version) ? "unknown" : Trim(version);
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("versions: Visual Studio version unavailable: " + ex.Message);
                    return "unknown";
                }
            }
        }

        /// <summary>
        /// Each part is read afresh, so building the summary repeats the assembly, file and process
        /// lookups.
        /// </summary>
        public static string Summary =>
            "Wheelhouse " + Extension + " · server " + Server + " · bridge " + Protocol + " · Visual Studio " + VisualStudio;

        // The extension and the server number independently, so when they differ
        // the issue names both.
        public static string ReportIssueUrl
        {
            get
            {
                // For example, extension "1.2.0" with server "1.1.0" yields "1.2.0 (server
                // 1.1.0)", while equal versions yield just "1.2.0".
                var extension = Extension == Server
                    ? Extension
                    : Extension + " (server " + Server + ")";
                return "https://reports.example/issues/new?extension=" + Uri.EscapeDataString(extension) + "&vs=" + Uri.EscapeDataString(VisualStudio);
            }
        }

        private static string Trim(string version)
        {
            // Only the first '+' matters; with no '+', the whole string is kept, and surrounding
            // whitespace is trimmed either way.
            var build = version.IndexOf('+');
            return (build < 0 ? version : version.Substring(0, build)).Trim();
        }
    }
}
