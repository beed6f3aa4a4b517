/*
 * Answers three editor queries from inside Visual Studio: process identity, the focused document,
 * and the loaded solution with its projects. Each public method must be called on the UI thread
 * and reads EnvDTE properties one at a time, each in its own try, so a property that throws leaves
 * a null or default value instead of failing the whole reply. Results are built with JsonWriter,
 * and every reply carries vsProcessId and bindingMethod. The project list is read from the
 * solution file on disk rather than from EnvDTE: .sln files through a line regex and .slnx files
 * through XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix {

  /// <summary>
  /// EnvDTE queries answered from inside the Visual Studio process itself: which instance
  /// this is, what document is active, and what solution and projects are loaded.
  /// </summary>
  internal sealed class DteTools {

    /// <summary>
    /// Copied into each JSON reply built here and into the replies of the diff tools.
    /// </summary>
    public const string BindingMethod = "vsix-inproc";

    /// <summary>Project type GUID of a classic .sln solution folder -- they are project
    /// nodes, but are skipped here.</summary>
    const string SolutionFolderSlnGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";

    /// <summary>ProjectKind guid -&gt; language, for .sln projects. A guid this map does not
    /// know falls back to the project file's extension (see LanguageFromExtension).</summary>
    static readonly Dictionary<string, string> KindToLanguage =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", "C#" }, // C# (.csproj)
        { "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}", "C#" }, // C# SDK-style (.csproj)
        { "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", "VB" }, // Visual Basic (.vbproj)
        { "{778DAE3C-4631-46EA-AA77-85C1314464D9}", "VB" }, // Visual Basic SDK-style (.vbproj)
        { "{F2A71F9B-5D33-465A-A702-920D77279786}", "F#" }, // F# (.fsproj)
        { "{6EC3EE1D-3C4E-46DD-8F32-0CC8E7565705}", "F#" }, // F# SDK-style (.fsproj)
        { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "C++" }  // C++ (.vcxproj)
      };

    /// <summary>
    /// Matches a whole .sln project line such as Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}")
    /// = "App", "src\App\App.csproj", "{...}", capturing kind, name App, relative path and project
    /// guid. Because both ends are anchored, a line with anything else before or after it is
    /// skipped.
    /// </summary>
    static readonly Regex SlnProjectLine = new Regex(
      "^Project\\(\"(?<kind>\\{[0-9A-Fa-f-]+\\})\"\\)\\s*=\\s*\"(?<name>[^\"]*)\",\\s*\"(?<path>[^\"]*)\",\\s*\"(?<guid>\\{[0-9A-Fa-f-]+\\})\"\\s*$",
      RegexOptions.Compiled);

    private readonly DTE2 _dte;

    public DteTools(DTE2 dte) {
      _dte = dte ?? throw new ArgumentNullException(nameof(dte));
    }

    /// <summary>
    /// get_bridge_info equivalent for the in-proc bindingMethod: which Visual Studio process
    /// this extension is running inside.
    /// </summary>
    internal string GetBridgeInfo() {
      // EnvDTE objects are only touched on the UI thread, so this throws at once when a caller has
      // not switched to it first.
      ThreadHelper.ThrowIfNotOnUIThread(nameof(GetBridgeInfo));

      string vsVersion = null;
      string vsEdition = null;
      // A failed read leaves the value null, which is written as null while the reply still
      // reports success.
      try { vsVersion = _dte.Version; } catch { }
      try { vsEdition = _dte.Edition; } catch { }

      var asm = typeof(DteTools).Assembly.GetName();

      // The pipe name is derived from the same process id that is reported as vsProcessId.
      return new JsonWriter()
        .BeginObject()
          .Prop("success", true)
          .Prop("protocolVersion", BridgeProtocol.Version)
          .Prop("extensionVersion", asm.Version?.ToString(3))
          .Prop("pipeName", BridgeProtocol.PipeName(CurrentProcessId()))
          .Prop("vsProcessId", CurrentProcessId())
          .Prop("vsVersion", vsVersion)
          .Prop("vsEdition", vsEdition)
          .Prop("logPath", BridgeLog.LogPath)
          .Prop("bindingMethod", BindingMethod)
        .EndObject()
        .ToString();
    }

    /// <summary>
    /// get_active_document equivalent: the open document that currently has focus, including
    /// its dirty state and the current selection in the editor.
    /// </summary>
    internal string GetActiveDocument() {
      ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveDocument));

      Document document = null;
      try { document = _dte.ActiveDocument; } catch { /* no window has focus: ActiveDocument throws COMException */ }

      // Having no focused document is a normal answer, so success stays true and only hasActive is
      // false.
      if (document == null) {
        return new JsonWriter()
          .BeginObject()
            .Prop("success", true)
            .Prop("hasActive", false)
            .Prop("note", "No active document in VS.")
            .Prop("vsProcessId", CurrentProcessId())
            .Prop("bindingMethod", BindingMethod)
          .EndObject()
          .ToString();
      }

      string name = null, fullName = null, language = null, kind = null;
      // These defaults are what gets reported when the property read fails, so an unreadable Saved
      // shows isDirty false.
      bool saved = true, readOnly = false;
      try { name = document.Name; } catch { }
      try { fullName = document.FullName; } catch { }
      try { language = document.Language; } catch { }
      try { kind = document.Kind; } catch { }
      try { saved = document.Saved; } catch { }
      try { readOnly = document.ReadOnly; } catch { }

      int? line = null, column = null;
      string selectedText = null;
      try {
        // Only text editors give a TextSelection; for other document kinds line, column and
        // selectedText stay null. The position is the top end of the selection, whichever way it
        // was made.
        if (document.Selection is TextSelection selection) {
          try { line = selection.TopPoint.Line; } catch { }
          try { column = selection.TopPoint.DisplayColumn; } catch { }
          try { selectedText = selection.Text; } catch { }
        }
      } catch { }

      string projectName = null, projectFile = null;
      try {
        // A file opened outside any project has no ProjectItem, so projectName and projectFile
        // stay null.
        var projectItem = document.ProjectItem;
        if (projectItem != null) {
          try { projectName = projectItem.ContainingProject.Name; } catch { }
          try { projectFile = projectItem.ContainingProject.FullName; } catch { }
        }
      } catch { }

      return new JsonWriter()
        .BeginObject()
          .Prop("success", true)
          .Prop("hasActive", true)
          .Prop("filePath", fullName)
          .Prop("name", name)
          .Prop("language", language)
          .Prop("kind", kind)
          .Prop("isDirty", !saved)
          .Prop("readOnly", readOnly)
          .Prop("line", line)
          .Prop("column", column)
          .Prop("selectedText", selectedText)
          .Prop("projectName", projectName)
          .Prop("projectFile", projectFile)
          .Prop("vsProcessId", CurrentProcessId())
          .Prop("bindingMethod", BindingMethod)
        .EndObject()
        .ToString();
    }

    /// <summary>
    /// get_project_info equivalent: the open solution, its startup project(s), every project
    /// listed in the solution file (solution folders excluded), and the active project.
    /// </summary>
    internal string GetProjectInfo() {
      ThreadHelper.ThrowIfNotOnUIThread(nameof(GetProjectInfo));

      var solution = _dte.Solution;
      bool isOpen = false;
      try { isOpen = solution != null && solution.IsOpen; } catch { /* not loaded yet */ }

      // This reply has an error property and a nested solution object with isOpen false, but no
      // success property, unlike the other replies in this class.
      if (!isOpen) {
        var empty = new JsonWriter();
        empty.BeginObject()
          .Prop("error", "No solution is open")
          .Prop("vsProcessId", CurrentProcessId())
          .Prop("bindingMethod", BindingMethod)
          .Name("solution").BeginObject().Prop("isOpen", false).EndObject();
        return empty.EndObject().ToString();
      }

      string solutionFile = null;
      try { solutionFile = solution.FullName; } catch { }

      string format = null;
      var projects = new List<SlnProject>();
      // An unsaved solution has no file, which leaves format null and the project list empty. Any
      // extension other than sln or slnx is still reported as format, but no projects are read.
      if (!string.IsNullOrEmpty(solutionFile) && File.Exists(solutionFile)) {
        format = Path.GetExtension(solutionFile).TrimStart('.').ToLowerInvariant();
        if (format == "sln") {
          projects = ReadSlnProjects(solutionFile);
        } else if (format == "slnx") {
          projects = ReadSlnxProjects(solutionFile);
        }
      }

      var startupProjects = new List<string>();
      try {
        // StartupProjects comes back as a plain object; when it is an array, each non-null entry
        // is turned into a string with ToString.
        if (solution.SolutionBuild.StartupProjects is Array startup) {
          foreach (var item in startup) {
            if (item != null) startupProjects.Add(item.ToString());
          }
        }
      } catch { }

      string activeProjectName = null;
      try {
        // Only the first selected project counts. Its Name is used, with UniqueName as the
        // fallback when Name is empty or cannot be read.
        if (_dte.ActiveSolutionProjects is Array active && active.Length > 0 && active.GetValue(0) is Project activeProject) {
          try { activeProjectName = activeProject.Name; } catch { }
          if (string.IsNullOrEmpty(activeProjectName)) {
            try { activeProjectName = activeProject.UniqueName; } catch { }
          }
        }
      } catch { }

      var writer = new JsonWriter();
      // The reply is laid out as the solution object (with its startupProjects array), then the
      // projects array, then activeProjectName, all at the top level.
      writer.BeginObject()
        .Prop("vsProcessId", CurrentProcessId())
        .Prop("bindingMethod", BindingMethod)
        .Name("solution").BeginObject()
          .Prop("isOpen", true)
          .Prop("fileName", solutionFile)
          .Prop("format", format)
          .Prop("projectCount", projects.Count)
          .Name("startupProjects").BeginArray();
      foreach (var sp in startupProjects) writer.Value(sp);
      writer.EndArray()
        .EndObject();

      writer.Name("projects").BeginArray();
      foreach (var p in projects) {
        writer.BeginObject()
          .Prop("name", p.Name)
          .Prop("fileName", p.FileName)
          .Prop("kind", p.Kind)
          .Prop("language", p.Language)
          .Prop("projectGuid", p.ProjectGuid)
          .Prop("exists", p.Exists)
        .EndObject();
      }
      writer.EndArray();

      writer.Prop("activeProjectName", activeProjectName);
      return writer.EndObject().ToString();
    }

    /// <summary>
    /// The extension match ignores case, e.g. "Web.ESPROJ" gives ".esproj" and then "JavaScript". A
    /// null or empty path, or an unlisted extension, gives null.
    /// </summary>
    internal static string LanguageFromExtension(string path) {
      if (string.IsNullOrEmpty(path)) return null;
      switch (Path.GetExtension(path).ToLowerInvariant()) {
        case ".csproj": return "C#";
        case ".vbproj": return "VB";
        case ".fsproj": return "F#";
        case ".vcxproj": return "C++";
        case ".pyproj": return "Python";
        case ".njsproj": return "JavaScript";
        case ".esproj": return "JavaScript";
        default: return null;
      }
    }

    /// <summary>
    /// Reads the file line by line and keeps only lines that match SlnProjectLine, skipping
    /// solution folders. Each relative path is resolved against the solution's directory.
    /// </summary>
    private static List<SlnProject> ReadSlnProjects(string solutionPath) {
      var result = new List<SlnProject>();
      string dir = Path.GetDirectoryName(solutionPath);

      foreach (var rawLine in File.ReadLines(solutionPath)) {
        var m = SlnProjectLine.Match(rawLine);
        if (!m.Success) continue;

        var kindGuid = m.Groups["kind"].Value;
        if (string.Equals(kindGuid, SolutionFolderSlnGuid, StringComparison.OrdinalIgnoreCase)) continue;

        string fullPath = null;
        // GetFullPath throws on a malformed path; fullPath then stays null, so Exists stays false
        // and any extension fallback for the language gives null.
        try { fullPath = Path.GetFullPath(Path.Combine(dir, m.Groups["path"].Value)); } catch { }

        string language;
        // The kind guid is tried first; only an unknown kind falls back to the project file's
        // extension.
        if (!KindToLanguage.TryGetValue(kindGuid, out language)) {
          language = LanguageFromExtension(fullPath);
        }

        bool exists = false;
        if (fullPath != null) {
          try { exists = File.Exists(fullPath); } catch { }
        }

        result.Add(new SlnProject {
          Name = m.Groups["name"].Value,
          FileName = fullPath,
          Kind = kindGuid,
          Language = language,
          ProjectGuid = m.Groups["guid"].Value,
          Exists = exists
        });
      }
      return result;
    }

    private static List<SlnProject> ReadSlnxProjects(string solutionPath) {
      var result = new List<SlnProject>();
      string dir = Path.GetDirectoryName(solutionPath);
      try {
        var doc = new XmlDocument();
        doc.Load(solutionPath);
        // The //Project query finds Project elements at any depth, including ones nested inside
        // folder elements.
        XmlNodeList nodes = doc.SelectNodes("//Project");
        if (nodes == null) return result;
        foreach (XmlNode node in nodes) {
          if (!(node is XmlElement element)) continue;
          var path = element.GetAttribute("Path");
          // Entries without a Path are skipped. The name is taken from the file name, e.g.
          // "src/App/App.csproj" gives "App", and Kind and ProjectGuid stay null because nothing
          // here reads them from .slnx.
          if (string.IsNullOrEmpty(path)) continue;
          string fullPath = null;
          try { fullPath = Path.GetFullPath(Path.Combine(dir, path)); } catch { }
          bool exists = false;
          if (fullPath != null) {
            try { exists = File.Exists(fullPath); } catch { }
          }
          result.Add(new SlnProject {
            Name = Path.GetFileNameWithoutExtension(path),
            FileName = fullPath,
            Kind = null,
            Language = LanguageFromExtension(fullPath),
            ProjectGuid = null,
            Exists = exists
          });
        }
      } catch { /* malformed .slnx: report what was read so far */ }
      return result;
    }

    private static int CurrentProcessId() {
      // Disposing the Process object releases its handle; only the id is kept.
      using (var p = System.Diagnostics.Process.GetCurrentProcess()) return p.Id;
    }

    /// <summary>
    /// One row of the projects array, filled by either solution reader.
    /// </summary>
    private sealed class SlnProject {
      public string Name;
      public string FileName;
      public string Kind;
      public string Language;
      public string ProjectGuid;
      public bool Exists;
    }
  }
}
