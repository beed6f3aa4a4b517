/*
 * Keeps five panel settings as int fields read and written through Volatile, and mirrors them to a
 * name=value text file under local application data. Load fills the fields from that file without
 * saving or raising Changed. Each setter goes through Update, which does nothing for an unchanged
 * value and otherwise stores it, rewrites the whole file and then raises Changed. Booleans are
 * held as 1 or 0, and the two enum-backed settings as their integer values.
 */
using System;
using System.IO;
using System.Threading;

namespace VsClaudeMcp.Vsix;

/// <summary>
/// The assistant panel's settings other than the font size (that lives with
/// <see cref="PanelFont"/>), kept between sessions.
/// </summary>
internal static class PanelSettings
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VsClaudeMcp",
        "panel.settings");

    /// <summary>
    /// These are the start-up values used when the file is missing or lacks a key: written files 0,
    /// the three flags on, and remote control -1.
    /// </summary>
    private static int _writtenFiles = 0;
    private static int _markEditedLines = 1;
    private static int _streamReplies = 1;
    private static int _statusBarProgress = 1;
    private static int _remoteControl = -1;

    public static WrittenFilesPolicy ShowWrittenFiles => (WrittenFilesPolicy)Volatile.Read(ref _writtenFiles);
    public static bool MarkEditedLines => Volatile.Read(ref _markEditedLines) != 0;
    public static bool StreamReplies => Volatile.Read(ref _streamReplies) != 0;
    public static bool StatusBarProgress => Volatile.Read(ref _statusBarProgress) != 0;
    public static RemoteControlChoice RemoteControl => (RemoteControlChoice)Volatile.Read(ref _remoteControl);

    /// <summary>Raised when a setting changes.</summary>
    public static event EventHandler? Changed;

    public static void SetShowWrittenFiles(WrittenFilesPolicy value) => Update(ref _writtenFiles, (int)value);
    public static void SetMarkEditedLines(bool value) => Update(ref _markEditedLines, value ? 1 : 0);
    public static void SetStreamReplies(bool value) => Update(ref _streamReplies, value ? 1 : 0);
    public static void SetStatusBarProgress(bool value) => Update(ref _statusBarProgress, value ? 1 : 0);

    /// <summary>
    /// Stores 1 or 0, so once called, the initial -1 is replaced.
    /// </summary>
    public static void SetRemoteControl(bool value) => Update(ref _remoteControl, value ? 1 : 0);

    private static void Update(ref int field, int value)
    {
        // Returning early on an equal value avoids a file write and a Changed event for calls that
        // change nothing.
        if (Volatile.Read(ref field) == value)
            return;
        Volatile.Write(ref field, value);
        Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Load()
    {
        try
        {
            if (!File.Exists(StatePath))
                return;
            foreach (var line in File.ReadAllLines(StatePath))
            {
                var separator = line.IndexOf('=');
                // Skips lines with no '=' (IndexOf gives -1) or with an empty name (index 0);
                // unknown names fall through the switch untouched.
                if (separator <= 0)
                    continue;
                var name = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                switch (name)
                {
                    case "showWrittenFiles":
                        // TryParse also accepts numeric text such as "99", so IsDefined rejects
                        // values outside the enum and the field keeps its previous value.
                        if (Enum.TryParse<WrittenFilesPolicy>(value, ignoreCase: true, out var policy)
                            && Enum.IsDefined(typeof(WrittenFilesPolicy), policy))
                            Volatile.Write(ref _writtenFiles, (int)policy);
                        break;
                    case "markEditedLines":
                        // Any text other than exactly "0" counts as on, including an empty value.
                        Volatile.Write(ref _markEditedLines, value != "0" ? 1 : 0);
                        break;
                    case "streamReplies":
                        Volatile.Write(ref _streamReplies, value != "0" ? 1 : 0);
                        break;
                    case "statusBarProgress":
                        Volatile.Write(ref _statusBarProgress, value != "0" ? 1 : 0);
                        break;
                    case "remoteControl":
                        if (Enum.TryParse<RemoteControlChoice>(value, ignoreCase: true, out var remote)
                            && Enum.IsDefined(typeof(RemoteControlChoice), remote))
                            Volatile.Write(ref _remoteControl, (int)remote);
                        break;
                }
            }
            // Logged after every successful read, even when no line matched a known name.
            BridgeLog.Write($"settings: restored {Describe()}");
        }
        catch (Exception ex)
        {
            BridgeLog.Write($"settings: could not restore: {ex.Message}");
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // All five settings are written on each save, replacing the file, so changing one
            // setting also stores the current values of the rest.
            File.WriteAllLines(StatePath, new[]
            {
                $"showWrittenFiles={ShowWrittenFiles}",
                $"markEditedLines={(MarkEditedLines ? "1" : "0")}",
                $"streamReplies={(StreamReplies ? "1" : "0")}",
                $"statusBarProgress={(StatusBarProgress ? "1" : "0")}",
                $"remoteControl={RemoteControl}",
            });
        }
        catch (Exception ex)
        {
            BridgeLog.Write($"settings: could not save: {ex.Message}");
        }
    }

    private static string Describe() =>
        $"showWrittenFiles={ShowWrittenFiles}, markEditedLines={MarkEditedLines}, streamReplies={StreamReplies}, statusBarProgress={StatusBarProgress}, remoteControl={RemoteControl}";
}
