using System;
using System.Text.RegularExpressions;

namespace VsClaudeMcp.Vsix
{
    /// <summary>The plain rules of the server's setup, apart from the files they act on.</summary>
    internal static class ServerSetupRules
    {
        // A Visual Studio hive root ends in its version and instance id, e.g. 17.0_1a2b3c4d; an
        // experimental or other suffixed hive adds to it: 17.0_1a2b3c4dExp.
        private static readonly Regex Hive = new Regex(@"\d+\.\d+_[0-9a-fA-F]{8}(?<suffix>[^\\/]*)$");

        /// <summary>True for a suffixed hive's root, such as the experimental instance's; false for the normal one or none.</summary>
        public static bool IsRootSuffixed(string registryRoot)
        {
            if (string.IsNullOrWhiteSpace(registryRoot)) return false;
            Match m = Hive.Match(registryRoot.Trim().TrimEnd('\\', '/'));
            return m.Success && m.Groups["suffix"].Value.Length > 0;
        }

        /// <summary>
        /// What to do with the installed server, given its version and the bundled one's, and
        /// whether the two copies are the same bytes. A newer installed copy is never replaced.
        /// </summary>
        public static ServerCopyDecision Decide(Version bundled, Version installed, bool sameFiles)
        {
            if (installed == null) return ServerCopyDecision.Install;
            int order = installed.CompareTo(bundled);
            if (order < 0) return ServerCopyDecision.Upgrade;
            if (order > 0) return ServerCopyDecision.InstalledIsNewer;
            return sameFiles ? ServerCopyDecision.UpToDate : ServerCopyDecision.Refresh;
        }
    }
}
