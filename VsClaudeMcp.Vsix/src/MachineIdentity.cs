using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// A stable id for this machine, sent with every licence check and bound into the token: a
    /// hash of Windows' MachineGuid (of /etc/machine-id elsewhere, else the machine's name), so the
    /// id itself says nothing about the machine.
    /// </summary>
    internal static class MachineIdentity
    {
        public static string ForThisMachine()
        {
            string source = null;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    source = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) { BridgeLog.Write("licence: MachineGuid unavailable: " + ex.Message); }
            if (string.IsNullOrWhiteSpace(source))
            {
                try { if (File.Exists("/etc/machine-id")) source = File.ReadAllText("/etc/machine-id").Trim(); }
                catch (Exception ex) { BridgeLog.Write("licence: /etc/machine-id unavailable: " + ex.Message); }
            }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("vs-claude-mcp/" + source.Trim().ToLowerInvariant()));
                var id = new StringBuilder();
                for (int i = 0; i < 16; i++) id.Append(hash[i].ToString("x2"));
                return id.ToString();
            }
        }
    }
}
