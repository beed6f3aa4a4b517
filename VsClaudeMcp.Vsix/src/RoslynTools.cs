using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>A position-anchored Roslyn code fix, refactoring or rename.</summary>
    internal sealed partial class RoslynTools
    {
        // Budget for the refactoring sweep. The refactoring-only providers
        // take longer than the analyzer ceiling, so a tighter budget cancelled the
        // sweep after only a few providers. How far the sweep got is reported in
        // the response, so a caller who needs certainty can ask for more time
        // instead of inferring it from the small print.
        private const int DefaultRefactoringBudgetMs = 6000;
        // Guarded by _providerGate. A listing and an applying apply_code_fix may run
        // concurrently, so the lazy caches must be filled under the lock.
        private readonly object _providerGate = new object();
        private List<CodeFixProvider> _fixProviders;
        private List<CodeRefactoringProvider> _refactoringProviders;
        // ViewTools is attached after construction. Kept off the constructor so
        // the existing wiring needed no change.

        private readonly VisualStudioWorkspace _workspace;
        private readonly JoinableTaskFactory _jtf;
        private readonly EnvDTE80.DTE2 _dte;
        private readonly IComponentModel _components;

        public RoslynTools(VisualStudioWorkspace workspace, JoinableTaskFactory jtf, EnvDTE80.DTE2 dte, IComponentModel components = null)
        {
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _components = components;
        }

        /// <summary>
        /// Gather the diagnostics at a position and every fix the installed providers
        /// will offer for them. Shared by the discovery and the applying call so the
        /// title a caller reads is exactly the title that gets selected later.
        /// </summary>
        private async Task<FixPlan> PlanFixesAsync(
            string filePath,
            int line,
            int column,
            string diagnosticId,
            bool includeAnalyzers,
            bool includeRefactorings,
            int budgetMs,
            CancellationToken ct)
        {
            FixPlan plan = new FixPlan();

            Solution solution = _workspace.CurrentSolution;
            var ids = ResolveDocumentIds(solution, filePath);
            if (ids.IsDefaultOrEmpty)
            {
                plan.Error = "'" + filePath + "' is not part of any project in the open solution.";
                return plan;
            }

            // When a linked file belongs to several projects only the first project's document is
            // used, so its diagnostics and fixes reflect that project alone.
            Document document = solution.GetDocument(ids[0]);
            if (document == null)
            {
                plan.Error = "Could not open '" + filePath + "' as a document.";
                return plan;
            }

            SourceText text = await document.GetTextAsync(ct).ConfigureAwait(false);
            if (line > text.Lines.Count)
            {
                plan.Error = "Line " + line + " is past the end of the file (" + text.Lines.Count + " lines).";
                return plan;
            }

            // Line is 1-based and is not checked against zero or below, so a line of 0 makes
            // text.Lines[-1] throw. Only the upper bound is guarded above.
            TextLine textLine = text.Lines[line - 1];
            // A positive column gives an empty span at that character, clamped to the line end:
            // column 200 on a 40-character line lands on the last character, not the next line.
            // Column 0 or less widens the span to the whole line, so every diagnostic touching
            // that line is picked up.
            TextSpan span = column > 0
                ? new TextSpan(Math.Min(textLine.Start + (column - 1), textLine.End), 0)
                : textLine.Span;

            List<Diagnostic> diagnostics = await DiagnosticsAtAsync(document, span, includeAnalyzers, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(diagnosticId))
            {
                diagnostics = diagnostics
                    .Where(d => string.Equals(d.Id, diagnosticId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            foreach (Diagnostic d in diagnostics)
            {
                plan.Diagnostics.Add(DiagnosticRow.From(d, document.Project.Name, filePath));
            }

            // De-duplicate across providers by title: several providers fix CS0169, and
            // offering the same 'Remove unused member' twice is just noise.
            HashSet<string> byTitle = new HashSet<string>(StringComparer.Ordinal);

            foreach (CodeFixProvider provider in FixProviders())
            {
                // Checked once per provider, so cancellation is seen between providers even when a
                // provider ignores the token.
                ct.ThrowIfCancellationRequested();

                ImmutableArray<string> fixable;
                try
                {
                    // FixableDiagnosticIds is read inside a try because a broken provider can
                    // throw from the property itself; such a provider is skipped rather than
                    // ending the sweep.
                    fixable = provider.FixableDiagnosticIds;
                }
                catch
                {
                    continue;
                }
                if (fixable.IsDefaultOrEmpty)
                {
                    continue;
                }

                // Diagnostic ids are compared case-sensitively here, unlike the case-insensitive
                // diagnosticId filter above.
                List<Diagnostic> applicable = diagnostics.Where(d => fixable.Contains(d.Id)).ToList();
                if (applicable.Count == 0)
                {
                    continue;
                }
                // Counted only when the provider claims at least one diagnostic at the position,
                // so providers that were never relevant do not inflate the count.
                plan.ProvidersConsulted++;

                foreach (Diagnostic diagnostic in applicable)
                {
                    List<Tuple<CodeAction, ImmutableArray<Diagnostic>>> offered =
                        new List<Tuple<CodeAction, ImmutableArray<Diagnostic>>>();
                    // The callback may run more than once per diagnostic; every registration is
                    // kept with the diagnostics it names.
                    var context = new CodeFixContext(document, diagnostic,
                        (action, diags) => offered.Add(Tuple.Create(action, diags)), ct);
                    try
                    {
                        await provider.RegisterCodeFixesAsync(context).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // The caller's cancellation is rethrown before the general catch so a
                        // cancelled request is never mistaken for one provider failing; a provider
                        // that cancels on its own is that one provider failing.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // One misbehaving provider must not sink the whole list.
                        BridgeLog.Write("code fix provider " + provider.GetType().Name + " threw: " + ex.Message);
                        continue;
                    }

                    foreach (var registration in offered)
                    {
                        foreach (CodeAction action in Flatten(registration.Item1))
                        {
                            // The first provider to offer a title wins. Because fix providers run
                            // before refactoring providers, a refactoring whose title matches a
                            // fix is dropped in favour of the fix.
                            if (!byTitle.Add(action.Title))
                            {
                                continue;
                            }
                            plan.Candidates.Add(new FixCandidate
                            {
                                Action = action,
                                Solution = solution,
                                Title = action.Title,
                                Kind = "fix",
                                Provider = provider.GetType().Name,
                                EquivalenceKey = action.EquivalenceKey,
                                DiagnosticIds = registration.Item2.IsDefaultOrEmpty
                                    ? new List<string> { diagnostic.Id }
                                    : registration.Item2.Select(x => x.Id).Distinct().ToList()
                            });
                        }
                    }
                }
            }

            if (!includeRefactorings)
            {
                return plan;
            }

            // Refactorings are offered against the selection, not a diagnostic, so
            // they are computed once over the whole position rather than per diagnostic.
            List<CodeRefactoringProvider> refactoringProviders = RefactoringProviders();
            // Recorded before the sweep so the response can show consulted against installed even
            // when the budget runs out at once.
            plan.RefactoringProvidersInstalled = refactoringProviders.Count;

            // One budget for the whole sweep rather than one per provider: a caller who
            // passed five seconds wants an answer in five seconds, not five seconds times
            // nineteen. Linked to the caller's token, so a tool cancellation still stops
            // it at once.
            using (CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A budget of zero or less sets no timer, so the sweep is bounded only by the
                // caller's token.
                if (budgetMs > 0)
                {
                    budget.CancelAfter(budgetMs);
                }

                foreach (CodeRefactoringProvider provider in refactoringProviders)
                {
                    // The caller's token is checked before the budget so a caller cancellation
                    // always surfaces as an exception, never as a partial plan.
                    ct.ThrowIfCancellationRequested();
                    if (budget.IsCancellationRequested)
                    {
                        plan.RefactoringBudgetExceeded = true;
                        break;
                    }

                    List<CodeAction> offered = new List<CodeAction>();
                    // Providers get the budget token, not the caller's, so the shared budget can
                    // stop a slow provider part-way.
                    var context = new CodeRefactoringContext(document, span, a => offered.Add(a), budget.Token);
                    try
                    {
                        await provider.ComputeRefactoringsAsync(context).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Either our own budget, or the caller's token. The latter is
                        // respected by surfacing the cancellation rather than returning a
                        // quietly-partial answer.
                        ct.ThrowIfCancellationRequested();
                        // Reached only when the caller's token is not cancelled, so a cancelled
                        // budget here means the sweep's time ran out.
                        if (budget.IsCancellationRequested)
                        {
                            plan.RefactoringBudgetExceeded = true;
                            break;
                        }
                        // A provider cancelling itself on its own schedule. Skip it rather
                        // than treating it as the sweep being over: one provider deciding it
                        // had seen enough must not hide the refactorings the remaining
                        // providers would have offered.
                        BridgeLog.Write("refactoring provider " + provider.GetType().Name + " cancelled itself; skipped");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        BridgeLog.Write("refactoring provider " + provider.GetType().Name + " threw: " + ex.Message);
                        continue;
                    }

                    // Counted only after the provider finishes, so a provider cut off by the
                    // budget, or one that threw, is not reported as consulted.
                    plan.ProvidersConsulted++;
                    plan.RefactoringProvidersConsulted++;
                    // Refactoring candidates set no DiagnosticIds; WriteOffer iterates that list,
                    // so FixCandidate must default it to an empty list.
                    foreach (CodeAction action in offered.SelectMany(Flatten))
                    {
                        if (!byTitle.Add(action.Title))
                        {
                            continue;
                        }
                        plan.Candidates.Add(new FixCandidate
                        {
                            Action = action,
                            Solution = solution,
                            Title = action.Title,
                            Kind = "refactoring",
                            Provider = provider.GetType().Name,
                            EquivalenceKey = action.EquivalenceKey
                        });
                    }
                }
            }

            return plan;
        }

        /// <summary>
        /// Expand a 'Fix everything' style action into the concrete actions it wraps.
        /// </summary>
        /// <remarks>
        /// A nested action's own <see cref="CodeAction.EquivalenceKey"/> is what selects
        /// it, so surfacing only the parents would leave the most useful actions unaddressable.
        /// </remarks>
        private static IEnumerable<CodeAction> Flatten(CodeAction action)
        {
            ImmutableArray<CodeAction> nested;
            try
            {
                // NestedActions is read inside a try; an action whose nested list cannot be read
                // is treated as a leaf and offered itself.
                nested = action.NestedActions;
            }
            catch
            {
                nested = ImmutableArray<CodeAction>.Empty;
            }

            // Only leaves are yielded: a parent with children is replaced by its descendants, at
            // any depth.
            if (nested.IsDefaultOrEmpty)
            {
                yield return action;
                yield break;
            }

            foreach (CodeAction child in nested)
            {
                foreach (CodeAction flat in Flatten(child))
                {
                    yield return flat;
                }
            }
        }

        /// <summary>Every diagnostic whose span intersects the position.</summary>
        private static async Task<List<Diagnostic>> DiagnosticsAtAsync(Document document, TextSpan span, bool includeAnalyzers, CancellationToken ct)
        {
            IEnumerable<Diagnostic> all;
            if (includeAnalyzers)
            {
                // With analyzers the whole project's compilation diagnostics are gathered and then
                // filtered to this file and span below, which costs far more than the per-span
                // semantic model path.
                all = await GetFromCompilationAsync(document.Project, true, ct).ConfigureAwait(false);
            }
            else
            {
                SemanticModel model = await document.GetSemanticModelAsync(ct).ConfigureAwait(false);
                // A document with no semantic model yields no diagnostics rather than throwing.
                all = model != null ? (IEnumerable<Diagnostic>)model.GetDiagnostics(span, ct) : Array.Empty<Diagnostic>();
            }

            SyntaxTree tree = await document.GetSyntaxTreeAsync(ct).ConfigureAwait(false);
            // Diagnostics from other trees or from metadata are dropped; IntersectsWith also
            // counts an empty span at a diagnostic's end as inside.
            return all
                .Where(d => d.Location.IsInSource && d.Location.SourceTree == tree && d.Location.SourceSpan.IntersectsWith(span))
                .ToList();
        }

        /// <summary>
        /// Compute the changes a fix would make and convert them into per-file edits.
        /// </summary>
        private async Task<FixChange> ComputeChangeAsync(FixCandidate candidate, CancellationToken ct)
        {
            FixChange change = new FixChange();
            try
            {
                // Computing the operations does not apply anything; only the solution carried by
                // the operation is inspected.
                change.Operations = await candidate.Action.GetOperationsAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A provider whose fix cannot run against the current code (a service it
                // needs is absent, or resolving the fix itself throws) is a reported
                // outcome, not a reason to let the request die with an opaque build error.
                // Surfacing it is what lets a caller tell "this fix is unavailable here"
                // from "the bridge is broken".
                change.Error = "Roslyn could not compute '" + candidate.Title + "': " + ex.Message;
                return change;
            }
            ApplyChangesOperation apply = change.Operations.OfType<ApplyChangesOperation>().FirstOrDefault();
            // An action with no ApplyChangesOperation returns a change with no files and no error,
            // so callers see zero files rather than a failure.
            if (apply == null)
            {
                return change;
            }
            change.ChangedSolution = apply.ChangedSolution;

            // The diff is taken against the snapshot the fix was planned on, so edits made since
            // planning do not show up in the change.
            Solution before = candidate.Solution;
            foreach (ProjectChanges projectChange in apply.ChangedSolution.GetChanges(before).GetProjectChanges())
            {
                ct.ThrowIfCancellationRequested();
                foreach (DocumentId id in projectChange.GetChangedDocuments())
                {
                    Document oldDocument = before.GetDocument(id);
                    Document newDocument = apply.ChangedSolution.GetDocument(id);
                    if (oldDocument == null || newDocument == null)
                    {
                        continue;
                    }

                    SourceText oldText = await oldDocument.GetTextAsync(ct).ConfigureAwait(false);
                    IEnumerable<Microsoft.CodeAnalysis.Text.TextChange> textChanges =
                        await newDocument.GetTextChangesAsync(oldDocument, ct).ConfigureAwait(false);

                    List<int> lines = new List<int>();
                    foreach (Microsoft.CodeAnalysis.Text.TextChange edit in textChanges)
                    {
                        change.TotalEdits++;
                        // Lines are 1-based and taken from each edit's start in the old text, so
                        // an edit spanning several lines records only its first. The same line can
                        // appear more than once.
                        lines.Add(oldText.Lines.GetLinePosition(edit.Span.Start).Line + 1);
                    }

                    // A document reported as changed but with no text edits is left out.
                    if (lines.Count == 0)
                    {
                        continue;
                    }

                    change.Changes.Add(new FileChange
                    {
                        FilePath = oldDocument.FilePath,
                        Project = oldDocument.Project.Name,
                        EditCount = lines.Count,
                        Lines = lines
                    });
                }

                // Documents a fix adds (a new partial file, a tests file) have no FilePath
                // in the old snapshot. They are real edits and must not be dropped.
                foreach (DocumentId id in projectChange.GetAddedDocuments())
                {
                    Document added = apply.ChangedSolution.GetDocument(id);
                    if (added == null)
                    {
                        continue;
                    }
                    // Added documents carry EditCount 0 and no lines; their FilePath may be null.
                    change.Changes.Add(new FileChange
                    {
                        FilePath = added.FilePath,
                        Project = added.Project.Name,
                        EditCount = 0,
                        Lines = new List<int>()
                    });
                }
            }

            // Sorted by path so the file order in the response is stable; a null FilePath sorts
            // before every other path.
            change.Changes.Sort((a, b) => string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase));
            return change;
        }

        /// <summary>Resolve the caller's choice to a candidate.</summary>
        private static FixCandidate Choose(List<FixCandidate> candidates, string wanted)
        {
            if (candidates.Count == 0 || string.IsNullOrEmpty(wanted))
            {
                return null;
            }

            // The order of tries matters: an exact title wins over an index, so a title that is
            // itself a number such as "2" is taken as a title first.
            FixCandidate exact = candidates.FirstOrDefault(c => string.Equals(c.Title, wanted, StringComparison.Ordinal));
            if (exact != null)
            {
                return exact;
            }

            // Index, as reported by the listing call.
            int index;
            // The index refers to the candidate list as planned; it matches the listing call only if
            // planning yields the same list on both calls.
            if (int.TryParse(wanted, out index) && index >= 0 && index < candidates.Count)
            {
                return candidates[index];
            }

            // Last, a case-insensitive title match.
            return candidates.FirstOrDefault(c => string.Equals(c.Title, wanted, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------ providers

        private List<CodeFixProvider> FixProviders()
        {
            // Called from listing and applying ApplyCodeFixAsync calls, which the pipe
            // can overlap, so fill the cache under the lock.
            lock (_providerGate)
            {
                // The first successful or failed enumeration is cached for the object's lifetime;
                // providers installed later are not seen.
                if (_fixProviders != null)
                {
                    return _fixProviders;
                }

                // Discovered rather than hand-listed, so a provider added by an installed
                // analyzer or by Visual Studio itself is picked up without a rebuild.
                // MEF composition is CPU-heavy on a cold cache (~10-17 s), so it must not run
                // on the UI thread; the request already hops to the thread pool.
                try
                {
                    // _components may be null from the constructor; the NullReferenceException
                    // lands in the catch and leaves an empty provider list cached.
                    _fixProviders = _components.GetExtensions<CodeFixProvider>().ToList();
                    BridgeLog.Write("code fixes: " + _fixProviders.Count + " providers found");
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("code fix providers could not be enumerated: " + ex.Message);
                    _fixProviders = new List<CodeFixProvider>();
                }
                return _fixProviders;
            }
        }

        private List<CodeRefactoringProvider> RefactoringProviders()
        {
            lock (_providerGate)
            {
                if (_refactoringProviders != null)
                {
                    return _refactoringProviders;
                }
                try
                {
                    // As with fix providers, a failure here caches an empty list, so refactorings
                    // stay unavailable until this object is recreated.
                    _refactoringProviders = _components.GetExtensions<CodeRefactoringProvider>().ToList();
                    BridgeLog.Write("refactorings: " + _refactoringProviders.Count + " providers found");
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("refactoring providers could not be enumerated: " + ex.Message);
                    _refactoringProviders = new List<CodeRefactoringProvider>();
                }
                return _refactoringProviders;
            }
        }

        // ------------------------------------------------------------------ responses

        /// <summary>Serialise the diagnostics and the offered fixes; applies nothing.</summary>
        private string WriteOffer(FixPlan plan, string filePath, int line, bool includeAnalyzers, bool includeRefactorings, Stopwatch started)
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("source", "roslyn")
                .Prop("filePath", filePath)
                .Prop("line", line)
                .Prop("applied", false)
                .Prop("analyzersIncluded", includeAnalyzers)
                .Prop("refactoringsIncluded", includeRefactorings)
                .Prop("diagnosticCount", plan.Diagnostics.Count)
                .Prop("providersConsulted", plan.ProvidersConsulted)
                .Prop("fixCount", plan.Candidates.Count)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            if (includeRefactorings)
            {
                // How much of the sweep completed is part of the answer, not a footnote.
                // "No refactorings" against four of nineteen providers consulted is a very
                // different statement from the same result against nineteen of nineteen.
                w.Prop("refactoringProvidersConsulted", plan.RefactoringProvidersConsulted)
                    .Prop("refactoringProvidersInstalled", plan.RefactoringProvidersInstalled)
                    .Prop("refactoringBudgetExceeded", plan.RefactoringBudgetExceeded);

                if (plan.RefactoringBudgetExceeded)
                {
                    w.Prop("refactoringWarning",
                        "The refactoring sweep ran out of time after " + plan.RefactoringProvidersConsulted +
                        " of " + plan.RefactoringProvidersInstalled + " providers, so this list is INCOMPLETE -- " +
                        "a refactoring you expected may simply not have been asked for. Narrow the position " +
                        "with 'column', or raise refactoring_budget_ms.");
                }
            }
            if (plan.Candidates.Count == 0)
            {
                // Say WHICH is missing. Both were previously miscast as the same "nothing
                // here" answer, which hid a position with no diagnostic as confidently as
                // one with a clean one.
                w.Prop("hint", plan.Diagnostics.Count == 0
                    ? "No diagnostics at that position, so nothing to fix. Compiler diagnostics only unless " +
                      "include_analyzers=true; pass include_refactorings=true for the refactorings the editor " +
                      "offers with no diagnostic present."
                    : "Diagnostics are present but no installed provider offers a fix for them.");
            }
            else
            {
                w.Prop("hint", "Call again with fix set to one of the titles below, or its index, to apply it. " +
                               "Add dry_run=true to see what it would change first.");
            }

            w.Name("diagnostics").BeginArray();
            foreach (DiagnosticRow d in plan.Diagnostics)
            {
                d.Write(w);
            }
            w.EndArray();

            w.Name("fixes").BeginArray();
            for (int i = 0; i < plan.Candidates.Count; i++)
            {
                FixCandidate c = plan.Candidates[i];
                w.BeginObject()
                    .Prop("index", i)
                    .Prop("title", c.Title)
                    .Prop("kind", c.Kind)
                    .Prop("provider", c.Provider)
                    .Prop("equivalenceKey", c.EquivalenceKey);
                w.Name("diagnosticIds").BeginArray();
                // DiagnosticIds must be non-null for every candidate, refactorings included, or
                // this loop throws.
                foreach (string id in c.DiagnosticIds)
                {
                    w.Value(id);
                }
                w.EndArray();
                w.EndObject();
            }
            w.EndArray();

            return w.EndObject().ToString();
        }

        /// <summary>Serialise what an applied (or previewed) fix did.</summary>
        private static string WriteApplied(FixCandidate chosen, FixChange change, string filePath, bool applied, int openInEditor, bool save, string applyError, Stopwatch started)
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject()
                .Prop("success", applyError == null)
                .Prop("source", "roslyn")
                .Prop("filePath", filePath)
                .Prop("fix", chosen.Title)
                .Prop("kind", chosen.Kind)
                .Prop("provider", chosen.Provider)
                .Prop("applied", applied)
                .Prop("saved", applied && save)
                .Prop("fileCount", change.Changes.Count)
                .Prop("editCount", change.TotalEdits)
                .Prop("filesOpenInEditor", applied ? (int?)openInEditor : null)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc")
                .Prop("error", applyError);

            if (!applied && applyError == null)
            {
                w.Prop("preview", true)
                    .Prop("hint", "Nothing was changed. Call again without dry_run to apply this fix.");
            }

            if (applied)
            {
                // The undo text assumes openInEditor counts files among change.Changes: with 3
                // changed files and 1 open it reports "2 of 3" were not open.
                w.Prop("undoHint", openInEditor == change.Changes.Count
                    ? "All changed files were open in the editor, so one Ctrl+Z in Visual Studio reverts the whole fix."
                    : (change.Changes.Count - openInEditor) + " of " + change.Changes.Count + " changed files were not open in the editor. Their edits were written straight to disk and are NOT covered by Visual Studio's undo. Use source control to review or revert those.");

                // The fix is only as good as the providers that were installed when it ran.
                // Suggest the compile match so a caller does not have to remember to confirm.
                w.Prop("verifyHint", "Run get_file_diagnostics on the changed files to confirm the fix compiles -- a code fix resolves the diagnostic it was offered for, not necessarily every consequence of the change.");
            }

            w.Name("changes").BeginArray();
            foreach (FileChange f in change.Changes)
            {
                f.Write(w);
            }
            w.EndArray();

            return w.EndObject().ToString();
        }
        /// <summary>View plumbing, attached by VsClaudeMcpPackage after construction.</summary>
        internal ViewTools Views { get; set; }
    }
}
