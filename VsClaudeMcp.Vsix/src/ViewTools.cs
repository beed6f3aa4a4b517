using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Razor;
using EnvDTE80;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Views: Razor files that belong to no ordinary compilation.
    ///
    /// Classic ASP.NET MVC views (.cshtml / .vbhtml) compile at runtime. Inside Visual Studio
    /// their code exists only while a view is open in the Razor editor, which then adds a
    /// projection document (the view's generated code, e.g. <c>Index.cshtml.g.cs</c>) to the
    /// workspace; its <c>#line</c> directives say which view line each generated line came from.
    /// So a view is checked, searched or renamed by opening it hidden, letting Roslyn work on the
    /// projection, and mapping the answer back through those directives.
    ///
    /// ASP.NET Core views and Razor components (.cshtml / .razor) are generated into their project
    /// by the Razor source generator, so they are checked from the project's compilation without
    /// opening anything.
    /// </summary>
    internal sealed class ViewTools
    {
        // How long a view opened hidden is given to produce its projection document.
        private static readonly TimeSpan ProjectionWait = TimeSpan.FromSeconds(10);
        private const int DefaultCompileLimit = 1000;
        private const int DefaultCompileTimeoutSeconds = 600;

        private readonly VisualStudioWorkspace _workspace;
        private readonly IAsyncServiceProvider _services;
        private readonly JoinableTaskFactory _jtf;

        public ViewTools(VisualStudioWorkspace workspace, IAsyncServiceProvider services, IComponentModel components,
            JoinableTaskFactory jtf, DTE2 dte, ProjectTools projects = null)
        {
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
        }

        // ---------------------------------------------------------------- path rules

        /// <summary>A view of either kind: .cshtml, .vbhtml or .razor.</summary>
        public static bool IsViewPath(string path) =>
            HasExtension(path, ".cshtml") || HasExtension(path, ".vbhtml") || HasExtension(path, ".razor");

        /// <summary>A file the Razor SDK generates code from: .cshtml or .razor.</summary>
        public static bool IsRazorPath(string path) => HasExtension(path, ".cshtml") || HasExtension(path, ".razor");

        /// <summary>
        /// Code the Razor source generator produced for an ASP.NET Core view or component:
        /// it lives under the generator's folder and is named after the view
        /// (<c>…\Microsoft.NET.Sdk.Razor.SourceGenerators\…\Views_Home_Index_cshtml.g.cs</c>).
        /// </summary>
        public static bool IsRazorGeneratedPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.IndexOf("Microsoft.NET.Sdk.Razor.SourceGenerators", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string name = SafeFileName(path);
            return name.EndsWith("_cshtml.g.cs", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_razor.g.cs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Razor editor's projection of an open classic view: a C# or VB document named after
        /// the view with something after its extension (<c>Index.cshtml.g.cs</c>) that is no file
        /// on disk -- a Razor Page's code-behind, <c>Index.cshtml.cs</c>, is real code.
        /// </summary>
        public static bool IsProjectionPath(string path)
        {
            if (string.IsNullOrEmpty(path) || IsRazorGeneratedPath(path)) return false;
            return ViewExtensionEnd(SafeFileName(path)) is int end && end < SafeFileName(path).Length && !File.Exists(path);
        }

        /// <summary>The view a projection document stands for; the path itself when it is not one.</summary>
        public static string ViewPathOf(string projectionPath)
        {
            if (!IsProjectionPath(projectionPath)) return projectionPath;
            string name = SafeFileName(projectionPath);
            int end = ViewExtensionEnd(name).Value;
            return projectionPath.Substring(0, projectionPath.Length - name.Length + end);
        }

        /// <summary>
        /// The 1-based view line that the generated text at <paramref name="position"/> came from,
        /// read from the nearest <c>#line N</c> (C#) or <c>#ExternalSource("…", N)</c> (VB) above it.
        /// Null for generated scaffolding: before any directive, or after <c>#line hidden</c>,
        /// <c>#line default</c> or <c>#End ExternalSource</c>.
        /// </summary>
        public static int? ViewLineOf(SourceText text, int position)
        {
            if (text == null || position < 0 || position > text.Length) return null;
            int line = text.Lines.GetLineFromPosition(position).LineNumber;
            for (int i = line - 1; i >= 0; i--)
            {
                string directive = text.Lines[i].ToString().Trim();
                Match m = LineDirective.Match(directive);
                if (m.Success)
                    return int.Parse(m.Groups["n"].Success ? m.Groups["n"].Value : m.Groups["vb"].Value) + (line - i - 1);
                if (EndOfMapping.IsMatch(directive)) return null;
            }
            return null;
        }

        private static readonly Regex LineDirective = new Regex(
            @"^(#line\s+(?<n>\d+)\b|#ExternalSource\s*\(\s*""[^""]*""\s*,\s*(?<vb>\d+)\s*\))", RegexOptions.IgnoreCase);
        private static readonly Regex EndOfMapping = new Regex(
            @"^(#line\s+(hidden|default)\b|#End\s+ExternalSource\b)", RegexOptions.IgnoreCase);

        private static int? ViewExtensionEnd(string name)
        {
            foreach (string ext in new[] { ".cshtml", ".vbhtml" })
            {
                int at = name.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                if (at > 0) return at + ext.Length;
            }
            return null;
        }

        private static bool HasExtension(string path, string ext) =>
            !string.IsNullOrEmpty(path) && path.EndsWith(ext, StringComparison.OrdinalIgnoreCase);

        private static string SafeFileName(string path)
        {
            try { return Path.GetFileName(path) ?? ""; }
            catch (ArgumentException) { return path; }
        }

        // ---------------------------------------------------------------- the view search

        /// <summary>What a view search found, and what it held open for a rename.</summary>
        internal sealed class ViewSearch
        {
            /// <summary>Why the search did not run; null when it did.</summary>
            public string Skipped;
            public List<ViewReference> References = new List<ViewReference>();
            /// <summary>Views that mention the name but were not checked.</summary>
            public List<string> Unchecked = new List<string>();
            public bool Truncated;
            public int ViewsScanned;
            /// <summary>Views whose text mentions the name.</summary>
            public int Candidates;
            public int Opened;
            public int ViewsWithReferences;
            public int DurationMs;
            /// <summary>Views left open (hidden) so a rename reaches them through the editor.</summary>
            public List<HeldView> Kept = new List<HeldView>();
        }

        internal sealed class ViewReference
        {
            public string FilePath;
            public int Line;
            public int Column;
            public string Project;
            public string Snippet;
        }

        internal sealed class HeldView
        {
            public string Path;
            public string Project;
            public IVsInvisibleEditor Editor;
        }

        /// <summary>References to <paramref name="symbol"/> in classic views; the views are closed again.</summary>
        public async Task<ViewSearch> FindReferencesAsync(ISymbol symbol, int viewLimit, CancellationToken ct)
        {
            ViewSearch search = await SearchAsync(symbol, viewLimit, ct).ConfigureAwait(false);
            await ReleaseAsync(search, discard: false).ConfigureAwait(false);
            return search;
        }

        /// <summary>
        /// Opens, hidden, the classic views that reference <paramref name="symbol"/> and keeps them
        /// open, so a rename applied to the workspace reaches into them. The caller saves them
        /// (<see cref="SaveHeldViewsAsync"/>) and always releases them (<see cref="ReleaseAsync"/>).
        /// </summary>
        public Task<ViewSearch> OpenReferencingViewsAsync(ISymbol symbol, int viewLimit, CancellationToken ct) =>
            SearchAsync(symbol, viewLimit, ct);

        private async Task<ViewSearch> SearchAsync(ISymbol symbol, int viewLimit, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            var search = new ViewSearch();
            List<ClassicView> views = ClassicViews(_workspace.CurrentSolution, null, null);
            search.ViewsScanned = views.Count;
            if (views.Count == 0)
            {
                search.Skipped = "The solution has no classic ASP.NET MVC views.";
                return search;
            }

            // Views compile at runtime, so text finds the candidates and Roslyn decides.
            var mention = new Regex(@"\b" + Regex.Escape(symbol.Name) + @"\b");
            List<ClassicView> candidates = views.Where(v => MentionsName(v.Path, mention)).ToList();
            search.Candidates = candidates.Count;
            search.Truncated = candidates.Count > viewLimit;
            search.Unchecked.AddRange(candidates.Skip(viewLimit).Select(v => v.Path));

            var opened = new List<HeldView>();
            foreach (ClassicView view in candidates.Take(viewLimit))
            {
                ct.ThrowIfCancellationRequested();
                HeldView held = await OpenHiddenAsync(view, ct).ConfigureAwait(false);
                if (held == null) search.Unchecked.Add(view.Path);
                else opened.Add(held);
            }
            search.Opened = opened.Count;

            Solution solution = await WaitForProjectionsAsync(opened.Select(o => o.Path).ToList(), ct).ConfigureAwait(false);
            ISymbol current = await SymbolFinder.FindSourceDefinitionAsync(symbol, solution, ct).ConfigureAwait(false) ?? symbol;
            var withReferences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReferencedSymbol referenced in await SymbolFinder.FindReferencesAsync(current, solution, ct).ConfigureAwait(false))
            {
                foreach (ReferenceLocation location in referenced.Locations)
                {
                    string path = location.Document?.FilePath;
                    if (!IsProjectionPath(path) || !location.Location.IsInSource) continue;
                    SourceText text = await location.Document.GetTextAsync(ct).ConfigureAwait(false);
                    int? line = ViewLineOf(text, location.Location.SourceSpan.Start);
                    if (line == null) continue;
                    string viewPath = ViewPathOf(path);
                    HeldView held = opened.FirstOrDefault(o => string.Equals(o.Path, viewPath, StringComparison.OrdinalIgnoreCase));
                    withReferences.Add(viewPath);
                    search.References.Add(new ViewReference
                    {
                        FilePath = viewPath,
                        Line = line.Value,
                        Column = text.Lines.GetLinePosition(location.Location.SourceSpan.Start).Character + 1,
                        Project = held?.Project,
                        Snippet = ReadLine(viewPath, line.Value),
                    });
                }
            }
            search.ViewsWithReferences = withReferences.Count;

            // Only the views that really reference the symbol stay open for a rename.
            foreach (HeldView held in opened)
            {
                if (withReferences.Contains(held.Path)) search.Kept.Add(held);
                else Close(held);
            }
            search.DurationMs = (int)clock.ElapsedMilliseconds;
            return search;
        }

        /// <summary>Saves the views a rename changed through the editor.</summary>
        public async Task SaveHeldViewsAsync(ViewSearch search)
        {
            if (search == null || search.Kept.Count == 0) return;
            await _jtf.SwitchToMainThreadAsync();
            var rdt = await _services.GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            if (rdt == null) return;
            foreach (HeldView held in search.Kept)
            {
                if (FindDocument(rdt, held.Path, out uint cookie, out _))
                    rdt.SaveDocuments((uint)__VSRDTSAVEOPTIONS.RDTSAVEOPT_SaveIfDirty, null, VSConstants.VSITEMID_NIL, cookie);
            }
        }

        /// <summary>
        /// Closes the views a search held open; with <paramref name="discard"/>, unsaved changes a
        /// rename made to them are reverted from disk first.
        /// </summary>
        public async Task ReleaseAsync(ViewSearch search, bool discard)
        {
            if (search == null || search.Kept.Count == 0) return;
            await _jtf.SwitchToMainThreadAsync();
            var rdt = discard ? await _services.GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable : null;
            foreach (HeldView held in search.Kept)
            {
                try
                {
                    if (rdt != null && FindDocument(rdt, held.Path, out _, out object docData)
                        && docData is IVsPersistDocData persist && persist.IsDocDataDirty(out int dirty) == VSConstants.S_OK && dirty != 0)
                        persist.ReloadDocData(0);
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("views: could not revert " + held.Path + ": " + ex.Message);
                }
                Close(held);
            }
            search.Kept.Clear();
        }

        private async Task<HeldView> OpenHiddenAsync(ClassicView view, CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);
            try
            {
                var manager = await _services.GetServiceAsync(typeof(SVsInvisibleEditorManager)) as IVsInvisibleEditorManager;
                if (manager == null) return null;
                ErrorHandler.ThrowOnFailure(manager.RegisterInvisibleEditor(view.Path, null,
                    (uint)_EDITORREGFLAGS.RIEF_ENABLECACHING, null, out IVsInvisibleEditor editor));
                return new HeldView { Path = view.Path, Project = view.Project, Editor = editor };
            }
            catch (Exception ex)
            {
                BridgeLog.Write("views: could not open " + view.Path + ": " + ex.Message);
                return null;
            }
        }

        private static void Close(HeldView held)
        {
            try { if (held.Editor != null && Marshal.IsComObject(held.Editor)) Marshal.ReleaseComObject(held.Editor); }
            catch (Exception ex) { BridgeLog.Write("views: could not close " + held.Path + ": " + ex.Message); }
            held.Editor = null;
        }

        private static bool FindDocument(IVsRunningDocumentTable rdt, string path, out uint cookie, out object docData)
        {
            docData = null;
            int hr = rdt.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, path, out _, out _, out IntPtr data, out cookie);
            if (data != IntPtr.Zero)
            {
                docData = Marshal.GetObjectForIUnknown(data);
                Marshal.Release(data);
            }
            return hr == VSConstants.S_OK && cookie != 0;
        }

        /// <summary>The workspace once every given view has its projection document, or the wait ran out.</summary>
        private async Task<Solution> WaitForProjectionsAsync(List<string> viewPaths, CancellationToken ct)
        {
            await TaskScheduler.Default;
            var deadline = Stopwatch.StartNew();
            while (true)
            {
                Solution solution = _workspace.CurrentSolution;
                var projected = new HashSet<string>(ProjectionDocuments(solution).Select(d => ViewPathOf(d.FilePath)), StringComparer.OrdinalIgnoreCase);
                if (viewPaths.All(projected.Contains) || deadline.Elapsed > ProjectionWait) return solution;
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }

        private static IEnumerable<Document> ProjectionDocuments(Solution solution) =>
            solution.Projects.SelectMany(p => p.Documents).Where(d => IsProjectionPath(d.FilePath));

        private static bool MentionsName(string path, Regex mention)
        {
            try { return mention.IsMatch(File.ReadAllText(path)); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string ReadLine(string path, int line)
        {
            try { return File.ReadLines(path).Skip(line - 1).FirstOrDefault()?.Trim(); }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------- which views exist

        private sealed class ClassicView
        {
            public string Path;
            public string Project;
            public string ProjectFile;
        }

        /// <summary>
        /// The classic views of every non-Razor-SDK project (or of one), optionally under a folder:
        /// .cshtml and .vbhtml files on disk beside the project file, bin and obj aside.
        /// </summary>
        private static List<ClassicView> ClassicViews(Solution solution, string projectFilter, string folder)
        {
            var views = new List<ClassicView>();
            var seenProjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Project project in solution.Projects)
            {
                string file = project.FilePath;
                if (string.IsNullOrEmpty(file) || !seenProjects.Add(file) || !File.Exists(file) || IsRazorSdkProject(file)) continue;
                if (projectFilter != null && !NamesProject(project, projectFilter)) continue;
                string root = Path.GetDirectoryName(file);
                string under = string.IsNullOrEmpty(folder) ? root : Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(under)) continue;
                foreach (string path in Directory.EnumerateFiles(under, "*.*", SearchOption.AllDirectories))
                {
                    if (!(HasExtension(path, ".cshtml") || HasExtension(path, ".vbhtml")) || IsBuildOutput(root, path)) continue;
                    views.Add(new ClassicView { Path = path, Project = project.Name, ProjectFile = file });
                }
            }
            return views;
        }

        private static bool IsBuildOutput(string root, string path)
        {
            string relative = path.Substring(root.Length).TrimStart('\\', '/');
            return relative.StartsWith("bin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("obj" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRazorSdkProject(string projectFile)
        {
            try
            {
                return Regex.IsMatch(File.ReadAllText(projectFile),
                    "Sdk\\s*=\\s*\"Microsoft\\.NET\\.Sdk\\.(Web|Razor|BlazorWebAssembly)\"", RegexOptions.IgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private static bool NamesProject(Project project, string wanted) =>
            string.Equals(project.Name, wanted, StringComparison.OrdinalIgnoreCase)
            || string.Equals(project.FilePath, wanted, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(project.FilePath ?? ""), wanted, StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether the classic project file lists the view (a precompile compiles only those).</summary>
        private static bool ProjectListsView(string projectFileText, string projectFile, string viewPath)
        {
            string relative = viewPath.Substring(Path.GetDirectoryName(projectFile).Length).TrimStart('\\', '/').Replace('/', '\\');
            return projectFileText.IndexOf("\"" + relative + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------- diagnostics

        private sealed class ViewDiagnostic
        {
            public string Id;
            public string Severity;
            public string Message;
            public int Line;
            public int Column;

            public void Write(JsonWriter w) =>
                w.BeginObject().Prop("id", Id).Prop("severity", Severity).Prop("message", Message)
                    .Prop("line", Line).Prop("column", Column).EndObject();
        }

        /// <summary>get_file_diagnostics for a view.</summary>
        public async Task<string> GetFileDiagnosticsAsync(string argumentsJson, CancellationToken ct)
        {
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string filePath = JsonScanner.Get(args, "file_path");
            bool includeWarnings = JsonScanner.GetRaw(args, "include_warnings")?.Trim() == "true";
            int limit = JsonScanner.GetInt(args, "limit", 0);
            if (string.IsNullOrEmpty(filePath) || !IsViewPath(filePath)) return Failure("file_path must be a view (.cshtml, .vbhtml or .razor).", filePath);

            var clock = Stopwatch.StartNew();
            string fullPath = Path.GetFullPath(filePath);
            Solution solution = _workspace.CurrentSolution;
            Project core = solution.Projects.FirstOrDefault(p => p.AdditionalDocuments.Any(a => RoslynTools.SamePath(a.FilePath, fullPath)));
            List<ViewDiagnostic> rows;
            string source;
            if (core != null)
            {
                source = "razor-generator";
                var check = await CoreViewDiagnosticsAsync(core, ct).ConfigureAwait(false);
                if (!check.ByView.TryGetValue(fullPath, out rows))
                    return Failure("'" + filePath + "' was not checked: " + (check.WhyNot ?? NothingMapsBack) + ".", filePath);
            }
            else
            {
                source = "razor-editor";
                ClassicView view = ClassicViews(solution, null, null).FirstOrDefault(v => RoslynTools.SamePath(v.Path, fullPath));
                if (view == null) return Failure("'" + filePath + "' is not a view of any project in the open solution.", filePath);
                rows = await ClassicViewDiagnosticsAsync(view, ct).ConfigureAwait(false);
                if (rows == null) return Failure("The view could not be opened in Visual Studio's Razor editor, so it could not be checked.", filePath);
            }

            List<ViewDiagnostic> shown = rows.Where(r => includeWarnings || r.Severity == "error")
                .OrderBy(r => r.Severity == "error" ? 0 : 1).ThenBy(r => r.Line).ThenBy(r => r.Column).ToList();
            bool truncated = limit > 0 && shown.Count > limit;
            if (truncated) shown = shown.Take(limit).ToList();

            var w = new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("filePath", filePath)
                .Prop("source", source)
                .Prop("compiles", rows.All(r => r.Severity != "error"))
                .Prop("errorCount", rows.Count(r => r.Severity == "error"))
                .Prop("warningCount", rows.Count(r => r.Severity == "warning"))
                .Prop("returnedCount", shown.Count)
                .Prop("truncated", truncated)
                .Prop("durationMs", (int)clock.ElapsedMilliseconds)
                .Prop("bindingMethod", DteTools.BindingMethod);
            w.Name("diagnostics").BeginArray();
            foreach (ViewDiagnostic d in shown) d.Write(w);
            return w.EndArray().EndObject().ToString();
        }

        /// <summary>compile_views: every view of the web projects, or of one, without a build.</summary>
        public async Task<string> CompileViewsAsync(string argumentsJson, CancellationToken ct)
        {
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string project = JsonScanner.Get(args, "project");
            string folder = JsonScanner.Get(args, "folder");
            bool includeWarnings = JsonScanner.GetRaw(args, "include_warnings")?.Trim() == "true";
            int limit = Math.Max(1, JsonScanner.GetInt(args, "limit", DefaultCompileLimit));
            int timeoutSeconds = Math.Max(1, JsonScanner.GetInt(args, "timeout_seconds", DefaultCompileTimeoutSeconds));

            var clock = Stopwatch.StartNew();
            Solution solution = _workspace.CurrentSolution;
            var results = new List<KeyValuePair<string, List<ViewDiagnostic>>>();
            var notInProject = new List<string>();
            var notChecked = new List<string>();
            var notes = new List<string>();

            // ASP.NET Core projects: every view at once from the generator.
            foreach (Project core in solution.Projects.Where(p => p.AdditionalDocuments.Any(a => IsRazorPath(a.FilePath))))
            {
                if (project != null && !NamesProject(core, project)) continue;
                var check = await CoreViewDiagnosticsAsync(core, ct).ConfigureAwait(false);
                string root = Path.GetDirectoryName(core.FilePath ?? "") ?? "";
                string under = string.IsNullOrEmpty(folder) ? root : Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar));
                int missed = 0;
                foreach (TextDocument view in core.AdditionalDocuments.Where(a => IsRazorPath(a.FilePath)))
                {
                    if (!view.FilePath.StartsWith(under, StringComparison.OrdinalIgnoreCase)) continue;
                    bool mapped = check.ByView.TryGetValue(Path.GetFullPath(view.FilePath), out var found);
                    if (!mapped) missed++;
                    if (!mapped || results.Count >= limit) { notChecked.Add(view.FilePath); continue; }
                    results.Add(new KeyValuePair<string, List<ViewDiagnostic>>(view.FilePath, found));
                }
                if (missed > 0) notes.Add(missed + " view(s) of " + core.Name + " were not checked: " + (check.WhyNot ?? NothingMapsBack) + ".");
                Compilation compilation = await core.GetCompilationAsync(ct).ConfigureAwait(false);
                int elsewhere = compilation?.GetDiagnostics(ct).Count(d => d.Severity == DiagnosticSeverity.Error
                    && !IsRazorGeneratedPath(d.Location.SourceTree?.FilePath)) ?? 0;
                if (elsewhere > 0)
                    notes.Add(core.Name + " has " + elsewhere + " error(s) outside its views: the views can compile and the build still fail.");
            }

            // Classic projects: each view opened hidden in the Razor editor.
            foreach (ClassicView view in ClassicViews(solution, project, folder))
            {
                string projectText = File.ReadAllText(view.ProjectFile);
                if (!ProjectListsView(projectText, view.ProjectFile, view.Path)) { notInProject.Add(view.Path); continue; }
                if (results.Count >= limit || clock.Elapsed.TotalSeconds > timeoutSeconds) { notChecked.Add(view.Path); continue; }
                List<ViewDiagnostic> rows = await ClassicViewDiagnosticsAsync(view, ct).ConfigureAwait(false);
                if (rows == null) notChecked.Add(view.Path);
                else results.Add(new KeyValuePair<string, List<ViewDiagnostic>>(view.Path, rows));
            }

            if (results.Count == 0 && notChecked.Count == 0 && notInProject.Count == 0)
                return Failure(project == null ? "The solution has no views." : "Project '" + project + "' has no views" + (folder == null ? "." : " under " + folder + "."), null);

            var withErrors = results.Where(r => r.Value.Any(d => d.Severity == "error")).ToList();
            var w = new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("compiles", withErrors.Count == 0 && notChecked.Count == 0)
                .Prop("viewsChecked", results.Count)
                .Prop("viewsWithErrors", withErrors.Count)
                .Prop("errorCount", results.Sum(r => r.Value.Count(d => d.Severity == "error")))
                .Prop("uncheckedCount", notChecked.Count)
                .Prop("durationMs", (int)clock.ElapsedMilliseconds)
                .Prop("bindingMethod", DteTools.BindingMethod);
            if (notes.Count > 0) w.Prop("note", string.Join(" ", notes));
            w.Name("views").BeginArray();
            foreach (var view in results.Where(r => r.Value.Any(d => includeWarnings || d.Severity == "error")))
            {
                w.BeginObject().Prop("filePath", view.Key).Name("diagnostics").BeginArray();
                foreach (ViewDiagnostic d in view.Value.Where(d => includeWarnings || d.Severity == "error")) d.Write(w);
                w.EndArray().EndObject();
            }
            w.EndArray();
            if (notInProject.Count > 0) DebugTools.WriteStrings(w, "notInProject", notInProject);
            if (notChecked.Count > 0) DebugTools.WriteStrings(w, "unchecked", notChecked);
            return w.EndObject().ToString();
        }

        private const string NothingMapsBack = "no code the Razor source generator produced maps back to the view";

        /// <summary>
        /// An ASP.NET Core project's view diagnostics, keyed by full view path: the Razor generator is
        /// run over the project's live compilation, so its own RZ errors and the C# errors in the code
        /// it generates both come back at the views' lines. Only the views that generated code maps
        /// back to are keys: the others were not checked, and WhyNot says why when it is the project's
        /// generators (none, or one that did not load).
        /// </summary>
        private static async Task<(Dictionary<string, List<ViewDiagnostic>> ByView, string WhyNot)> CoreViewDiagnosticsAsync(Project project, CancellationToken ct)
        {
            var byView = new Dictionary<string, List<ViewDiagnostic>>(StringComparer.OrdinalIgnoreCase);
            Compilation compilation = await project.GetCompilationAsync(ct).ConfigureAwait(false);
            if (compilation == null) return (byView, "the project has no compilation");

            // The generated trees come out and the generator runs again, so its diagnostics are seen.
            Compilation source = compilation.RemoveSyntaxTrees(compilation.SyntaxTrees.Where(t => IsRazorGeneratedPath(t.FilePath)));
            var failures = project.AnalyzerReferences.OfType<UnresolvedAnalyzerReference>().Select(r => r.Display + " was not found").ToList();
            EventHandler<AnalyzerLoadFailureEventArgs> failed = (s, e) => failures.Add(e.Message);
            var files = project.AnalyzerReferences.OfType<AnalyzerFileReference>().ToList();
            files.ForEach(f => f.AnalyzerLoadFailed += failed);
            ImmutableArray<ISourceGenerator> generators = project.AnalyzerReferences
                .SelectMany(r => r.GetGenerators(project.Language)).ToImmutableArray();
            files.ForEach(f => f.AnalyzerLoadFailed -= failed);
            string whyNot = failures.Count > 0 ? "a source generator did not load (" + string.Join("; ", failures) + ")"
                : generators.IsEmpty ? "the project has no Razor source generator" : null;
            if (generators.IsEmpty) return (byView, whyNot);
            var additional = new List<AdditionalText>();
            foreach (TextDocument doc in project.AdditionalDocuments)
                additional.Add(new ViewText(doc.FilePath, await doc.GetTextAsync(ct).ConfigureAwait(false)));

            GeneratorDriver driver = CSharpGeneratorDriver.Create(generators, additional,
                project.ParseOptions as CSharpParseOptions, project.AnalyzerOptions.AnalyzerConfigOptionsProvider);
            driver.RunGeneratorsAndUpdateCompilation(source, out Compilation generated, out ImmutableArray<Diagnostic> generatorDiagnostics, ct);

            // A view is checked when generated code names it: in its #pragma checksum or a #line.
            foreach (SyntaxTree tree in generated.SyntaxTrees.Except(source.SyntaxTrees))
            {
                IEnumerable<string> named = tree.GetLineMappings(ct).Where(m => !m.IsHidden).Select(m => m.MappedSpan.Path);
                if (tree.GetRoot(ct).GetFirstDirective(d => d is PragmaChecksumDirectiveTriviaSyntax) is PragmaChecksumDirectiveTriviaSyntax checksum)
                    named = named.Concat(new[] { checksum.File.ValueText });
                foreach (string path in named.Where(IsRazorPath))
                {
                    string view;
                    try { view = Path.GetFullPath(path); } catch (ArgumentException) { continue; }
                    if (!byView.ContainsKey(view)) byView[view] = new List<ViewDiagnostic>();
                }
            }

            foreach (Diagnostic d in generatorDiagnostics.Concat(generated.GetDiagnostics(ct)))
            {
                if (d.Severity < DiagnosticSeverity.Warning || !d.Location.IsInSource && d.Location.Kind != LocationKind.ExternalFile) continue;
                FileLinePositionSpan mapped = d.Location.GetMappedLineSpan();
                if (!mapped.IsValid || !IsRazorPath(mapped.Path)) continue;
                string view;
                try { view = Path.GetFullPath(mapped.Path); } catch (ArgumentException) { continue; }
                if (!byView.TryGetValue(view, out var rows)) byView[view] = rows = new List<ViewDiagnostic>();
                rows.Add(Row(d, mapped.StartLinePosition.Line + 1, mapped.StartLinePosition.Character + 1));
            }
            return (byView, whyNot);
        }

        /// <summary>
        /// A classic view's diagnostics at view lines: Razor's own parse errors in its current text,
        /// and the C# errors Roslyn finds in its projection. Null when it was not checked: it could
        /// not be opened (or gave no projection) and its text parsed without errors.
        /// </summary>
        private async Task<List<ViewDiagnostic>> ClassicViewDiagnosticsAsync(ClassicView view, CancellationToken ct)
        {
            HeldView held = await OpenHiddenAsync(view, ct).ConfigureAwait(false);
            List<ViewDiagnostic> syntax = RazorSyntaxErrors(view.Path, held != null ? await CurrentTextAsync(held, ct).ConfigureAwait(false) : ReadText(view.Path));
            if (held == null) return syntax.Count > 0 ? syntax : null;
            try
            {
                Solution solution = await WaitForProjectionsAsync(new List<string> { view.Path }, ct).ConfigureAwait(false);
                Document projection = ProjectionDocuments(solution).FirstOrDefault(d => RoslynTools.SamePath(ViewPathOf(d.FilePath), view.Path));
                if (projection == null) return syntax.Count > 0 ? syntax : null;
                SemanticModel model = await projection.GetSemanticModelAsync(ct).ConfigureAwait(false);
                SourceText text = await projection.GetTextAsync(ct).ConfigureAwait(false);
                var rows = syntax;
                foreach (Diagnostic d in model.GetDiagnostics(cancellationToken: ct))
                {
                    if (d.Severity < DiagnosticSeverity.Warning || !d.Location.IsInSource) continue;
                    int? line = ViewLineOf(text, d.Location.SourceSpan.Start);
                    // Scaffolding the editor generated around the view is not the view's fault.
                    if (line == null) continue;
                    rows.Add(Row(d, line.Value, text.Lines.GetLinePosition(d.Location.SourceSpan.Start).Character + 1));
                }
                return rows;
            }
            finally
            {
                await _jtf.SwitchToMainThreadAsync(ct);
                Close(held);
            }
        }

        /// <summary>Razor's own parse errors in a classic view's text, at the view's line and column.</summary>
        private static List<ViewDiagnostic> RazorSyntaxErrors(string path, string text)
        {
            if (text == null) return new List<ViewDiagnostic>();
            RazorCodeLanguage language = HasExtension(path, ".vbhtml") ? new VBRazorCodeLanguage() : (RazorCodeLanguage)new CSharpRazorCodeLanguage();
            ParserResults parsed = new RazorTemplateEngine(new RazorEngineHost(language)).ParseTemplate(new StringReader(text));
            return parsed.ParserErrors.Select(e => new ViewDiagnostic
            {
                Id = "Razor",
                Severity = "error",
                Message = e.Message,
                Line = e.Location.LineIndex + 1,
                Column = e.Location.CharacterIndex + 1,
            }).ToList();
        }

        /// <summary>The text the editor holds for a view opened hidden, unsaved edits included; the file's when it cannot be read.</summary>
        private async Task<string> CurrentTextAsync(HeldView held, CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);
            IntPtr data = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IVsTextLines).GUID;
                ErrorHandler.ThrowOnFailure(held.Editor.GetDocData(0, ref iid, out data));
                var lines = (IVsTextLines)Marshal.GetObjectForIUnknown(data);
                ErrorHandler.ThrowOnFailure(lines.GetLastLineIndex(out int last, out int end));
                ErrorHandler.ThrowOnFailure(lines.GetLineText(0, 0, last, end, out string text));
                return text;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("views: could not read the editor's text of " + held.Path + ": " + ex.Message);
                return ReadText(held.Path);
            }
            finally
            {
                if (data != IntPtr.Zero) Marshal.Release(data);
            }
        }

        private static string ReadText(string path)
        {
            try { return File.ReadAllText(path); }
            catch (Exception) { return null; }
        }

        private static ViewDiagnostic Row(Diagnostic d, int line, int column) => new ViewDiagnostic
        {
            Id = d.Id,
            Severity = d.Severity == DiagnosticSeverity.Error ? "error" : "warning",
            Message = d.GetMessage(),
            Line = line,
            Column = column,
        };

        private sealed class ViewText : AdditionalText
        {
            private readonly SourceText _text;
            public ViewText(string path, SourceText text) { Path = path; _text = text; }
            public override string Path { get; }
            public override SourceText GetText(CancellationToken cancellationToken = default) => _text;
        }

        private static string Failure(string message, string filePath) =>
            new JsonWriter().BeginObject()
                .Prop("success", false)
                .Prop("error", message)
                .Prop("filePath", filePath)
                .Prop("bindingMethod", DteTools.BindingMethod)
                .EndObject().ToString();
    }
}
