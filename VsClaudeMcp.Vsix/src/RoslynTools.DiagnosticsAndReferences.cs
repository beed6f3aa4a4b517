/*
 * Answers tool calls from the live Roslyn workspace: compile diagnostics for a file or its
 * project, every reference to the symbol at a line and column, and a rename plan with per-file
 * edit counts. Each entry point reads a JSON argument object, takes one CurrentSolution snapshot,
 * and maps the supplied path to document ids through ResolveDocumentIds. Position-based calls turn
 * a 1-based line and column into a text offset the same way before asking SymbolFinder for the
 * symbol. Results are JSON objects tagged with source and bindingMethod; input and lookup problems
 * come back through Failure with success set to false. The editor helpers open, count and save
 * changed files through the DTE and must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Rename;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;

using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// File-level compile diagnostics and symbol analysis from the LIVE workspace.
    /// </summary>
    internal sealed partial class RoslynTools
    {
        // ---------------- GetFileDiagnosticsAsync ----------------

        public async Task<string> GetFileDiagnosticsAsync(string argumentsJson, CancellationToken ct)
        {
            // A null argument string is read as an empty object, so the scanner never receives
            // null.
            var p = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string filePath = JsonScanner.Get(p, "file_path");
            // A flag is on only when its raw JSON value is the bare text true after trimming; any
            // other value, or a missing one, leaves it off.
            bool includeWarnings = IsTrue(JsonScanner.GetRaw(p, "include_warnings"));
            bool includeAnalyzers = IsTrue(JsonScanner.GetRaw(p, "include_analyzers"));
            bool wholeProject = IsTrue(JsonScanner.GetRaw(p, "include_all_project_errors"));
            // The fallback of 0 means no cap; only a positive limit truncates the output below.
            int limit = JsonScanner.GetInt(p, "limit", 0);

            if (string.IsNullOrEmpty(filePath))
            {
                return Failure("file_path is required.");
            }

            var started = Stopwatch.StartNew();

            // One snapshot up front. A rename or an edit landing mid-call does not change what
            // this returns.
            Solution solution = _workspace.CurrentSolution;
            // A file linked into several projects yields several ids; each project is checked in
            // turn and named in the projects property.
            ImmutableArray<DocumentId> docIds = ResolveDocumentIds(solution, filePath);

            if (docIds.IsDefaultOrEmpty)
            {
                return Failure("'" + filePath + "' is not part of any project in the open solution. It may be excluded, or the solution may still be loading.",
                    filePath);
            }

            var results = new List<DiagnosticRow>();
            var projectsSeen = new List<string>();

            foreach (DocumentId docId in docIds)
            {
                // Checked once per project, so a long multi-project run stops before starting the
                // next compilation.
                ct.ThrowIfCancellationRequested();

                Document document = solution.GetDocument(docId);
                if (document is null)
                {
                    continue;
                }

                Project project = document.Project;
                projectsSeen.Add(project.Name);

                IEnumerable<Diagnostic> diagnostics;
                // Analyzers run only against a full compilation, so asking for them takes the
                // project path even in file scope; the path filter below then drops rows from
                // other files unless wholeProject is set.
                if (wholeProject || includeAnalyzers)
                {
                    diagnostics = await GetFromCompilationAsync(project, includeAnalyzers, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    diagnostics = await GetFromDocumentAsync(document, ct).ConfigureAwait(false);
                }

                foreach (Diagnostic d in diagnostics)
                {
                    // Hidden diagnostics are dropped in every mode; without include_warnings only
                    // Error survives, so Info is excluded along with Warning.
                    if (d.Severity == DiagnosticSeverity.Hidden)
                    {
                        continue;
                    }
                    if (!includeWarnings && d.Severity != DiagnosticSeverity.Error)
                    {
                        continue;
                    }

                    // Diagnostics with no source location get a null path, and SamePath returns
                    // false for null, so they show up only in project scope.
                    string loc = d.Location.IsInSource ? d.Location.SourceTree?.FilePath : null;

                    if (!wholeProject && !SamePath(loc, filePath))
                    {
                        continue;
                    }

                    // Each row carries its project name, so a diagnostic from a file shared by two
                    // projects appears once per project.
                    results.Add(DiagnosticRow.From(d, project.Name, loc));
                }
            }

            // Sorting happens before truncation, so the first limit rows follow
            // DiagnosticRow.Compare order rather than project visiting order.
            results.Sort(DiagnosticRow.Compare);

            List<DiagnosticRow> shown = results;
            bool truncated = false;
            // Example: 30 results with limit 10 return the first 10 sorted rows and truncated
            // true, while errorCount and warningCount below still count all 30.
            if (limit > 0 && results.Count > limit)
            {
                shown = results.GetRange(0, limit);
                truncated = true;
            }

            // The counts match severity strings produced by DiagnosticRow; durationMs is cut to an
            // int.
            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("filePath", filePath)
                .Prop("source", "roslyn")
                .Prop("scope", wholeProject ? "project" : "file")
                .Prop("analyzersIncluded", includeAnalyzers)
                .Prop("warningsIncluded", includeWarnings)
                .Prop("projects", string.Join(", ", projectsSeen))
                .Prop("errorCount", results.Count(r => r.Severity == "error"))
                .Prop("warningCount", results.Count(r => r.Severity == "warning"))
                .Prop("returnedCount", shown.Count)
                .Prop("truncated", truncated)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            // Only the shown rows are written, after all the scalar properties.
            w.Name("diagnostics").BeginArray();
            foreach (DiagnosticRow d in shown)
            {
                d.Write(w);
            }
            w.EndArray();

            return w.EndObject().ToString();
        }

        /// <summary>
        /// Syntax and semantic diagnostics for one document — the cheap path.
        /// </summary>
        private static async Task<IEnumerable<Diagnostic>> GetFromDocumentAsync(
            Document document, CancellationToken ct)
        {
            // This path covers syntax and binding diagnostics for one document and never runs
            // analyzers.
            SemanticModel model = await document.GetSemanticModelAsync(ct).ConfigureAwait(false);
            // A missing semantic model gives an empty list rather than a failure, so the caller
            // reports zero diagnostics.
            if (model is null)
            {
                return Array.Empty<Diagnostic>();
            }
            // With no span argument the diagnostics cover the whole syntax tree of the document.
            return model.GetDiagnostics(cancellationToken: ct);
        }

        /// <summary>
        /// The whole project compilation, optionally with its analyzers.
        /// </summary>
        private static async Task<IEnumerable<Diagnostic>> GetFromCompilationAsync(
            Project project, bool includeAnalyzers, CancellationToken ct)
        {
            Compilation compilation = await project.GetCompilationAsync(ct).ConfigureAwait(false);
            // A missing compilation is treated as having no diagnostics.
            if (compilation is null)
            {
                return Array.Empty<Diagnostic>();
            }

            if (!includeAnalyzers)
            {
                // Compiler diagnostics for every file in the project, with no analyzers.
                return compilation.GetDiagnostics(ct);
            }

            // The project's analyzers and the ones Visual Studio keeps on the solution (its own
            // code-style analyzers), each once.
            ImmutableArray<DiagnosticAnalyzer> analyzers = project.AnalyzerReferences
                .Concat(project.Solution.AnalyzerReferences)
                .Distinct()
                .SelectMany(r => r.GetAnalyzers(project.Language))
                .GroupBy(a => a.GetType().FullName)
                .Select(g => g.First())
                .ToImmutableArray();

            // Distinct removes a reference listed on both project and solution, and grouping by
            // analyzer type name keeps the first instance, so a type loaded through two references
            // runs once. With nothing to run, plain compiler diagnostics are returned instead of
            // building an analyzer driver.
            if (analyzers.IsEmpty)
            {
                return compilation.GetDiagnostics(ct);
            }

            // GetAllDiagnosticsAsync returns compiler and analyzer diagnostics together, using the
            // project's own analyzer options.
            CompilationWithAnalyzers withAnalyzers = compilation.WithAnalyzers(analyzers, project.AnalyzerOptions);
            return await withAnalyzers.GetAllDiagnosticsAsync(ct).ConfigureAwait(false);
        }

        // ---------------- FindReferencesAsync ----------------

        public async Task<string> FindReferencesAsync(string argumentsJson, CancellationToken ct)
        {
            // The same null-to-empty-object rule as the diagnostics call applies here.
            var p = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string filePath = JsonScanner.Get(p, "file_path");
            // Line falls back to 0 so a missing line fails validation below; column falls back to
            // 1.
            int line = JsonScanner.GetInt(p, "line", 0);
            int column = JsonScanner.GetInt(p, "column", 1);
            int limit = JsonScanner.GetInt(p, "limit", 0);
            // These two default to on: only the bare text false turns them off, and a missing
            // value keeps them on.
            bool includeDeclaration = !IsFalse(JsonScanner.GetRaw(p, "include_declaration"));
            bool includeViews = !IsFalse(JsonScanner.GetRaw(p, "include_views"));
            // The view cap is floored at 1, with 50 when none is given.
            int viewLimit = Math.Max(1, JsonScanner.GetInt(p, "view_limit", 50));

            if (string.IsNullOrEmpty(filePath))
            {
                return Failure("file_path is required.");
            }
            if (line < 1)
            {
                return Failure("line is required and is 1-based.", filePath);
            }
            // A column below 1 is clamped to the start of the line rather than rejected.
            if (column < 1)
            {
                column = 1;
            }

            var started = Stopwatch.StartNew();
            Solution solution = _workspace.CurrentSolution;

            // View paths are turned away before path resolution; view references are gathered
            // later from the resolved C# symbol.
            if (ViewTools.IsViewPath(filePath))
            {
                return Failure("find_references starts from a symbol in C#, not from a position in a view. " +
                    "Call it on the symbol's declaration or a C# usage; references in views are included in the results.", filePath);
            }

            ImmutableArray<DocumentId> docIds = ResolveDocumentIds(solution, filePath);
            if (docIds.IsDefaultOrEmpty)
            {
                return Failure("'" + filePath + "' is not part of any project in the open solution.", filePath);
            }

            // Only the first id is used, so for a linked file the symbol is resolved in the first
            // project's context.
            Document document = solution.GetDocument(docIds[0]);
            if (document is null)
            {
                return Failure("Could not open '" + filePath + "' as a document.", filePath);
            }

            SourceText text = await document.GetTextAsync(ct).ConfigureAwait(false);
            if (line > text.Lines.Count)
            {
                return Failure("Line " + line + " is past the end of the file (" + text.Lines.Count + " lines).", filePath);
            }

            TextLine textLine = text.Lines[line - 1];
            // The column counts characters from the line start and is clamped to the line end.
            // Example: a line starting at offset 120 with 15 characters and column 40 gives 120 +
            // 39 = 159, clamped to 135, so the caret never spills into the next line.
            int position = Math.Min(textLine.Start + (column - 1), textLine.End);

            // FindSymbolAtPositionAsync resolves the token under the caret to its declared symbol.
            // Pointing it at a usage rather than the declaration is the normal way to use it.
            ISymbol symbol = await SymbolFinder.FindSymbolAtPositionAsync(document, position, ct).ConfigureAwait(false);
            // A null symbol ends the call here, so the reference search never runs on an empty
            // position.
            if (symbol is null)
            {
                return Failure("No symbol at " + line + ":" + column + ". The position may be whitespace, a comment, or punctuation.", filePath);
            }

            // FindReferencesAsync resolves across every project in the snapshot, which is the
            // point — a public method's consumers are usually in another project.
            IEnumerable<ReferencedSymbol> found = await SymbolFinder.FindReferencesAsync(symbol, solution, ct)
                .ConfigureAwait(false);

            var rows = new List<ReferenceRow>();

            // Several ReferencedSymbol groups can come back, one per definition found; each
            // contributes its declarations and its usage locations.
            foreach (ReferencedSymbol referenced in found)
            {
                ct.ThrowIfCancellationRequested();

                // Declarations are added only when requested and only from source locations;
                // definitions in metadata are skipped.
                if (includeDeclaration)
                {
                    foreach (Location loc in referenced.Definition.Locations.Where(l => l.IsInSource))
                    {
                        ReferenceRow row = await ReferenceRow.FromAsync(loc, solution, true, ct).ConfigureAwait(false);
                        // FromAsync can return null for a location it cannot map, and such rows
                        // are left out.
                        if (row != null)
                        {
                            rows.Add(row);
                        }
                    }
                }

                foreach (ReferenceLocation rl in referenced.Locations)
                {
                    // Usages with no location or outside source files are skipped.
                    if (rl.Location == null || !rl.Location.IsInSource)
                    {
                        continue;
                    }
                    ReferenceRow row = await ReferenceRow.FromAsync(rl.Location, solution, false, ct).ConfigureAwait(false);
                    if (row != null)
                    {
                        rows.Add(row);
                    }
                }
            }

            // Projection documents are a resolution fallback, never an answer for a position — their
            // spans do not map to any file on disk. A view reference is reported once, from the
            // view's own text.
            rows.RemoveAll(r => ViewTools.IsProjectionPath(r.FilePath));

            // views stays null when the flag is off or Views is unset, and that null decides which
            // view properties the JSON gets below.
            ViewTools.ViewSearch views = null;
            if (includeViews && Views != null)
            {
                try
                {
                    views = await Views.FindReferencesAsync(symbol, viewLimit, ct).ConfigureAwait(false);
                    foreach (ViewTools.ViewReference vr in views.References)
                    {
                        rows.Add(new ReferenceRow
                        {
                            FilePath = vr.FilePath,
                            Line = vr.Line,
                            Column = vr.Column,
                            Project = vr.Project,
                            Snippet = vr.Snippet,
                            IsDeclaration = false,
                            InView = true,
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    throw; // the call was cancelled; nothing to return
                }
                catch (Exception ex)
                {
                    // The C# answer is still the answer. A view search that cannot run is
                    // a gap to report, not a reason to lose the rest of the result.
                    views = new ViewTools.ViewSearch { Skipped = "The view search failed: " + ex.Message };
                }
            }

            // Sorting before the duplicate pass decides which of two rows at the same position
            // survives: the first in ReferenceRow.Compare order.
            rows.Sort(ReferenceRow.Compare);

            // A position can appear twice — once from a resolved projection, once from the
            // file itself — when the token is generated into more than one place. Report it once.
            var positions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The key is path, line and column compared case-insensitively; Add returns false for
            // a repeat, which RemoveAll then drops.
            rows.RemoveAll(r => !positions.Add(r.FilePath + "|" + r.Line + "|" + r.Column));

            List<ReferenceRow> shown = rows;
            bool truncated = false;
            // totalCount below is taken after de-duplication but before this cap.
            if (limit > 0 && rows.Count > limit)
            {
                shown = rows.GetRange(0, limit);
                truncated = true;
            }

            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("filePath", filePath)
                .Prop("line", line)
                .Prop("column", column)
                .Prop("source", "roslyn")
                .Prop("symbol", symbol.ToDisplayString())
                .Prop("symbolKind", symbol.Kind.ToString())
                .Prop("symbolName", symbol.Name)
                .Prop("containingType", symbol.ContainingType is null ? null : symbol.ContainingType.ToDisplayString())
                .Prop("totalCount", rows.Count)
                .Prop("returnedCount", shown.Count)
                .Prop("truncated", truncated)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            // The views block is written whenever a view search was attempted, including when it
            // failed.
            if (views != null)
            {
                w.Name("views").BeginObject()
                    .Prop("searched", views.Skipped == null)
                    .Prop("viewsScanned", views.ViewsScanned)
                    .Prop("viewsMentioningName", views.Candidates)
                    .Prop("viewsOpened", views.Opened)
                    .Prop("referencesInViews", rows.Count(r => r.InView))
                    .Prop("referencesInCoreViews", rows.Count(r => r.InView) - views.References.Count)
                    .Prop("truncated", views.Truncated)
                    .Prop("durationMs", views.DurationMs);
                // A failure message takes the note slot ahead of the truncation note.
                if (views.Skipped != null)
                {
                    w.Prop("note", views.Skipped);
                }
                else if (views.Truncated)
                {
                    w.Prop("note", views.Candidates + " views mention the name; only " + viewLimit + " were checked. Pass view_limit to check more.");
                }
                // The unchecked list is written only when it has entries.
                if (views.Unchecked.Count > 0)
                {
                    w.Name("unchecked").BeginArray();
                    foreach (string u in views.Unchecked)
                    {
                        w.Value(u);
                    }
                    w.EndArray();
                }
                w.EndObject();
            }
            else if (!includeViews)
            {
                w.Prop("viewsNote", "Views were not searched (include_views: false).");
            }

            w.Name("references").BeginArray();
            foreach (ReferenceRow r in shown)
            {
                r.Write(w);
            }
            w.EndArray();

            return w.EndObject().ToString();
        }

        /// <summary>
        /// Builds a rename plan without touching the workspace: it resolves the symbol at a 1-based
        /// position like FindReferencesAsync, computes the renamed solution, and records per-file
        /// edit counts and lines. Problems come back as RenamePlan.Failed messages instead of JSON.
        /// </summary>
        private async Task<RenamePlan> PlanRenameAsync(
            string filePath, int line, int column, string newName,
            SymbolRenameOptions options, CancellationToken ct)
        {
            Solution solution = _workspace.CurrentSolution;

            ImmutableArray<DocumentId> docIds = ResolveDocumentIds(solution, filePath);
            if (docIds.IsDefaultOrEmpty)
            {
                return RenamePlan.Failed("'" + filePath + "' is not part of any project in the open solution.");
            }

            Document document = solution.GetDocument(docIds[0]);
            if (document is null)
            {
                return RenamePlan.Failed("Could not open '" + filePath + "' as a document.");
            }

            SourceText text = await document.GetTextAsync(ct).ConfigureAwait(false);
            if (line > text.Lines.Count)
            {
                return RenamePlan.Failed("Line " + line + " is past the end of the file (" + text.Lines.Count + " lines).");
            }

            TextLine textLine = text.Lines[line - 1];
            int position = Math.Min(textLine.Start + (column - 1), textLine.End);

            ISymbol symbol = await SymbolFinder.FindSymbolAtPositionAsync(document, position, ct)
                .ConfigureAwait(false);
            if (symbol is null)
            {
                return RenamePlan.Failed("No symbol at " + line + ":" + column + ".");
            }

            string oldName = symbol.Name;

            // The comparison is ordinal, so a change of letter case alone still counts as a
            // rename.
            if (string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                return RenamePlan.Failed("The symbol is already named '" + newName + "'.");
            }

            // A symbol with no source location is declared in metadata and has nothing in this
            // solution to rename.
            if (!symbol.Locations.Any(l => l.IsInSource))
            {
                return RenamePlan.Failed(
                    "'" + oldName + "' is declared outside this solution (metadata), so it cannot be renamed here.");
            }

            Solution renamed;
            try
            {
                // Renamer returns a new immutable Solution; the live workspace is not changed
                // here, and the result is only stored on the plan.
                renamed = await Renamer.RenameSymbolAsync(solution, symbol, options, newName, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from the rename engine becomes a failed plan carrying its message.
                return RenamePlan.Failed("Roslyn could not compute the rename: " + ex.Message);
            }

            var plan = new RenamePlan
            {
                OldName = oldName,
                SymbolDisplay = symbol.ToDisplayString(),
                SymbolKind = symbol.Kind.ToString(),
                Symbol = symbol,
                Renamed = renamed,
            };

            // GetChanges diffs the renamed solution against the snapshot, yielding only projects
            // and documents whose content differs.
            SolutionChanges changes = renamed.GetChanges(solution);
            foreach (ProjectChanges projectChange in changes.GetProjectChanges())
            {
                ct.ThrowIfCancellationRequested();

                foreach (DocumentId docId in projectChange.GetChangedDocuments())
                {
                    Document before = solution.GetDocument(docId);
                    Document after = renamed.GetDocument(docId);
                    // A document missing on either side has no before and after text to diff, so
                    // it is skipped.
                    if (before is null || after is null)
                    {
                        continue;
                    }

                    SourceText beforeText = await before.GetTextAsync(ct).ConfigureAwait(false);

                    // GetTextChanges returns minimal edits — spans in the ORIGINAL text. Counting
                    // these instead of whole-file occurrences is the difference between "renamed two
                    // declarations" and "renamed every occurrence of the word in that file".
                    List<TextChange> edits = (await after.GetTextChangesAsync(before, ct).ConfigureAwait(false)).ToList();

                    // A projection document stands in for a view; its edits are reported against
                    // the view's own path and lines.
                    bool inView = ViewTools.IsProjectionPath(before.FilePath);
                    var lines = new List<int>();
                    foreach (TextChange e in edits)
                    {
                        // TotalEdits counts every edit, including view edits whose line cannot be
                        // mapped.
                        plan.TotalEdits++;
                        if (inView)
                        {
                            // A null view line leaves the edit counted but its line unlisted.
                            int? viewLine = ViewTools.ViewLineOf(beforeText, e.Span.Start);
                            if (viewLine.HasValue)
                            {
                                lines.Add(viewLine.Value);
                            }
                        }
                        else
                        {
                            // Roslyn line positions are 0-based, so an edit starting on the third
                            // line of the original text is listed as 3.
                            lines.Add(beforeText.Lines.GetLinePosition(e.Span.Start).Line + 1);
                        }
                    }

                    // Checked after the loop so a document with no edits adds no FileChange; only
                    // its zero edits were counted.
                    if (edits.Count == 0)
                    {
                        continue;
                    }

                    // For a view, the project named is the first project the projection's project
                    // references that exists in the snapshot, falling back to the projection's own
                    // project name.
                    plan.Changes.Add(new FileChange
                    {
                        FilePath = inView ? ViewTools.ViewPathOf(before.FilePath) : before.FilePath,
                        Project = inView
                            ? before.Project.ProjectReferences
                                .Select(r => solution.GetProject(r.ProjectId)?.Name)
                                .FirstOrDefault(n => n != null) ?? before.Project.Name
                            : before.Project.Name,
                        EditCount = edits.Count,
                        Lines = lines,
                        InView = inView,
                    });
                }
            }

            // Files are ordered by path, ignoring case.
            plan.Changes.Sort((a, b) => string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase));
            return plan;
        }

        /// <summary>
        /// Opens each changed file in the editor so the rename has a buffer to land on.
        /// </summary>
        private void OpenChangedDocuments(List<FileChange> changes)
        {
            // DTE calls must run on the UI thread; this throws when called from any other thread.
            ThreadHelper.ThrowIfNotOnUIThread();

            foreach (FileChange c in changes)
            {
                // Entries with no path are skipped rather than passed to the editor.
                if (string.IsNullOrEmpty(c.FilePath))
                {
                    continue;
                }
                try
                {
                    // A file that fails to open is logged and the loop moves on to the next one.
                    _dte.ItemOperations.OpenFile(c.FilePath, "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}");
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("Could not open '" + c.FilePath + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// How many of the changed paths are already open in the editor.
        /// </summary>
        private int CountOpenInEditor(List<FileChange> changes)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Null paths are dropped; the rest are compared as given against FullName, ignoring
            // case but without GetFullPath normalisation.
            var paths = new HashSet<string>(changes.Select(c => c.FilePath).Where(p => p != null),
                StringComparer.OrdinalIgnoreCase);

            int open = 0;
            try
            {
                foreach (EnvDTE.Document doc in _dte.Documents)
                {
                    try
                    {
                        if (paths.Contains(doc.FullName))
                        {
                            // Counts open documents whose full path is in the set, so a path is
                            // counted once for each open document that has it.
                            open++;
                        }
                    }
                    catch
                    {
                        // a document with no backing file can throw on FullName
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating the document list is logged and the count reached so
                // far is returned.
                BridgeLog.Write("Counting open documents failed: " + ex.Message);
            }
            return open;
        }

        /// <summary>
        /// Saves only the documents the apply actually touched, and only if they are open —
        /// never turns a closed document into an open tab.
        /// </summary>
        private void SaveChangedDocuments(List<FileChange> changes)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var paths = new HashSet<string>(changes.Select(c => c.FilePath).Where(p => p != null),
                StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (EnvDTE.Document doc in _dte.Documents)
                {
                    try
                    {
                        // Documents with no unsaved changes are skipped before the path check.
                        if (doc.Saved)
                        {
                            continue;
                        }
                        // FullName, not Path: Path is only the containing folder.
                        if (!paths.Contains(doc.FullName))
                        {
                            continue;
                        }
                        doc.Save("");
                    }
                    catch
                    {
                        // a single document failing to save must not abort saving the rest
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure enumerating the document list stops saving; it is logged rather than
                // thrown.
                BridgeLog.Write("Saving renamed documents failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a letter or underscore first and then letters, digits or underscores only.
        /// char.IsLetter admits non-ASCII letters, and there is no keyword check. Examples: _x1
        /// passes, 1x fails, a-b fails.
        /// </summary>
        private static bool IsPlausibleIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (!(char.IsLetter(name[0]) || name[0] == '_'))
            {
                return false;
            }
            for (int i = 1; i < name.Length; i++)
            {
                if (!(char.IsLetterOrDigit(name[i]) || name[i] == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        // ---------------- document resolution ----------------

        /// <summary>
        /// Maps a supplied path to document ids. The supplied path is not always the path Roslyn
        /// recorded, hence the case-insensitive full-path fallback after calling GetFullPath.
        /// </summary>
        private static ImmutableArray<DocumentId> ResolveDocumentIds(Solution solution, string filePath)
        {
            string normalized;
            try
            {
                // GetFullPath resolves a relative path against the process's current directory; if
                // it throws on a malformed path, the raw text is used.
                normalized = Path.GetFullPath(filePath);
            }
            catch
            {
                normalized = filePath;
            }

            // The exact lookup is tried first; only when it finds nothing are all documents in the
            // solution scanned.
            ImmutableArray<DocumentId> direct = solution.GetDocumentIdsWithFilePath(normalized);
            if (!direct.IsDefaultOrEmpty)
            {
                return direct;
            }

            var matches = ImmutableArray.CreateBuilder<DocumentId>();
            foreach (Project project in solution.Projects)
            {
                foreach (Document doc in project.Documents)
                {
                    // Documents with no file path cannot match and are skipped.
                    if (doc.FilePath is null)
                    {
                        continue;
                    }
                    string candidate;
                    try
                    {
                        candidate = Path.GetFullPath(doc.FilePath);
                    }
                    catch
                    {
                        candidate = doc.FilePath;
                    }
                    // The fallback ignores case and visits every document in every project.
                    if (string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(doc.Id);
                    }
                }
            }
            // An empty array means no match, which callers test with IsDefaultOrEmpty.
            return matches.ToImmutable();
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, keeping the raw text if that throws, then
        /// compared ignoring case; a null on either side gives false, even when both are null.
        /// </summary>
        internal static bool SamePath(string a, string b)
        {
            string Norm(string p)
            {
                try
                {
                    return Path.GetFullPath(p);
                }
                catch
                {
                    return p;
                }
            }

            if (a is null || b is null)
            {
                return false;
            }
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrue(string rawJson)
        {
            // A missing value gives null, which is neither true nor false, so the caller's choice
            // of helper sets the default.
            return rawJson != null && rawJson.Trim() == "true";
        }

        private static bool IsFalse(string rawJson)
        {
            return rawJson != null && rawJson.Trim() == "false";
        }

        private static string Failure(string message, string filePath = null)
        {
            // filePath is written even when it is null, so failure objects carry the same keys
            // every time.
            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", false)
                .Prop("error", message)
                .Prop("filePath", filePath)
                .Prop("source", "roslyn")
                .Prop("bindingMethod", "vsix-inproc")
                .EndObject();
            return w.ToString();
        }
    }
}
