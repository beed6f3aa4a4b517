/*
 * Changes a single project's references (another project, an assembly or package, or a COM type
 * library), and adds projects to or removes them from the open solution; each tool takes a JSON
 * argument string and returns a JSON result string. Each entry point reads its arguments with
 * JsonScanner, resolves named projects through ProjectTools.FindProjectAsync, then switches to the
 * UI thread before touching DTE or VSLangProj objects, because the helpers that use them assert
 * they run there. Every change is preceded by a lookup, so repeating a request reports
 * changed=false instead of failing. Successful reference changes save the project, successful add
 * or remove saves the solution, and every response is closed by Finish, which appends the process
 * id and binding method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using VSLangProj;
using VsClaudeMcp.Contracts;
using Task = System.Threading.Tasks.Task;

namespace VsClaudeMcp.Vsix
{
    /// <summary>The solution-structure tools: a project's references, and
    /// adding projects to or removing them from the open solution. Both go
    /// through DTE, so they need the UI thread.</summary>
    internal sealed class SolutionTools
    {
        /// <summary>EnvDTE's solution-folder Kind.</summary>
        private const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        /// <summary>
        /// Root automation object; every solution-level read and write in this class goes through
        /// it.
        /// </summary>
        private readonly DTE2 _dte;
        /// <summary>
        /// Used to hop onto the UI thread after each await, since the DTE calls that follow must
        /// run there.
        /// </summary>
        private readonly JoinableTaskFactory _jtf;
        /// <summary>
        /// Resolves a user-supplied project name or path to a ProjectLookup, whose FailureJson is
        /// non-null when no project matches.
        /// </summary>
        private readonly ProjectTools _projects;

        /// <summary>
        /// All three dependencies are required; a null argument throws at construction rather than
        /// failing later inside a tool call.
        /// </summary>
        public SolutionTools(DTE2 dte, JoinableTaskFactory jtf, ProjectTools projects)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        }

        // --------------------------------------------------------------- references

        /// <summary>Adds or removes, on one project, a project reference, an
        /// assembly/package reference, or a type-library (COM) reference.</summary>
        public async Task<string> ProjectReferencesAsync(string argumentsJson, CancellationToken ct)
        {
            // Malformed JSON yields an empty dictionary, so bad input comes back as "project is
            // required." rather than as an exception.
            var args = ReadArgs(argumentsJson);
            var project = Trimmed(JsonScanner.Get(args, "project"));
            // Lowercased so "Add" or "REMOVE" are accepted; a missing action becomes an empty
            // string, which the check below rejects.
            var action = (Trimmed(JsonScanner.Get(args, "action")) ?? "").ToLowerInvariant();
            var referenceProject = Trimmed(JsonScanner.Get(args, "reference_project"));
            var assembly = Trimmed(JsonScanner.Get(args, "assembly"));
            var com = Trimmed(JsonScanner.Get(args, "com"));
            var comVersion = Trimmed(JsonScanner.Get(args, "com_version"));

            if (project == null) return Failure("project is required.");
            if (action != "add" && action != "remove") return Failure("action must be add or remove.");
            // Exactly one reference source must be given: passing both assembly and com counts 2
            // and fails, passing none counts 0 and fails.
            if (new[] { referenceProject, assembly, com }.Count(v => v != null) != 1)
                return Failure("Pass exactly one of reference_project (another project in the solution), " +
                    "assembly (a DLL path or an assembly name) or com (a type library GUID).");

            // Both lookups finish before the thread switch, and a lookup's failure JSON is
            // returned unchanged so the caller sees ProjectTools' own message.
            var found = await _projects.FindProjectAsync(project, ct);
            if (found.FailureJson != null) return found.FailureJson;

            ProjectTools.ProjectLookup target = null;
            if (referenceProject != null)
            {
                target = await _projects.FindProjectAsync(referenceProject, ct);
                if (target.FailureJson != null) return target.FailureJson;
            }

            // From here on every call touches DTE or VSLangProj objects, and each helper below
            // asserts it is on the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);

            VSProject vsProject = null;
            // Reading Project.Object can throw for some project types; a throw is treated the same
            // as a project that is not a VSProject.
            try { vsProject = found.Project.Object as VSProject; }
            catch { vsProject = null; }
            if (vsProject == null)
                return Failure(found.Name + " does not expose references through VSLangProj (C++ and some " +
                    "other project types do not), so they cannot be changed here.");

            // UniqueName is compared case-insensitively, so the same project named two ways is
            // still caught before VS is asked to add it.
            if (target != null && string.Equals(target.UniqueName, found.UniqueName, StringComparison.OrdinalIgnoreCase))
                return Failure("A project cannot reference itself.");

            // reference starts as the caller's text and is replaced through the out parameters by
            // the name Visual Studio reports, which is what the response shows.
            string kind, reference, note = null;
            bool changed;
            try
            {
                if (target != null)
                {
                    kind = "project";
                    reference = target.Name;
                    changed = action == "add"
                        ? AddProjectReference(vsProject, target.Project)
                        : RemoveProjectReference(vsProject, target.UniqueName);
                }
                else if (assembly != null)
                {
                    kind = "assembly";
                    reference = assembly;
                    changed = action == "add"
                        ? AddAssemblyReference(vsProject, assembly, out reference)
                        : RemoveAssemblyReference(vsProject, assembly, out reference);
                }
                else
                {
                    kind = "com";
                    string error;
                    // A bad GUID, an unregistered library with no com_version, or a malformed
                    // version returns the parser's message before anything is changed.
                    var identity = ParseComIdentity(com, comVersion, out error);
                    if (identity == null) return Failure(error);
                    reference = identity.Describe();
                    changed = action == "add"
                        ? AddComReference(vsProject, identity, out reference)
                        : RemoveComReference(vsProject, identity, out reference);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the add or remove becomes a failure response carrying the
                // innermost message and the project name.
                return Failure("Visual Studio refused to " + action + " the reference: " + Unwrap(ex), found);
            }

            // changed is false when the add found an existing match or the remove found none; that
            // case still succeeds, with a note instead of an error.
            if (!changed)
                note = action == "add"
                    ? reference + " is already referenced by " + found.Name + "; nothing changed."
                    : reference + " is not referenced by " + found.Name + "; nothing changed.";

            // The project is saved only when a reference actually changed; projectSaved is also
            // false when the project was already saved or saving failed.
            var projectSaved = changed && SaveProject(found.Project);

            var w = new JsonWriter()
                .BeginObject()
                .Prop("success", true)
                .Prop("action", action)
                .Prop("project", found.Name)
                .Prop("kind", kind)
                .Prop("reference", reference)
                .Prop("changed", changed)
                .Prop("projectSaved", projectSaved);
            if (note != null) w.Prop("note", note);
            // The reference list is written even when nothing changed, so the caller always sees
            // the current state.
            WriteReferences(w, vsProject);
            return Finish(w);
        }

        /// <summary>
        /// Returns false without touching the project when a reference to the target already
        /// exists; otherwise adds it through VSLangProj and returns true.
        /// </summary>
        private static bool AddProjectReference(VSProject vsProject, Project target)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AddProjectReference));
            string uniqueName = null;
            // A UniqueName that cannot be read is passed on as null to the lookup.
            try { uniqueName = target.UniqueName; }
            catch { }
            if (FindProjectReference(vsProject, uniqueName) != null) return false;
            vsProject.References.AddProject(target);
            return true;
        }

        /// <summary>
        /// Returns false when no reference points at the target; otherwise removes the matching
        /// reference and returns true.
        /// </summary>
        private static bool RemoveProjectReference(VSProject vsProject, string targetUniqueName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RemoveProjectReference));
            var reference = FindProjectReference(vsProject, targetUniqueName);
            if (reference == null) return false;
            reference.Remove();
            return true;
        }

        private static Reference FindProjectReference(VSProject vsProject, string targetUniqueName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindProjectReference));
            // Matching on the source project's UniqueName, not on the reference
            // name, because the reference name is not guaranteed to be the
            // project name.
            foreach (Reference reference in vsProject.References)
            {
                // SourceProject is null, or throws, for references that are not project
                // references; those are skipped.
                Project source = null;
                try { source = reference.SourceProject; }
                catch { source = null; }
                if (source == null) continue;
                string sourceName = null;
                try { sourceName = source.UniqueName; }
                catch { }
                if (string.Equals(sourceName, targetUniqueName, StringComparison.OrdinalIgnoreCase)) return reference;
            }
            return null;
        }

        /// <summary>
        /// Input with a slash or backslash, or ending in ".dll", is treated as a file path:
        /// "lib\Foo.dll" is looked up as "Foo" and added by full path, while "System.Xml" is looked
        /// up and added as a name. A relative path is resolved against the process's current
        /// directory by Path.GetFullPath.
        /// </summary>
        private static bool AddAssemblyReference(VSProject vsProject, string assembly, out string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AddAssemblyReference));
            name = assembly;
            bool looksLikeAPath = assembly.IndexOfAny(new[] { '\\', '/' }) >= 0
                || assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var bareName = looksLikeAPath ? Path.GetFileNameWithoutExtension(assembly) : assembly;
            // When a reference with that name exists, name takes the existing reference's spelling
            // and nothing is added.
            var existing = FindAssemblyReference(vsProject, bareName);
            if (existing != null)
            {
                try { name = existing.Name; } catch { }
                return false;
            }
            var added = vsProject.References.Add(looksLikeAPath ? Path.GetFullPath(assembly) : assembly);
            // name becomes the name Visual Studio gave the new reference, which can differ from
            // the path or text passed in.
            try { if (added != null) name = added.Name; } catch { }
            return true;
        }

        private static bool RemoveAssemblyReference(VSProject vsProject, string assembly, out string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RemoveAssemblyReference));
            name = assembly;
            // Uses the same path-or-name rule as the add, so the same input finds the same
            // reference in both directions.
            var bareName = (assembly.IndexOfAny(new[] { '\\', '/' }) >= 0
                || assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                ? Path.GetFileNameWithoutExtension(assembly) : assembly;
            var reference = FindAssemblyReference(vsProject, bareName);
            if (reference == null) return false;
            try { name = reference.Name; } catch { }
            reference.Remove();
            return true;
        }

        /// <summary>
        /// Matches by reference Name against the bare assembly name, case-insensitively; project
        /// and COM references are skipped so only assembly and package references can match, and
        /// any reference whose properties throw is ignored.
        /// </summary>
        private static Reference FindAssemblyReference(VSProject vsProject, string bareName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindAssemblyReference));
            foreach (Reference reference in vsProject.References)
            {
                try
                {
                    if (reference.SourceProject != null) continue;  // a project reference, not this
                    if (reference.Type == prjReferenceType.prjReferenceTypeActiveX) continue;  // a COM reference, not this
                    if (string.Equals(reference.Name, bareName, StringComparison.OrdinalIgnoreCase)) return reference;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Accepts "{GUID}", "{GUID}\Major.Minor" or "{GUID}\Major.Minor\Lcid". For "{GUID}\1.a\9"
        /// with no com_version, parts has 3 entries, version is "1.a", Lcid is 9, and the result is
        /// Major 1, Minor 10. Returns null with error set on any failure.
        /// </summary>
        private static ComIdentity ParseComIdentity(string com, string version, out string error)
        {
            error = null;
            // {GUID} or {GUID}\Major.Minor or {GUID}\Major.Minor\Lcid, as
            // get_project_info reports an existing reference's identity.
            var parts = com.Split('\\');
            Guid typeLib;
            if (!Guid.TryParse(parts[0].Trim(), out typeLib))
            {
                error = "com must be a type library GUID, e.g. {420B2830-E718-11CF-893D-00A0C9054228} " +
                    "(get_project_info reports it as a COM reference's identity).";
                return null;
            }

            var identity = new ComIdentity { TypeLib = typeLib };

            // An explicit com_version takes precedence over a version embedded in com.
            if (version == null && parts.Length > 1) version = parts[1];
            // The LCID is read as decimal; TryParse leaves 0 when the third part is not a number.
            if (parts.Length > 2) int.TryParse(parts[2], out identity.Lcid);

            // A type library's version is a pair of hex numbers (Major.Minor not
            // decimal: 1.a is version 1.10).
            if (version == null) version = HighestRegisteredVersion(typeLib);
            if (version == null)
            {
                error = "Type library " + typeLib.ToString("B").ToUpperInvariant() + " is not registered on " +
                    "this machine, and no com_version was given.";
                return null;
            }

            // Surrounding whitespace is allowed, but exactly two hex parts are required: "1.0"
            // passes, "1" and "1.0.0" fail.
            var m = Regex.Match(version, @"^\s*([0-9a-fA-F]+)\.([0-9a-fA-F]+)\s*$");
            if (!m.Success)
            {
                error = "com_version must look like 1.0.";
                return null;
            }
            // A hex part too large for an int throws OverflowException; ProjectReferencesAsync
            // calls this inside its try, so that becomes a failure response.
            identity.Major = Convert.ToInt32(m.Groups[1].Value, 16);
            identity.Minor = Convert.ToInt32(m.Groups[2].Value, 16);
            return identity;
        }

        /// <summary>The highest version registered for a type library, from
        /// HKCR\TypeLib\{guid}\Major.Minor. Null when it is not registered.</summary>
        private static string HighestRegisteredVersion(Guid typeLib)
        {
            try
            {
                // Opens HKCR\TypeLib\{guid} with the braced, lowercase GUID format; a missing key
                // means the library is not registered.
                using (var key = Registry.ClassesRoot.OpenSubKey("TypeLib\\" + typeLib.ToString("B")))
                {
                    if (key == null) return null;
                    // Subkeys are ordered numerically on the parsed hex pair, not as text: "9.0"
                    // and "a.0" parse to 9 and 10, so "a.0" wins. Subkeys that are not Major.Minor
                    // are dropped, and the original text is returned for ParseComIdentity to parse
                    // again.
                    return key.GetSubKeyNames()
                        .Select(v => new { Text = v, Parsed = ParseHexVersion(v) })
                        .Where(v => v.Parsed != null)
                        .OrderByDescending(v => v.Parsed.Item1)
                        .ThenByDescending(v => v.Parsed.Item2)
                        .Select(v => v.Text)
                        .FirstOrDefault();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Stricter than ParseComIdentity's pattern: no surrounding whitespace is allowed. A null
        /// input is treated as empty and yields null.
        /// </summary>
        private static Tuple<int, int> ParseHexVersion(string text)
        {
            var m = Regex.Match(text ?? "", @"^([0-9a-fA-F]+)\.([0-9a-fA-F]+)$");
            return m.Success ? Tuple.Create(Convert.ToInt32(m.Groups[1].Value, 16),
                                            Convert.ToInt32(m.Groups[2].Value, 16)) : null;
        }

        /// <summary>
        /// An existing reference is matched by type library GUID alone, so asking for a different
        /// version of an already-referenced library reports nothing changed.
        /// </summary>
        private static bool AddComReference(VSProject vsProject, ComIdentity identity, out string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AddComReference));
            name = identity.Describe();
            var existing = FindComReference(vsProject, identity.TypeLib);
            if (existing != null)
            {
                try { name = existing.Name; } catch { }
                return false;
            }
            // Passes the braced GUID, the parsed version and LCID, with an empty last argument.
            var added = vsProject.References.AddActiveX(identity.TypeLib.ToString("B"),
                identity.Major, identity.Minor, identity.Lcid, "");
            try { if (added != null) name = added.Name; } catch { }
            return true;
        }

        /// <summary>
        /// Removes the first COM reference whose identity starts with the GUID, whatever its
        /// version, and reports the removed reference's name.
        /// </summary>
        private static bool RemoveComReference(VSProject vsProject, ComIdentity identity, out string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RemoveComReference));
            name = identity.Describe();
            var reference = FindComReference(vsProject, identity.TypeLib);
            if (reference == null) return false;
            try { name = reference.Name; } catch { }
            reference.Remove();
            return true;
        }

        /// <summary>Matches a COM reference whose identity starts with the type
        /// library's GUID.</summary>
        private static Reference FindComReference(VSProject vsProject, Guid typeLib)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindComReference));
            // Format "B" gives the braced form, which is the prefix the comparison below expects;
            // the comparison ignores case.
            var wanted = typeLib.ToString("B");
            foreach (Reference reference in vsProject.References)
            {
                try
                {
                    if (reference.Type != prjReferenceType.prjReferenceTypeActiveX) continue;
                    var identity = reference.Identity ?? "";
                    if (identity.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return reference;
                }
                catch { }
            }
            return null;
        }

        /// <summary>The project's reference list after the change, so the caller
        /// can see what the build now resolves against. Project references
        /// first, then COM references by name.</summary>
        private static void WriteReferences(JsonWriter w, VSProject vsProject)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(WriteReferences));
            var projects = new List<string>();
            var others = new List<string>();
            try
            {
                foreach (Reference reference in vsProject.References)
                {
                    try
                    {
                        if (reference.SourceProject != null) projects.Add(reference.SourceProject.Name);
                        else if (reference.Type == prjReferenceType.prjReferenceTypeActiveX) others.Add(reference.Name);
                    }
                    catch { }
                }
            }
            catch { }

            // Writes the nested object "referencesAfter" with arrays "projects" and "com" and a
            // note.
            w.Name("referencesAfter").BeginObject();
            w.Name("projects").BeginArray();
            foreach (var name in projects.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) w.Value(name);
            w.EndArray();
            w.Name("com").BeginArray();
            foreach (var name in others.OrderBy(c => c, StringComparer.OrdinalIgnoreCase)) w.Value(name);
            w.EndArray();
            w.Prop("note", "Assembly and package references: get_project_info with project=<name>.");
            w.EndObject();
        }

        // -------------------------------------------------------- solution_projects

        /// <summary>Registers a project with the open solution, or removes one
        /// from it.</summary>
        public async Task<string> SolutionProjectsAsync(string argumentsJson, CancellationToken ct)
        {
            var args = ReadArgs(argumentsJson);
            switch ((Trimmed(JsonScanner.Get(args, "action")) ?? "").ToLowerInvariant())
            {
                case "add": return await AddToSolutionAsync(args, ct);
                case "remove": return await RemoveFromSolutionAsync(args, ct);
                default: return Failure("action must be add or remove.");
            }
        }

        /// <summary>
        /// The path is checked on disk before switching to the UI thread; Path.GetFullPath throws
        /// on an invalid path, which is returned as a failure.
        /// </summary>
        private async Task<string> AddToSolutionAsync(Dictionary<string, string> args, CancellationToken ct)
        {
            var path = Trimmed(JsonScanner.Get(args, "path"));
            var folderName = Trimmed(JsonScanner.Get(args, "solution_folder"));
            if (path == null) return Failure("path (an existing project file) is required for add.");

            string fullPath;
            try { fullPath = Path.GetFullPath(path); }
            catch (Exception ex) { return Failure("path is not valid: " + ex.Message); }
            if (!File.Exists(fullPath))
                return Failure("Project file not found: " + fullPath + ". Create the project first (for " +
                    "example with dotnet new), then add it.");

            // Nothing can be added without an open solution, so that is checked first on the UI
            // thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            if (!SolutionIsOpen()) return Failure("No solution is open.");

            // Already in the solution is a no-op, not an error.
            var already = await _projects.FindProjectAsync(fullPath, ct);
            // Switches again because the lookup's await can resume away from the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            // A successful lookup means the project is already present; any lookup failure is
            // taken to mean it is absent and the add goes ahead.
            if (already.FailureJson == null)
                return Finish(new JsonWriter().BeginObject().Prop("success", true).Prop("action", "add")
                    .Prop("changed", false).Prop("project", already.Name).Prop("path", fullPath)
                    .Prop("note", already.Name + " is already in the solution; nothing changed."));

            Project added;
            string solutionFolder = null;
            try
            {
                // Exclusive: false adds the project to the open solution instead of replacing it.
                if (folderName == null)
                    added = ((Solution2)_dte.Solution).AddFromFile(fullPath, Exclusive: false);
                else
                {
                    // Only top-level solution folders are searched; when none matches, a new
                    // top-level folder with that name is created.
                    var folder = FindSolutionFolder(folderName) ?? ((Solution2)_dte.Solution).AddSolutionFolder(folderName);
                    added = ((SolutionFolder)folder.Object).AddFromFile(fullPath);
                    solutionFolder = folderName;
                }
            }
            catch (Exception ex)
            {
                return Failure("Visual Studio could not add " + fullPath + ": " + Unwrap(ex));
            }

            string saveError;
            // A save failure does not undo the add; it is reported through solutionSaved=false and
            // saveError.
            var solutionSaved = SaveSolution(out saveError);

            string projectName = null;
            // AddFromFile can return null, and reading Name can throw; either leaves the project
            // name null in the response.
            try { projectName = added != null ? added.Name : null; }
            catch { }

            var w = new JsonWriter().BeginObject().Prop("success", true).Prop("action", "add")
                .Prop("changed", true).Prop("project", projectName).Prop("path", fullPath)
                .Prop("solutionFolder", solutionFolder).Prop("solutionSaved", solutionSaved);
            if (saveError != null) w.Prop("saveError", saveError);
            return Finish(w);
        }

        /// <summary>
        /// Resolves the project, lists its dependents, removes it from the solution and saves the
        /// solution.
        /// </summary>
        private async Task<string> RemoveFromSolutionAsync(Dictionary<string, string> args, CancellationToken ct)
        {
            var project = Trimmed(JsonScanner.Get(args, "project"));
            if (project == null) return Failure("project is required for remove.");

            var found = await _projects.FindProjectAsync(project, ct);
            if (found.FailureJson != null) return found.FailureJson;

            await _jtf.SwitchToMainThreadAsync(ct);

            // Which projects reference this one: removing it leaves them unable
            // to build, and that is worth saying.
            var referencedBy = Dependents(found.UniqueName);

            try { ((Solution2)_dte.Solution).Remove(found.Project); }
            catch (Exception ex)
            {
                return Failure("Visual Studio could not remove " + found.Name + ": " + Unwrap(ex));
            }

            string saveError;
            var solutionSaved = SaveSolution(out saveError);

            var w = new JsonWriter().BeginObject().Prop("success", true).Prop("action", "remove")
                .Prop("changed", true).Prop("project", found.Name).Prop("path", found.File)
                .Prop("solutionSaved", solutionSaved)
                .Prop("note", "Removed from the solution only: the project's files are still on disk. " +
                    "solution_projects action=add with its path puts it back.");
            if (saveError != null) w.Prop("saveError", saveError);
            if (referencedBy.Count > 0)
            {
                w.Name("referencedBy").BeginArray();
                foreach (var name in referencedBy) w.Value(name);
                w.EndArray();
                w.Prop("warning", "These projects still reference " + found.Name + " and will not build " +
                    "until the reference is removed or the project is added back.");
            }
            return Finish(w);
        }

        /// <summary>
        /// Scans every project, including those nested in solution folders, and returns the names
        /// of those holding a project reference to uniqueName. Projects that are not VSLangProj
        /// projects are skipped.
        /// </summary>
        private List<string> Dependents(string uniqueName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Dependents));
            var result = new List<string>();
            foreach (var project in AllProjects())
            {
                VSProject vsProject = null;
                try { vsProject = project.Object as VSProject; }
                catch { vsProject = null; }
                if (vsProject == null) continue;
                if (FindProjectReference(vsProject, uniqueName) == null) continue;
                try { result.Add(project.Name); }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Builds the full list up front by walking the top-level projects and recursing into
        /// solution folders.
        /// </summary>
        private IEnumerable<Project> AllProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AllProjects));
            var found = new List<Project>();
            foreach (Project top in _dte.Solution.Projects) Collect(top, found);
            return found;
        }

        /// <summary>
        /// A solution folder is not added itself; its items' SubProject values are visited
        /// recursively instead. A project whose Kind cannot be read is treated as a real project
        /// and added. Items that throw are skipped.
        /// </summary>
        private static void Collect(Project project, List<Project> into)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Collect));
            if (project == null) return;
            string kind = null;
            try { kind = project.Kind; }
            catch { }
            if (!string.Equals(kind, SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
            {
                into.Add(project);
                return;
            }
            try
            {
                foreach (ProjectItem item in project.ProjectItems)
                {
                    Project inner = null;
                    try { inner = item.SubProject; }
                    catch { }
                    if (inner != null) Collect(inner, into);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first top-level solution folder whose name matches case-insensitively, or
        /// null.
        /// </summary>
        private Project FindSolutionFolder(string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindSolutionFolder));
            foreach (Project top in _dte.Solution.Projects)
            {
                try
                {
                    if (string.Equals(top.Kind, SolutionFolderKind, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(top.Name, name, StringComparison.OrdinalIgnoreCase)) return top;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a save was actually written: an already-saved project returns
        /// false, and a failed save is logged and returns false rather than throwing.
        /// </summary>
        private static bool SaveProject(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveProject));
            try
            {
                if (project.Saved) return false;
                project.Save("");
                return true;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("solution: could not save a project after changing its references: " + ex.Message);
                return false;
            }
        }

        /// <summary>Saves the solution file in place.</summary>
        private bool SaveSolution(out string error)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveSolution));
            error = null;
            try
            {
                _dte.Solution.SaveAs(_dte.Solution.FullName);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A missing solution, a closed one, or a throwing DTE call all count as not open.
        /// </summary>
        private bool SolutionIsOpen()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SolutionIsOpen));
            try { return _dte.Solution != null && _dte.Solution.IsOpen; }
            catch { return false; }
        }

        // ------------------------------------------------------------------ shared

        private static string Unwrap(Exception ex)
        {
            var current = ex;
            while ((current is AggregateException || current is TargetInvocationException) && current.InnerException != null)
                current = current.InnerException;
            return current.Message;
        }

        /// <summary>
        /// Builds a success=false response with the error text, and the project name when a lookup
        /// is passed; it is closed through Finish like any success.
        /// </summary>
        private static string Failure(string message, ProjectTools.ProjectLookup lookup = null)
        {
            var w = new JsonWriter().BeginObject().Prop("success", false).Prop("error", message);
            if (lookup != null) w.Prop("project", lookup.Name);
            return Finish(w);
        }

        /// <summary>
        /// Appends the process id and binding method and closes the top-level object, so callers
        /// must pass the writer with only that object open.
        /// </summary>
        private static string Finish(JsonWriter w)
        {
            return w.Prop("vsProcessId", CurrentProcessId())
                .Prop("bindingMethod", "vsix-inproc")
                .EndObject().ToString();
        }

        /// <summary>
        /// A null argument string is read as an empty object; only FormatException is caught, so
        /// other exceptions from the scanner propagate.
        /// </summary>
        private static Dictionary<string, string> ReadArgs(string argumentsJson)
        {
            try { return JsonScanner.ReadObject(argumentsJson ?? "{}"); }
            catch (FormatException) { return new Dictionary<string, string>(); }
        }

        /// <summary>Trimmed of whitespace and surrounding quotes, or null when
        /// empty.</summary>
        private static string Trimmed(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('\'', '"');
        }

        private static int CurrentProcessId()
        {
            // The Process object is disposed once its Id is read.
            using (var process = System.Diagnostics.Process.GetCurrentProcess()) return process.Id;
        }

        /// <summary>A type library's identity for AddActiveX.</summary>
        private sealed class ComIdentity
        {
            public Guid TypeLib;
            public int Major;
            public int Minor;
            public int Lcid;

            /// <summary>
            /// Prints the version in decimal: a library given as "1.a" is described as "{GUID}
            /// 1.10".
            /// </summary>
            public string Describe()
            {
                return TypeLib.ToString("B").ToUpperInvariant() + " " + Major + "." + Minor;
            }
        }
    }
}
