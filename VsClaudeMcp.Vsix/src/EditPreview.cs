using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix {

  /// <summary>
  /// What a file-changing tool call would leave on disk, worked out from its arguments
  /// without performing it.
  /// </summary>
  internal static class EditPreview {

    /// <summary>
    /// Only these exact, case-sensitive tool names count as file changes.
    /// </summary>
    public static bool IsFileMutation(string toolName) {
      if (string.IsNullOrEmpty(toolName)) return false;
      return toolName == "Edit" || toolName == "Write" || toolName == "NotebookEdit"
        || toolName == "mcp__vs-claude-mcp__edit_file";
    }

    public static string FilePath(JObject input) => (string)input?["file_path"];

    /// <summary>
    /// The content the file would have, or null when it cannot be worked out from the
    /// tool's arguments.
    /// </summary>
    public static string Proposed(string toolName, JObject input) {
      if (input == null) return null;
      var path = FilePath(input);
      if (string.IsNullOrEmpty(path)) return null;
      try {
        switch (toolName) {
          case "Write":
            // Write replaces the whole file, so its content is the preview; a missing content
            // yields null.
            return (string)input["content"];
          case "Edit":
          case "mcp__vs-claude-mcp__edit_file":
            return ApplyReplacement(path, input);
          default:
            return null;
        }
      } catch (Exception e) {
        BridgeLog.Write("review: could not build a preview for " + toolName + ": " + e.Message);
        return null;
      }
    }

    /// <summary>
    /// An ordinal string substitution: every occurrence when replace_all is set, otherwise
    /// the first one only.
    /// </summary>
    static string ApplyReplacement(string path, JObject input) {
      var oldString = (string)input["old_string"];
      // A missing new_string means deleting the match.
      var newString = (string)input["new_string"] ?? "";
      if (oldString == null) return null;

      var current = File.Exists(path) ? File.ReadAllText(path) : "";
      // With replace_all an absent match returns the file unchanged instead of null.
      if (((bool?)input["replace_all"]) == true) {
        // String.Replace throws on an empty old_string; the catch in Proposed then returns null.
        return current.Replace(oldString, newString);
      }

      var first = current.IndexOf(oldString, StringComparison.Ordinal);
      if (first < 0) return null; // old_string did not match: nothing would be written
      // Worked example: "abcabc" with old "bc", new "X" gives "aXabc", only the first match
      // replaced.
      return current.Substring(0, first) + newString + current.Substring(first + oldString.Length);
    }
  }
}
