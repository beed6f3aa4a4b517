using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Microsoft.ServiceHub.Framework;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.ServiceBroker;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using NuGet.VisualStudio.Contracts;
using VSLangProj;
using VSLangProj80;
using VSLangProj110;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// get_project_info: a project's resolved facts - configurations, the MSBuild properties,
    /// references and packages.
    /// </summary>
    /// <remarks>
    /// A project is not one object. Its configuration is "Debug|Any CPU", its properties are the
    /// MSBuild evaluation, its references are the compile contract, its packages are NuGet's own
    /// list - and they are read through different interfaces. VS can answer any one of them
    /// without the others, so every facet is read on its own and a facet that is not there
    /// reports that; a call with no project name lists the loaded ones instead of failing.
    ///
    /// The properties come from VS's resolved property storage (IVsBuildPropertyStorage) rather
    /// than by re-reading the project file, so an Import - a Directory.Build.props, an SDK - is
    /// reported too; nothing here runs a build or an evaluation of its own.
    /// The hierarchy is found by unique name (IVsSolution.GetProjectOfUniqueName), the NuGet
    /// packages by project GUID (INuGetProjectService.GetInstalledPackagesAsync).
    /// </remarks>
    internal sealed class ProjectTools
    {
        // Solution Folders, and the loose-file project that hosts an unsaved file. Neither has a
        // project file to report.
        private const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        private const string MiscellaneousFilesKind = "{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}";

        private readonly DTE2 _dte;
        private readonly DteTools _dteTools;
        private readonly JoinableTaskFactory _jtf;
        private readonly IAsyncServiceProvider _services;

        // The properties that answer "what does this compile as": what the compiler was pointed at,
        // what SDK default applied, and the surface flags.
        private static readonly string[] DefaultProperties =
        {
            "TargetFramework", "TargetFrameworks", "TargetFrameworkMoniker", "TargetFrameworkVersion",
            "OutputType", "AssemblyName", "RootNamespace", "LangVersion", "Nullable", "ImplicitUsings",
            "PlatformTarget", "OutputPath", "TargetPath",
            "UseWPF", "UseWindowsForms", "Version", "IsPackable", "IsTestProject"
        };

        public ProjectTools(DTE2 dte, DteTools dteTools, JoinableTaskFactory jtf, IAsyncServiceProvider services)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _dteTools = dteTools ?? throw new ArgumentNullException(nameof(dteTools));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// Entry point. Everything the sources can say about one project; with no project name
        /// there is nothing to point them at, so the call lists the solution's projects.
        /// </summary>
        public async Task<string> GetProjectInfoAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args;
            try
            {
                // A null argument string counts as an empty object. The call then lists projects
                // instead of failing.
                args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            }
            catch (FormatException ex)
            {
                return Failure("Could not read the arguments: " + ex.Message);
            }

            string wanted = JsonScanner.Get(args, "project");
            if (string.IsNullOrWhiteSpace(wanted))
            {
                // The solution listing reads EnvDTE, so it must run on the UI thread.
                await _jtf.SwitchToMainThreadAsync(ct);
                return _dteTools.GetProjectInfo();
            }

            try
            {
                return await GetProjectDetailsAsync(wanted.Trim(), args, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, not turned into a failure reply, so the caller sees
                // the cancellation itself.
                throw;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("project: details for '" + wanted + "' failed: " + ex);
                return Failure("Could not read project '" + wanted + "': " + ex.Message);
            }
        }

        private async Task<string> GetProjectDetailsAsync(string wanted, Dictionary<string, string> args, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();

            List<string> extraProperties = ReadNames(JsonScanner.GetRaw(args, "properties"));
            // Only the literal "true", in any case, turns this on. Any other value, including "1",
            // leaves transitive packages as a count only.
            bool includeTransitive = string.Equals(JsonScanner.Get(args, "include_transitive"), "true", StringComparison.OrdinalIgnoreCase);

            ProjectLookup lookup = await FindProjectAsync(wanted, ct);
            if (lookup.FailureJson != null)
            {
                return lookup.FailureJson;
            }

            // The extension objects are RCWs, so the project is read on the main thread.
            ProjectSnapshot snapshot = await ReadProjectAsync(lookup.Project, extraProperties, ct);

            // NuGet's project service is brokered; the package read needs nothing from the main thread.
            await TaskScheduler.Default.SwitchTo();

            // The GUID comes from the snapshot. When the hierarchy lookup failed, it is empty and
            // the package read reports unavailable.
            PackageAnswer packages = await ReadPackagesAsync(snapshot.ProjectGuid, ct);

            return Write(snapshot, packages, includeTransitive, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// One seam, so every tool that names a project answers the same way about that name.
        /// </summary>
        private static ProjectLookup Failed(string error, List<string> candidates = null, bool ambiguous = false)
        {
            // FailureJson is built here, so every failed lookup already carries the finished reply
            // and callers can return it unchanged.
            return new ProjectLookup { Error = error, Candidates = candidates, Ambiguous = ambiguous, FailureJson = Failure(error, candidates) };
        }

        internal async Task<ProjectLookup> FindProjectAsync(string wanted, CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);

            Solution solution = _dte.Solution;

            bool open = false;
            try
            {
                // IsOpen can throw while a solution is loading or closing. That case is treated as
                // no solution.
                open = solution != null && solution.IsOpen;
            }
            catch
            {
            }

            if (!open)
            {
                return Failed("No solution is open.");
            }

            List<Project> projects = new List<Project>();
            try
            {
                // Enumeration stops at the first project that throws. The whole lookup then fails
                // instead of matching against a partial list.
                foreach (Project p in solution.Projects)
                {
                    Collect(p, projects);
                }
            }
            catch (Exception ex)
            {
                return Failed("Could not enumerate the solution's projects: " + ex.Message);
            }

            List<Project> hits = Match(projects, wanted);
            if (hits.Count == 0)
            {
                return Failed("No loaded project matches '" + wanted + "'. Pass a project name, its unique name or the path to its project file.",
                    Names(projects));
            }

            if (hits.Count > 1)
            {
                return Failed("'" + wanted + "' matches " + hits.Count + " projects; pass the unique name or the path to choose one.",
                    hits.Select(UniqueNameOf).ToList(), ambiguous: true);
            }

            Project project = hits[0];
            ProjectLookup lookup = new ProjectLookup
            {
                Project = project,
                Name = NameOf(project),
                UniqueName = UniqueNameOf(project),
                File = FileOf(project)
            };

            // The hierarchy is one more call, and a project without one is a project we report on
            // through EnvDTE alone.
            object solutionService = await _services.GetServiceAsync(typeof(SVsSolution));
            IVsSolution vsSolution = solutionService as IVsSolution;

            // GetServiceAsync may resume off the UI thread, so the switch is repeated before the
            // hierarchy calls. Without it, GetProjectOfUniqueName would run on a worker thread,
            // and it needs the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            IVsHierarchy hierarchy;
            if (vsSolution != null
                && lookup.UniqueName != null
                && vsSolution.GetProjectOfUniqueName(lookup.UniqueName, out hierarchy) == VSConstants.S_OK
                && hierarchy != null)
            {
                Guid guid;
                if (vsSolution.GetGuidOfProject(hierarchy, out guid) == VSConstants.S_OK)
                {
                    lookup.ProjectGuid = guid;
                }
            }

            return lookup;
        }

        /// <summary>
        /// Every project in the solution with its project file, flattened out of the solution's
        /// folder tree.
        /// </summary>
        internal async Task<List<KeyValuePair<string, string>>> AllProjectFilesAsync(CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);

            List<Project> projects = new List<Project>();
            try
            {
                // In this enumeration a failure is swallowed, so the result holds whatever was
                // collected before the throw, possibly nothing.
                foreach (Project p in _dte.Solution.Projects)
                {
                    Collect(p, projects);
                }
            }
            catch
            {
            }

            // Projects with no file on disk are left out, so every pair in the result has a path.
            return projects
                .Select(p => new KeyValuePair<string, string>(NameOf(p), FileOf(p)))
                .Where(p => !string.IsNullOrEmpty(p.Value))
                .ToList();
        }

        internal static void Collect(Project project, List<Project> into)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (project == null)
            {
                return;
            }

            string kind = null;
            try
            {
                kind = project.Kind;
            }
            catch
            {
            }

            // Kind can be null if reading it threw. Such a project is neither of the two special
            // kinds and is added as an ordinary project.
            if (string.Equals(kind, MiscellaneousFilesKind, StringComparison.OrdinalIgnoreCase))
            {
                return; // the loose file editor; it hosts the documents with nothing to find
            }

            if (!string.Equals(kind, SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
            {
                into.Add(project);
                return;
            }

            // A folder's Kind is this GUID; its contents are nested projects one level at a time.
            ProjectItems items = null;
            try
            {
                items = project.ProjectItems;
            }
            catch
            {
            }

            if (items == null)
            {
                return;
            }

            // Each item of a solution folder can itself be a folder. The recursion descends one
            // level per call until it reaches real projects.
            foreach (ProjectItem item in items)
            {
                Project nested = null;
                try
                {
                    nested = item.SubProject;
                }
                catch
                {
                }

                if (nested != null)
                {
                    Collect(nested, into);
                }
            }
        }

        private static List<Project> Match(List<Project> projects, string wanted)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            string wantedPath = null;
            try
            {
                // Only something with a slash or an extension is treated as a path. A bare name
                // like "Core" is never turned into a file path. A relative path resolves against
                // the process's current directory, not the solution's.
                if (wanted.IndexOfAny(new[] { '\\', '/' }) >= 0 || Path.HasExtension(wanted))
                {
                    wantedPath = Path.GetFullPath(wanted);
                }
            }
            catch
            {
            }

            List<Project> exact = projects.Where(p =>
                string.Equals(NameOf(p), wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(UniqueNameOf(p), wanted, StringComparison.OrdinalIgnoreCase)
                || (wantedPath != null && string.Equals(FileOf(p), wantedPath, StringComparison.OrdinalIgnoreCase))).ToList();
            // Several exact hits are returned together, and the caller reports them as ambiguous
            // rather than choosing one.
            if (exact.Count > 0)
            {
                return exact;
            }

            // No exact answer: the file name without its extension is how a person names a project
            // that is in the solution under a longer name.
            return projects.Where(p =>
                string.Equals(Path.GetFileNameWithoutExtension(FileOf(p) ?? ""), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static List<string> Names(List<Project> projects)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return projects.Select(NameOf).Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string NameOf(Project p)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try { return p.Name; } catch { return null; }
        }

        private static string UniqueNameOf(Project p)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try { return p.UniqueName; } catch { return null; }
        }

        private static string FileOf(Project p)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                string file = p.FullName;
                // The path is normalized the same way as wantedPath in Match, so both sides of the
                // comparison have the same form.
                return string.IsNullOrEmpty(file) ? null : Path.GetFullPath(file);
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------- the project itself

        private async Task<ProjectSnapshot> ReadProjectAsync(Project project, List<string> extraProperties, CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);

            ProjectSnapshot s = new ProjectSnapshot
            {
                Name = NameOf(project),
                UniqueName = UniqueNameOf(project),
                File = FileOf(project)
            };
            s.Language = DteTools.LanguageFromExtension(s.File);
            s.SdkStyle = IsSdkStyle(s.File);
            // packages.config is looked for only beside the project file.
            s.HasPackagesConfig = s.File != null && File.Exists(Path.Combine(Path.GetDirectoryName(s.File), "packages.config"));

            IVsHierarchy hierarchy = null;
            object solutionService = await _services.GetServiceAsync(typeof(SVsSolution));
            IVsSolution vsSolution = solutionService as IVsSolution;
            // The await on GetServiceAsync can leave the UI thread, so this switch must come after
            // it. The hierarchy, the capability check and every EnvDTE read below depend on being
            // back on the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            if (vsSolution != null
                && s.UniqueName != null
                && vsSolution.GetProjectOfUniqueName(s.UniqueName, out hierarchy) == VSConstants.S_OK
                && hierarchy != null)
            {
                Guid guid;
                if (vsSolution.GetGuidOfProject(hierarchy, out guid) == VSConstants.S_OK)
                {
                    s.ProjectGuid = guid;
                }

                // CPS is the project system the modern csproj is loaded through.
                try
                {
                    // Cps stays null when there is no hierarchy or the capability check throws. It
                    // is false only when the check actually answered no.
                    s.Cps = PackageUtilities.IsCapabilityMatch(hierarchy, "CPS");
                }
                catch
                {
                }
            }

            ReadConfigurations(project, s);
            // A hierarchy that does not implement the storage interface leaves the properties
            // empty, and they are labeled "(unconfigured)" only if that path is reached. Otherwise
            // PropertyConfiguration stays null.
            ReadProperties(hierarchy as IVsBuildPropertyStorage, s, extraProperties);
            ReadReferences(project, s);

            return s;
        }

        /// <summary>
        /// One property of one project, as VS's resolved MSBuild property storage reports it; null
        /// when it has no value. The same source every other reading in this file comes from.
        /// </summary>
        internal async Task<string> ReadEvaluatedPropertyAsync(Project project, string property, CancellationToken ct)
        {
            if (project == null || string.IsNullOrEmpty(property))
            {
                return null;
            }

            object solutionService = await _services.GetServiceAsync(typeof(SVsSolution));
            IVsSolution vsSolution = solutionService as IVsSolution;

            // The project's COM properties and the property storage are read only after this
            // switch. Reading UniqueName before it could touch the RCW off the UI thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            string uniqueName = null;
            try
            {
                uniqueName = project.UniqueName;
            }
            catch
            {
            }

            if (vsSolution == null || uniqueName == null)
            {
                return null;
            }

            IVsHierarchy hierarchy;
            if (vsSolution.GetProjectOfUniqueName(uniqueName, out hierarchy) != VSConstants.S_OK)
            {
                return null;
            }

            IVsBuildPropertyStorage storage = hierarchy as IVsBuildPropertyStorage;
            if (storage == null)
            {
                return null;
            }

            // Named properties are conditioned on the configuration; try the form with a platform
            // first and the unconditioned evaluation last.
            string config = null;
            try
            {
                config = project.ConfigurationManager?.ActiveConfiguration?.ConfigurationName;
            }
            catch
            {
            }
            try
            {
                string platform = project.ConfigurationManager?.ActiveConfiguration?.PlatformName;
                if (config != null && !string.IsNullOrEmpty(platform))
                {
                    config = config + "|" + platform;
                }
            }
            catch
            {
            }

            List<string> tried = new List<string>();
            if (config != null)
            {
                tried.Add(config);
                // The storage may key the configuration with its spaces removed, so that form is
                // tried too.
                string keyed = config.Replace(" ", "");
                // For example, "Debug|Any CPU" is also tried as "Debug|AnyCPU". An unchanged
                // string is not added twice.
                if (keyed != config)
                {
                    tried.Add(keyed);
                }
            }
            // The null configuration is always tried last, so a configured value wins over an SDK
            // default.
            tried.Add(null); // the unconditioned evaluation: SDK defaults and anything else unconditioned

            foreach (string c in tried)
            {
                try
                {
                    string value;
                    // The first non-empty answer is returned. An empty value falls through to the
                    // next form, as if it were unset.
                    if (storage.GetPropertyValue(property, c, (uint)_PersistStorageType.PST_PROJECT_FILE, out value) == VSConstants.S_OK
                        && !string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static bool? IsSdkStyle(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }

            // DTDs are prohibited: nothing is fetched, and a project file with a DOCTYPE answers
            // null through the catch below.
            try
            {
                // The reader only streams the file. Nothing here loads or evaluates MSBuild, so an
                // unreadable file gives null, never an exception.
                using (XmlReader xml = XmlReader.Create(file, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit, // a DOCTYPE on a project file is worth nothing to us
                    IgnoreComments = true
                }))
                {
                    if (!xml.ReadToFollowing("Project"))
                    {
                        // A file without a Project element cannot be classified, so the answer is
                        // null rather than false.
                        return null;
                    }

                    // The attribute on the root is the whole answer for the file types in use.
                    if (!string.IsNullOrEmpty(xml.GetAttribute("Sdk")))
                    {
                        return true;
                    }

                    // The scan goes to the end of the file. A legacy project that never declares
                    // an Sdk is read in full before false is returned.
                    while (xml.Read())
                    {
                        if (xml.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        // <Sdk> as a child element, or an <Import> with an Sdk attribute; either is
                        // the statement we need.
                        if (xml.LocalName == "Sdk")
                        {
                            return true;
                        }

                        if (xml.LocalName == "Import" && !string.IsNullOrEmpty(xml.GetAttribute("Sdk")))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void ReadConfigurations(Project project, ProjectSnapshot s)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ConfigurationManager configs = null;
            try
            {
                configs = project.ConfigurationManager;
            }
            catch
            {
            }

            if (configs == null)
            {
                return;
            }

            try
            {
                Configuration active = configs.ActiveConfiguration;
                if (active != null)
                {
                    // This is the "Debug|Any CPU" form that ReadProperties later uses as its first
                    // configuration key.
                    s.ActiveConfiguration = active.ConfigurationName + "|" + active.PlatformName;
                }
            }
            catch
            {
            }

            try
            {
                // ConfigurationRowNames comes back as an object holding a COM SAFEARRAY. Anything
                // that is not an Array is skipped.
                Array rows = configs.ConfigurationRowNames as Array;
                if (rows != null)
                {
                    foreach (object row in rows)
                    {
                        if (row != null)
                        {
                            s.Configurations.Add(row.ToString());
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Array platforms = configs.PlatformNames as Array;
                if (platforms != null)
                {
                    foreach (object p in platforms)
                    {
                        if (p != null)
                        {
                            s.Platforms.Add(p.ToString());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// IVsBuildPropertyStorage is what VS itself presents as the project's evaluated MSBuild
        /// properties - the result of the evaluation it did, which includes every
        /// Directory.Build.props above the project and the SDK's defaults. It is the resolved
        /// truth, not a file the tool reads itself.
        /// </summary>
        private static void ReadProperties(IVsBuildPropertyStorage storage, ProjectSnapshot s, List<string> extra)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (storage == null)
            {
                return;
            }

            // Named properties need a configuration to be conditioned on. The IDE's active one is
            // tried as it is and with its spaces removed, since the storage may key it that way,
            // then the unconditioned evaluation; the first form that answers AssemblyName is used.
            List<string> configs = new List<string>();
            if (s.ActiveConfiguration != null)
            {
                configs.Add(s.ActiveConfiguration);

                string folded = s.ActiveConfiguration.Replace(" ", "");
                if (folded != s.ActiveConfiguration)
                {
                    configs.Add(folded);
                }
            }
            configs.Add(null);

            // A null result here means no configured form answered, and the unconditioned
            // evaluation is used for every property. The label then reports "(unconfigured)".
            string propertyConfig = null;
            foreach (string c in configs)
            {
                string v;
                // AssemblyName is the probe because an evaluated project normally has one. The
                // first configuration key that yields it is reused for every property below, so
                // one snapshot never mixes evaluations.
                if (storage.GetPropertyValue("AssemblyName", c, (uint)_PersistStorageType.PST_PROJECT_FILE, out v) == VSConstants.S_OK
                    && !string.IsNullOrEmpty(v))
                {
                    propertyConfig = c;
                    break;
                }
            }

            s.PropertyConfiguration = propertyConfig ?? "(unconfigured)";

            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Requested names that repeat a default, or each other, are read only once, ignoring
            // case. The first spelling wins, so a request for "outputtype" is reported under
            // "OutputType".
            foreach (string name in DefaultProperties.Concat(extra))
            {
                if (!names.Add(name))
                {
                    continue;
                }

                // Only names the caller asked for go to propertiesNotSet. An empty default such as
                // UseWPF is left out silently rather than reported as missing.
                bool asked = extra.Contains(name, StringComparer.OrdinalIgnoreCase);
                string value = null;
                try
                {
                    if (storage.GetPropertyValue(name, propertyConfig, (uint)_PersistStorageType.PST_PROJECT_FILE, out value) != VSConstants.S_OK)
                    {
                        value = null;
                    }
                }
                catch
                {
                    value = null;
                }

                if (!string.IsNullOrEmpty(value))
                {
                    s.Properties.Add(new KeyValuePair<string, string>(name, value));
                }
                else if (asked)
                {
                    // Asked by name and without a value - so it is not set, and saying so is the answer.
                    s.MissingProperties.Add(name);
                }
            }
        }

        // ---------------------------------------------------------------- references

        /// <summary>
        /// VSLangProj's References collection is the IDE's own list of what the project was given
        /// to compile against, with the per-reference facts that are not in every project file's
        /// text: Reference3.Resolved is whether the IDE found it, Reference.CopyLocal and
        /// Reference4.EmbedInteropTypes are MSBuild metadata the collection reports.
        /// </summary>
        private static void ReadReferences(Project project, ProjectSnapshot s)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            VSProject vsProject = null;
            try
            {
                vsProject = project.Object as VSProject;
            }
            catch
            {
            }

            // A null here is reported as a note, not as an empty list, so the reader can tell
            // "none" from "not exposed".
            if (vsProject == null)
            {
                // C++ projects and some others do not implement VSLangProj at all.
                s.ReferencesNote = "This project type does not expose references through VSLangProj (C++ and some non-.NET projects do not), so none are listed.";
                return;
            }

            References refs = null;
            try
            {
                refs = vsProject.References;
            }
            catch
            {
            }

            if (refs == null)
            {
                return;
            }

            foreach (Reference r in refs)
            {
                ReferenceInfo info = new ReferenceInfo();
                try { info.Name = r.Name; } catch { }
                try { info.Path = r.Path; } catch { }
                try { info.Version = r.Version; } catch { }
                try { info.Identity = r.Identity; } catch { }
                try { info.CopyLocal = r.CopyLocal; } catch { }

                Reference3 r3 = r as Reference3;
                if (r3 != null)
                {
                    try { info.Resolved = r3.Resolved; } catch { }
                }

                Reference4 r4 = r as Reference4;
                if (r4 != null)
                {
                    try { info.EmbedInteropTypes = r4.EmbedInteropTypes; } catch { }
                }

                Project source = null;
                try { source = r.SourceProject; } catch { }

                prjReferenceType type = prjReferenceType.prjReferenceTypeAssembly;
                try { type = r.Type; } catch { }

                // The order of the checks matters. A project reference stays one even if its path
                // looks like a framework path, and a COM reference is kept out of the framework
                // count.
                if (source != null)
                {
                    // For a project reference, the referenced project's name and file replace the
                    // reference's own values when those can be read.
                    info.Name = NameOf(source) ?? info.Name;
                    info.Path = FileOf(source) ?? info.Path;
                    s.ProjectReferences.Add(info);
                }
                else if (type == prjReferenceType.prjReferenceTypeActiveX)
                {
                    s.ComReferences.Add(info);
                }
                else if (IsFrameworkAssembly(info.Path))
                {
                    // Framework assemblies are counted but not listed, so the reply stays short
                    // for legacy projects with many of them.
                    s.FrameworkReferenceCount++;
                }
                else
                {
                    s.AssemblyReferences.Add(info);
                }
            }
        }

        private static bool IsFrameworkAssembly(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Decided by location: the targeting packs, the reference assemblies and the installed
            // framework directories.
            return path.IndexOf("\\dotnet\\packs\\", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("\\Reference Assemblies\\Microsoft\\Framework\\", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("\\Microsoft.NET\\Framework", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------- packages

        internal async Task<PackageAnswer> ReadPackagesAsync(Guid projectGuid, CancellationToken ct)
        {
            PackageAnswer answer = new PackageAnswer();
            // NuGet looks projects up by GUID, so without one no broker call is attempted.
            if (projectGuid == Guid.Empty)
            {
                answer.Status = "unavailable";
                answer.Error = "The project's GUID could not be read, and NuGet looks projects up by GUID.";
                return answer;
            }

            try
            {
                IBrokeredServiceContainer container = await _services.GetServiceAsync(typeof(SVsBrokeredServiceContainer)) as IBrokeredServiceContainer;
                if (container == null)
                {
                    answer.Status = "unavailable";
                    answer.Error = "Visual Studio's brokered service container is not available.";
                    return answer;
                }

                // GetProxyAsync can return null when NuGet has not registered the service yet.
                // That case is handled inside the try, so the finally still runs.
                INuGetProjectService service = await container.GetFullAccessServiceBroker()
                    .GetProxyAsync<INuGetProjectService>(NuGetServices.NuGetProjectServiceV1, ct);
                try
                {
                    if (service == null)
                    {
                        answer.Status = "unavailable";
                        answer.Error = "NuGet's project service did not answer; NuGet may not be loaded yet.";
                        return answer;
                    }

                    InstalledPackagesResult result = await service.GetInstalledPackagesAsync(projectGuid, ct);
                    // Each NuGet status becomes a fixed string in the reply. Only Successful fills
                    // Packages; the other statuses leave it empty.
                    switch (result.Status)
                    {
                        case InstalledPackageResultStatus.Successful:
                            answer.Status = "ok";
                            if (result.Packages != null)
                            {
                                answer.Packages.AddRange(result.Packages);
                            }
                            break;
                        case InstalledPackageResultStatus.ProjectNotReady:
                            answer.Status = "notReady";
                            answer.Error = "NuGet has not finished loading or restoring this project yet. Try again in a moment.";
                            break;
                        case InstalledPackageResultStatus.ProjectInvalid:
                            answer.Status = "notSupported";
                            answer.Error = "NuGet does not manage packages for this project.";
                            break;
                        default:
                            answer.Status = "unknown";
                            answer.Error = "NuGet could not say which packages this project uses.";
                            break;
                    }
                }
                finally
                {
                    (service as IDisposable)?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                answer.Status = "error";
                answer.Error = "Reading packages failed: " + ex.Message;
            }

            return answer;
        }

        internal sealed class PackageAnswer
        {
            public string Status; // ok, unavailable, notReady, notSupported, unknown, error
            public string Error;
            public List<NuGetInstalledPackage> Packages = new List<NuGetInstalledPackage>();

            public bool IsOk
            {
                get { return Status == "ok"; }
            }

            public NuGetInstalledPackage Direct(string id)
            {
                // Only direct dependencies are matched. A package that is present only
                // transitively returns null.
                return Packages.FirstOrDefault(p => p.DirectDependency && string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        // ---------------------------------------------------------------- json

        private static string Write(ProjectSnapshot s, PackageAnswer packages, bool includeTransitive, long durationMs)
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("success", true);

            // The "B" format with upper case gives braces, as in
            // {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}. An empty GUID is written as null, not as
            // zeros.
            w.Name("project").BeginObject()
                .Prop("name", s.Name)
                .Prop("uniqueName", s.UniqueName)
                .Prop("fileName", s.File)
                .Prop("language", s.Language)
                .Prop("projectGuid", s.ProjectGuid == Guid.Empty ? null : s.ProjectGuid.ToString("B").ToUpperInvariant());
            // Null is written explicitly, so the keys are always present and a reader can tell
            // unknown from false.
            if (s.SdkStyle.HasValue) w.Prop("sdkStyle", s.SdkStyle.Value); else w.Name("sdkStyle").Null();
            if (s.Cps.HasValue) w.Prop("cps", s.Cps.Value); else w.Name("cps").Null();
            w.EndObject();

            w.Name("configuration").BeginObject()
                .Prop("active", s.ActiveConfiguration)
                .Name("configurations").BeginArray();
            foreach (string c in s.Configurations)
            {
                w.Value(c);
            }
            w.EndArray().Name("platforms").BeginArray();
            foreach (string p in s.Platforms)
            {
                w.Value(p);
            }
            w.EndArray().EndObject();

            // The frameworks the project builds for, taken from whichever properties the storage
            // answered: TargetFrameworks, TargetFramework, TargetFrameworkMoniker or
            // TargetFrameworkVersion.
            w.Name("targetFrameworks").BeginArray();
            foreach (string tf in TargetFrameworks(s))
            {
                w.Value(tf);
            }
            w.EndArray();

            w.Name("properties").BeginObject();
            foreach (KeyValuePair<string, string> kv in s.Properties)
            {
                w.Prop(kv.Key, kv.Value);
            }
            w.EndObject().Prop("propertiesEvaluatedFor", s.PropertyConfiguration);
            // propertiesNotSet is left out entirely when nothing requested was missing.
            if (s.MissingProperties.Count > 0)
            {
                w.Name("propertiesNotSet").BeginArray();
                foreach (string m in s.MissingProperties)
                {
                    w.Value(m);
                }
                w.EndArray();
            }

            // References are split out before their count is taken: a package's assembly lands in
            // VSProject.References as an assembly reference pointing into the package, and it is
            // the packages' business rather than the project's.
            List<string> packageRoots = packages.Packages.Where(p => !string.IsNullOrEmpty(p.InstallPath))
                .Select(p => p.InstallPath.TrimEnd('\\', '/') + "\\").ToList();
            // The package id and version as a path segment is a second way to recognize such a
            // reference.
            List<string> packageSegments = packages.Packages.Where(p => !string.IsNullOrEmpty(p.Id) && !string.IsNullOrEmpty(p.Version))
                .SelectMany(p => new[] { "\\" + p.Id + "\\" + p.Version + "\\", "\\" + p.Id + "." + p.Version + "\\" }).ToList();
            HashSet<string> packageIds = new HashSet<string>(packages.Packages.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);

            List<ReferenceInfo> assemblies = new List<ReferenceInfo>();
            int fromPackages = 0;
            foreach (ReferenceInfo r in s.AssemblyReferences)
            {
                // This check runs before the path checks. A node whose path does not exist could
                // never match a package root, so it would otherwise be listed as a plain assembly.
                if (IsPackageNode(r, packageIds))
                {
                    continue; // the package listed under packages.direct says it for real
                }

                if (r.Path != null
                    && (packageRoots.Any(root => r.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        || packageSegments.Any(seg => r.Path.IndexOf(seg, StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    fromPackages++;
                }
                else
                {
                    assemblies.Add(r);
                }
            }

            w.Name("references").BeginObject();
            WriteReferences(w, "projects", s.ProjectReferences, false);
            WriteReferences(w, "com", s.ComReferences, true);
            WriteReferences(w, "assemblies", assemblies, true);
            w.Prop("fromPackagesCount", fromPackages);
            w.Prop("frameworkAssemblyCount", s.FrameworkReferenceCount);
            if (s.ReferencesNote != null)
            {
                w.Prop("note", s.ReferencesNote);
            }
            w.EndObject();

            // Both lists are sorted by id, ignoring case, so the order of the reply does not
            // depend on NuGet's order.
            List<NuGetInstalledPackage> direct = packages.Packages.Where(p => p.DirectDependency).OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
            List<NuGetInstalledPackage> transitive = packages.Packages.Where(p => !p.DirectDependency).OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();

            w.Name("packages").BeginObject()
                .Prop("status", packages.Status)
                .Prop("style", s.HasPackagesConfig ? "packages.config" : (packages.Packages.Count > 0 ? "PackageReference" : null));
            if (packages.Error != null)
            {
                w.Prop("error", packages.Error);
            }

            w.Name("direct").BeginArray();
            foreach (NuGetInstalledPackage p in direct)
            {
                WritePackage(w, p);
            }
            w.EndArray();
            // transitiveCount is always written, so the size is known even when the list itself
            // was not requested.
            w.Prop("transitiveCount", transitive.Count);
            if (includeTransitive)
            {
                w.Name("transitive").BeginArray();
                foreach (NuGetInstalledPackage p in transitive)
                {
                    WritePackage(w, p);
                }
                w.EndArray();
            }
            w.EndObject();

            // The elapsed time is narrowed to int. That is only lossy beyond about 24 days.
            w.Prop("durationMs", (int)durationMs)
                .Prop("vsProcessId", CurrentProcessId())
                .Prop("bindingMethod", "vsix-inproc");

            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// The TFMs a snapshot reports, preferring what the project is written to be:
        /// TargetFrameworks (the project's own multi-target statement), then TargetFramework,
        /// then TargetFrameworkMoniker, then the version-only TargetFrameworkVersion.
        /// </summary>
        private static IEnumerable<string> TargetFrameworks(ProjectSnapshot s)
        {
            string Get(string name)
            {
                // Keys are compared ordinally and case-sensitively. That works because
                // ReadProperties stores each default under the casing of DefaultProperties, which
                // is the casing asked for here.
                return s.Properties.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
            }

            string many = Get("TargetFrameworks");
            if (!string.IsNullOrEmpty(many))
            {
                // For example, "net6.0; net48;" gives ["net6.0", "net48"]. Empty entries and
                // padding are dropped.
                return many.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => t.Length > 0);
            }

            string one = Get("TargetFramework");
            if (!string.IsNullOrEmpty(one))
            {
                return new[] { one };
            }

            string moniker = Get("TargetFrameworkMoniker");
            if (!string.IsNullOrEmpty(moniker))
            {
                return new[] { moniker };
            }

            string version = Get("TargetFrameworkVersion");
            if (!string.IsNullOrEmpty(version))
            {
                return new[] { version };
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// A reference node that stands for an installed package rather than an assembly: its
        /// path does not exist on disk and its file name is the id of one of the packages.
        /// </summary>
        private static bool IsPackageNode(ReferenceInfo r, HashSet<string> packageIds)
        {
            // A file that exists is a real assembly, even if its name equals a package id. Only a
            // missing path can be a package placeholder.
            if (string.IsNullOrEmpty(r.Path) || File.Exists(r.Path))
            {
                return false;
            }

            string file;
            try
            {
                file = Path.GetFileName(r.Path);
            }
            catch
            {
                return false;
            }

            // The comparison ignores case, because packageIds was built with OrdinalIgnoreCase.
            return packageIds.Contains(file);
        }

        private static void WriteReferences(JsonWriter w, string name, List<ReferenceInfo> list, bool includeVersion)
        {
            w.Name(name).BeginArray();
            // References are sorted by name, ignoring case. Null names sort first.
            foreach (ReferenceInfo r in list.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                w.BeginObject().Prop("name", r.Name).Prop("path", r.Path);
                if (includeVersion) w.Prop("version", r.Version);
                // Identity and embedInteropTypes are written only for the COM list.
                if (name == "com") w.Prop("identity", r.Identity);
                if (r.EmbedInteropTypes.HasValue && name == "com") w.Prop("embedInteropTypes", r.EmbedInteropTypes.Value);
                // resolved is written only when it is false. An absent key means the reference
                // resolved, or that nothing was reported.
                if (r.Resolved.HasValue && !r.Resolved.Value) w.Prop("resolved", false);
                w.EndObject();
            }
            w.EndArray();
        }

        private static void WritePackage(JsonWriter w, NuGetInstalledPackage p)
        {
            w.BeginObject().Prop("id", p.Id).Prop("requested", p.RequestedRange).Prop("resolved", p.Version).EndObject();
        }

        /// <summary>
        /// "properties" may come as a JSON array of names or as a single name.
        /// </summary>
        internal static List<string> ReadNames(string raw)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return names;
            }

            try
            {
                // Input that does not parse, or that is a number or an object, yields an empty
                // list, and only the default properties are read.
                JToken token = JToken.Parse(raw);
                if (token.Type == JTokenType.String)
                {
                    names.Add((string)token);
                }
                else if (token is JArray array)
                {
                    names.AddRange(array.Where(t => t.Type == JTokenType.String).Select(t => (string)t));
                }
            }
            catch
            {
            }

            // Names are trimmed, and blank ones are dropped, so "  " never reaches the property
            // storage.
            return names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        }

        private static string Failure(string message, List<string> candidates = null)
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("success", false).Prop("error", message);
            // The candidates key is written only when there is at least one candidate.
            if (candidates != null && candidates.Count > 0)
            {
                w.Name("candidates").BeginArray();
                foreach (string c in candidates)
                {
                    w.Value(c);
                }
                w.EndArray();
            }
            w.Prop("vsProcessId", CurrentProcessId()).Prop("bindingMethod", "vsix-inproc");
            return w.EndObject().ToString();
        }

        private static int CurrentProcessId()
        {
            // The Process object holds a handle, so it is disposed right after the id is read.
            using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
            {
                return p.Id;
            }
        }

        // ---------------------------------------------------------------- state

        internal sealed class ProjectLookup
        {
            public Project Project;
            public string Name;
            public string UniqueName;
            public string File;
            public Guid ProjectGuid;
            public string FailureJson;
            public string Error; // the message FailureJson carries, for the callers that want a reason rather than JSON
            public List<string> Candidates;
            public bool Ambiguous;
        }

        private sealed class ProjectSnapshot
        {
            public string Name;
            public string UniqueName;
            public string File;
            public string Language;
            public Guid ProjectGuid;
            public bool? SdkStyle;
            public bool? Cps;
            public string ActiveConfiguration;
            public string PropertyConfiguration;
            public List<string> Configurations = new List<string>();
            public List<string> Platforms = new List<string>();
            public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
            public List<string> MissingProperties = new List<string>();
            public List<ReferenceInfo> ProjectReferences = new List<ReferenceInfo>();
            public List<ReferenceInfo> ComReferences = new List<ReferenceInfo>();
            public List<ReferenceInfo> AssemblyReferences = new List<ReferenceInfo>();
            public int FrameworkReferenceCount;
            public string ReferencesNote;
            public bool HasPackagesConfig;
        }

        private sealed class ReferenceInfo
        {
            public string Name;
            public string Path;
            public string Version;
            public string Identity;
            public bool? CopyLocal;
            public bool? EmbedInteropTypes;
            public bool? Resolved;
        }
    }
}
