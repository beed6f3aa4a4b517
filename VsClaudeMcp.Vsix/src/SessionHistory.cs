using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// What Claude Code already wrote on this machine about sessions it ran, one line per event, in
    /// ~/.claude/projects/&lt;the working directory spelled out&gt;/&lt;session&gt;.jsonl.
    ///
    /// One file a session. The panel lists the same sessions the terminal would, because it launches
    /// the same binary in the same working directory. Replaying reads a whole conversation; listing
    /// only reads the beginning of a file, for the label and the branch.
    /// </summary>
    internal static class SessionHistory
    {
        // How far into a file listing reads looking for the working directory, branch and first prompt.
        private const int MaxLinesScanned = 400;

        /// <summary>
        /// Reads the conversation a session recorded: every message the user typed and every answer, in order.
        /// </summary>
        /// <param name="workingDirectory">The session's working directory, which decides which directory under <c>~/.claude/projects</c> the file is in.</param>
        /// <param name="sessionId">The UUID in the file's name.</param>
        /// <param name="maxMessages">Keep only this many of the newest; 0 keeps them all.</param>
        public static IList<TranscriptEntry> LoadConversation(string workingDirectory, string sessionId, int maxMessages)
        {
            var entries = new List<TranscriptEntry>();
            if (String.IsNullOrEmpty(sessionId))
            {
                return entries;
            }

            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".claude", "projects", MangleDirectory(workingDirectory ?? ""), sessionId + ".jsonl");
                if (!File.Exists(path))
                {
                    BridgeLog.Write("history: no transcript at " + path);
                    return entries;
                }

                // FileShare.ReadWrite: claude appends while this reads.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        JObject json;
                        try
                        {
                            // A line claude is still writing can be cut off mid-object; it fails
                            // to parse here and is skipped instead of ending the replay.
                            json = JObject.Parse(line);
                        }
                        catch
                        {
                            continue;
                        }

                        // Only the events that were a conversation. "user" and "assistant" both carry
                        // message.content, but neither will always be a plain string; FirstText works out
                        // what was said in either shape.
                        var type = (string)json["type"];
                        if (type != "user" && type != "assistant")
                        {
                            continue;
                        }
                        var text = FirstText(json["message"]);
                        // Null when every part was filtered out by Usable, such as tool results or
                        // markup, so those events leave no empty bubble.
                        if (text == null)
                        {
                            continue;
                        }

                        // A compaction writes a "user" line holding the summary the conversation was
                        // replaced with. Shown as a lifecycle label instead, with the summary itself kept
                        // in Detail.
                        if (type == "user"
                            && (((bool?)json["isCompactSummary"]) == true
                                || StreamJsonProtocol.LooksLikeCompactSummary(text)))
                        {
                            // The compaction check runs before the plain user entry is added, so a
                            // summary never appears as something the user typed.
                            entries.Add(new TranscriptEntry(TranscriptKind.Compaction, "Context compaction complete") { Detail = text });
                            continue;
                        }

                        entries.Add(new TranscriptEntry(type == "user" ? TranscriptKind.User : TranscriptKind.Assistant, text));
                    }
                }

                // Keep the newest maxMessages.
                if (maxMessages > 0 && entries.Count > maxMessages)
                {
                    // RemoveRange drops the oldest from the front so the tail survives in order:
                    // with 250 entries and maxMessages 100, entries 0 to 149 go and the last 100
                    // stay.
                    entries.RemoveRange(0, entries.Count - maxMessages);
                }
            }
            catch (Exception ex)
            {
                // Any failure after the file opened still returns whatever was read up to that
                // point, never an exception to the panel.
                BridgeLog.Write("history: could not replay " + sessionId + ": " + ex.Message);
            }
            return entries;
        }

        /// <summary>Up to <paramref name="max"/> sessions recorded for <paramref name="workingDirectory"/>, newest first.</summary>
        public static IList<SessionSummary> Recent(string workingDirectory, int max)
        {
            var found = new List<SessionSummary>();
            if (String.IsNullOrEmpty(workingDirectory))
            {
                return found;
            }

            string directory;
            FileInfo[] files;
            try
            {
                directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".claude", "projects", MangleDirectory(workingDirectory));
            }
            catch (Exception ex)
            {
                BridgeLog.Write("history: could not build the transcript path: " + ex.Message);
                return found;
            }
            if (!Directory.Exists(directory))
            {
                // Not an error: a directory claude has never run a session in.
                BridgeLog.Write("history: no recorded sessions at " + directory);
                return found;
            }

            try
            {
                // Sorting by last write time before summarising is what lets the loop below stop
                // early and still return the newest sessions.
                files = new DirectoryInfo(directory).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("history: could not list " + directory + ": " + ex.Message);
                return found;
            }
            // Newest first already; stop reading files the moment there are enough to show.
            foreach (var f in files)
            {
                // A max of zero or less returns an empty list without opening any file.
                if (found.Count >= max)
                {
                    break;
                }
                // Null summaries are files whose recorded cwd differs or is absent; they do not
                // count toward max, so more files may be read to fill it.
                var summary = Summarise(f, workingDirectory);
                if (summary != null)
                {
                    found.Add(summary);
                }
            }
            return found;
        }

        // ---- internals ----

        // Claude names each project's folder after its working directory with every character that isn't
        // a letter or a digit made a '-'.
        internal static string MangleDirectory(string path)
        {
            // Two different directories can mangle to the same name, such as "C:\a b" and
            // "C:\a-b", which is why Summarise still compares the recorded cwd.
            var chars = path.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!Char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = '-';
                }
            }
            return new string(chars);
        }

        // Reads the start of one session file for its working directory, branch and first prompt.
        // Null when the file records no working directory or another one than expected.
        private static SessionSummary Summarise(FileInfo file, string expectedCwd)
        {
            try
            {
                string cwd = null;
                string firstPrompt = null;
                string branch = null;
                var sessionId = Path.GetFileNameWithoutExtension(file.Name);
                using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    // The limit bounds the cost of listing a long session; a file whose first
                    // prompt comes later than this is still listed, only without a label.
                    for (var i = 0; i < MaxLinesScanned; i++)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        JObject json;
                        try
                        {
                            json = JObject.Parse(line);
                        }
                        catch
                        {
                            continue;
                        }

                        // Each field keeps its first non-empty value; later lines never overwrite
                        // it.
                        if (cwd == null)
                        {
                            cwd = (string)json["cwd"];
                        }
                        if (branch == null)
                        {
                            var gitBranch = (string)json["gitBranch"];
                            if (!String.IsNullOrWhiteSpace(gitBranch))
                            {
                                branch = gitBranch;
                            }
                        }
                        if (firstPrompt == null && (string)json["type"] == "user")
                        {
                            firstPrompt = FirstText(json["message"]);
                        }
                        // Stops as soon as all three are known, usually within the first few
                        // lines.
                        if (cwd != null && firstPrompt != null && branch != null)
                        {
                            break;
                        }
                    }
                }

                if (cwd == null)
                {
                    return null;
                }
                // SamePath ignores case and a trailing separator, so "C:\Repo\" and "c:\repo"
                // count as the same directory.
                if (!SamePath(cwd, expectedCwd))
                {
                    BridgeLog.Write("history: skipping " + file.Name + " (recorded cwd " + cwd + ")");
                    return null;
                }
                return new SessionSummary
                {
                    SessionId = sessionId,
                    FirstPrompt = Shorten(firstPrompt),
                    LastActivityLocal = file.LastWriteTime,
                    WorkingDirectory = cwd,
                    GitBranch = branch,
                };
            }
            catch (Exception ex)
            {
                BridgeLog.Write("history: could not read " + file.Name + ": " + ex.Message);
                return null;
            }
        }

        // The text of a message, whether its content is a plain string or an array of parts.
        private static string FirstText(JToken message)
        {
            if (message == null)
            {
                return null;
            }
            var content = message["content"];
            if (content == null)
            {
                return null;
            }
            if (content.Type == JTokenType.String)
            {
                // A string content goes through the same Usable filter as array parts, so the two
                // shapes are treated alike.
                return Usable((string)content);
            }
            var parts = content as JArray;
            if (parts == null)
            {
                return null;
            }

            var texts = new List<string>();
            foreach (var part in parts)
            {
                // Only "text" parts count; tool_use, tool_result and other part types are passed
                // over.
                if ((string)part["type"] != "text")
                {
                    continue;
                }
                var text = Usable((string)part["text"]);
                if (text != null)
                {
                    texts.Add(text);
                }
            }
            if (texts.Count == 0)
            {
                return null;
            }
            // Several text parts are joined with a blank line between them: parts "a" and "b" give
            // "a", an empty line, then "b".
            return String.Join(Environment.NewLine + Environment.NewLine, texts.ToArray());
        }

        // Null for text the user didn't write: markup, caveats and one-line bracketed notes.
        private static string Usable(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var trimmed = text.Trim();
            // A leading '<' covers tag-wrapped text such as command output, which the user did not
            // type.
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                return null;
            }
            if (trimmed.StartsWith("Caveat:", StringComparison.Ordinal))
            {
                return null;
            }
            // Only a single-line bracketed note is dropped; bracketed text spanning several lines
            // is kept as written.
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal) && trimmed.IndexOf('\n') < 0)
            {
                return null;
            }
            return trimmed;
        }

        // One line of at most 70 characters.
        private static string Shorten(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var line = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Repeated until no double space is left, since one Replace turns four spaces into
            // two, not one.
            while (line.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                line = line.Replace("  ", " ");
            }
            if (line.Length > 70)
            {
                // 69 characters plus the ellipsis keep the label at 70 at most; TrimEnd avoids a
                // space before the ellipsis.
                return line.Substring(0, 69).TrimEnd() + "…";
            }
            return line;
        }

        private static bool SamePath(string a, string b)
        {
            string Norm(string p)
            {
                try
                {
                    // A path GetFullPath rejects is compared as given instead of failing the whole
                    // comparison.
                    p = Path.GetFullPath(p);
                }
                catch
                {
                }
                return p.TrimEnd('\\', '/');
            }

            if (a == null || b == null)
            {
                return false;
            }
            return String.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
