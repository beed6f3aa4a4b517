/*
 * Orders and serializes related-symbol rows, and runs the apply_code_fix tool, which either lists
 * the fixes offered at a file position or applies one of them. ApplyCodeFixAsync reads and checks
 * its JSON arguments, plans candidates with PlanFixesAsync, picks one with Choose and turns it
 * into a change with ComputeChangeAsync. Unless it is a dry run, it may open the affected files
 * and plan again against them. It then applies the change on the main thread inside a Visual
 * Studio undo context, optionally saves, and reports through WriteApplied. Each step needs the
 * result of the one before it, and any error ends the call through Failure.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    // Roslyn-backed code-intelligence tools. These read the live VS workspace.
    internal sealed partial class RoslynTools
    {
        // ─────────────────────────────────── find_related_symbols

        private sealed partial class RelatedRow
        {
            // Source rows before metadata rows, then by file, line and display text.
            public static int Compare(RelatedRow a, RelatedRow b)
            {
                // Rows with different IsFromMetadata values are decided here: a source row against
                // a metadata row returns -1, so source rows sort first.
                if (a.IsFromMetadata != b.IsFromMetadata)
                    return a.IsFromMetadata ? 1 : -1;

                // Paths are compared ignoring case, so two rows whose paths differ only in letter
                // case compare equal here and are ordered by line, then by display text.
                int c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                if (c != 0)
                    return c;

                c = a.Line.CompareTo(b.Line);
                if (c != 0)
                    return c;

                // Ordinal comparison of the display text is the final tiebreaker once metadata
                // flag, path and line are all equal.
                return string.Compare(a.Display, b.Display, StringComparison.Ordinal);
            }

            public void Write(JsonWriter w)
            {
                w.BeginObject()
                    .Prop("display", Display)
                    .Prop("kind", Kind)
                    .Prop("signature", Signature)
                    .Prop("relationship", Relationship)
                    .Prop("filePath", FilePath)
                    .Prop("line", IsFromMetadata ? null : (int?)Line)
                    .Prop("column", IsFromMetadata ? null : (int?)Column)
                    .Prop("project", Project)
                    .Prop("isFromMetadata", IsFromMetadata);

                // When there are no call sites, the callSiteLines property is left out entirely
                // rather than written as an empty array.
                if (CallSiteLines != null && CallSiteLines.Count > 0)
                {
                    w.Name("callSiteLines").BeginArray();
                    foreach (int callSiteLine in CallSiteLines)
                        w.Value(callSiteLine);
                    w.EndArray();
                }

                w.EndObject();
            }
        }

        // ─────────────────────────────────── apply_code_fix

        // Without 'fix', lists what is offered at the position; with it, applies the chosen fix.
        public async Task<string> ApplyCodeFixAsync(string argumentsJson, CancellationToken ct)
        {
            // A null argument string is read as an empty object, so every option falls back to its
            // default.
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string filePath = JsonScanner.Get(args, "file_path");
            int line = JsonScanner.GetInt(args, "line", 0);
            int column = JsonScanner.GetInt(args, "column", 0);
            string diagnosticId = JsonScanner.Get(args, "only_diagnostic");
            string fix = JsonScanner.Get(args, "fix");
            bool includeAnalyzers = IsTrue(JsonScanner.GetRaw(args, "include_analyzers"));
            bool includeRefactorings = IsTrue(JsonScanner.GetRaw(args, "include_refactorings"));
            bool preview = IsTrue(JsonScanner.GetRaw(args, "dry_run"));
            // Save and open_files are on unless IsFalse accepts the given value, whereas the
            // include and dry_run flags are off unless IsTrue accepts it.
            bool save = !IsFalse(JsonScanner.GetRaw(args, "save"));
            bool openFiles = !IsFalse(JsonScanner.GetRaw(args, "open_files"));
            int budgetMs = JsonScanner.GetInt(args, "refactoring_budget_ms", DefaultRefactoringBudgetMs);

            if (string.IsNullOrEmpty(filePath))
                return Failure("file_path is required.", null);
            if (line < 1)
                return Failure("line is required and is 1-based.", filePath);
            if (_components == null)
                return Failure("Visual Studio's component model was not available when the bridge started, so the installed fix providers cannot be enumerated. Restarting Visual Studio usually clears this.", filePath);

            // The stopwatch starts after validation and is passed to the writers, so it covers
            // planning, computing and applying.
            Stopwatch stopwatch = Stopwatch.StartNew();

            FixPlan plan = await PlanFixesAsync(filePath, line, column, diagnosticId, includeAnalyzers, includeRefactorings, budgetMs, ct).ConfigureAwait(false);
            if (plan.Error != null)
                return Failure(plan.Error, filePath);

            // Without 'fix', nothing is computed or changed, and the planned candidates are only
            // listed.
            if (string.IsNullOrEmpty(fix))
                return WriteOffer(plan, filePath, line, includeAnalyzers, includeRefactorings, stopwatch);

            FixCandidate candidate = Choose(plan.Candidates, fix);
            if (candidate == null)
            {
                return Failure("No fix matched '" + fix + "'. Call this again without 'fix' to see what is offered at "
                    + line + (column > 0 ? ":" + column : "")
                    + "; pass a title exactly as listed, or its index.", filePath);
            }

            FixChange change = await ComputeChangeAsync(candidate, ct).ConfigureAwait(false);
            if (change.Error != null)
                return Failure(change.Error, filePath);

            if (preview)
                return WriteApplied(candidate, change, filePath, false, 0, false, null, stopwatch);

            // Opening files changes the workspace documents, so the earlier candidate and change
            // are recomputed against the opened ones. The new candidate is looked up by title
            // first and falls back to the caller's 'fix' value, because an index may point
            // elsewhere in the new list.
            if (openFiles && change.Changes.Count > 0)
            {
                // Open the affected files first, then plan again against the opened documents.
                await _jtf.SwitchToMainThreadAsync(ct);
                OpenChangedDocuments(change.Changes);
                // This resumes off the main thread before planning again.
                await TaskScheduler.Default;

                FixPlan reopenedPlan = await PlanFixesAsync(filePath, line, column, diagnosticId, includeAnalyzers, includeRefactorings, budgetMs, ct).ConfigureAwait(false);
                if (reopenedPlan.Error != null)
                    return Failure(reopenedPlan.Error, filePath);

                FixCandidate reopenedCandidate = Choose(reopenedPlan.Candidates, candidate.Title) ?? Choose(reopenedPlan.Candidates, fix);
                if (reopenedCandidate == null)
                {
                    return Failure("'" + candidate.Title + "' was offered before the affected files were opened and is not offered against the reopened documents. Nothing was changed. This usually means the code moved underneath the call; try again.", filePath);
                }

                candidate = reopenedCandidate;
                change = await ComputeChangeAsync(candidate, ct).ConfigureAwait(false);
                if (change.Error != null)
                    return Failure(change.Error, filePath);
            }

            bool applied = false;
            string applyError = null;
            int openInEditor = 0;

            // Applying and saving run on the main thread. The outer finally switches back to the
            // thread pool even when applying fails.
            await _jtf.SwitchToMainThreadAsync(ct);
            try
            {
                try
                {
                    // Files open in the editor are counted before the change is applied.
                    openInEditor = CountOpenInEditor(change.Changes);

                    bool undoOpened = false;
                    try
                    {
                        // An undo context is opened only when none is already open, so the fix
                        // joins an existing one; undoOpened ensures the code closes only a context
                        // it opened itself. A failure to open is logged and does not stop the fix.
                        if (!_dte.UndoContext.IsOpen)
                        {
                            _dte.UndoContext.Open("Claude code fix: " + candidate.Title, false);
                            undoOpened = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        BridgeLog.Write("UndoContext.Open failed: " + ex.Message);
                    }

                    try
                    {
                        // A change either carries a whole changed solution, which TryApplyChanges
                        // can refuse when the workspace moved on, or a list of operations that are
                        // applied in order.
                        if (change.ChangedSolution != null)
                        {
                            applied = _workspace.TryApplyChanges(change.ChangedSolution);
                            if (!applied)
                                applyError = "Visual Studio rejected the change set. The solution usually moved underneath the fix (an edit or a reload between computing and applying). Nothing was changed; try again.";
                        }
                        else
                        {
                            foreach (var operation in change.Operations)
                                operation.Apply(_workspace, ct);
                            applied = true;
                        }
                    }
                    finally
                    {
                        // The undo context is closed even if applying throws, and errors from
                        // closing it are swallowed.
                        if (undoOpened)
                        {
                            try { _dte.UndoContext.Close(); }
                            catch { }
                        }
                    }

                    // Saving happens only after a successful apply.
                    if (applied && save)
                        SaveChangedDocuments(change.Changes);
                }
                catch (Exception ex)
                {
                    // Exceptions from applying or saving become applyError, so the outcome is
                    // still reported through WriteApplied instead of propagating.
                    applyError = "Applying the fix failed: " + ex.Message;
                }
            }
            finally
            {
                await TaskScheduler.Default;
            }

            return WriteApplied(candidate, change, filePath, applied, openInEditor, save, applyError, stopwatch);
        }
    }
}
