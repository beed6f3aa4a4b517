/*
 * Handles the rename_symbol tool: it reads and checks the JSON arguments, plans a Roslyn rename at
 * a file position, and can open views that reference the symbol and plan again with them loaded.
 * Unless previewing, it opens the changed documents, plans once more, and applies the change set
 * on the main thread inside a Visual Studio undo context, then saves if asked. References in
 * generated Razor code are collected separately and reported as not renamed. The result is a JSON
 * report, and any views held open are released in the outer finally whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Rename;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;
using Task = System.Threading.Tasks.Task;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Roslyn refactoring tools. rename_symbol resolves the symbol at a position and applies the
    /// rename as one solution change inside a single Visual Studio undo context.
    /// </summary>
    internal sealed partial class RoslynTools
    {
        // ---------------- rename_symbol --------------------------------------------------

        public async Task<string> RenameAsync(string argumentsJson, CancellationToken ct)
        {
            // A null argument string is read as an empty object, so every field falls back to its
            // default.
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            var file = JsonScanner.Get(args, "file_path");
            // Line defaults to 0 so that a missing line fails the 1-based check below, while
            // column defaults to 1.
            var line = JsonScanner.GetInt(args, "line", 0);
            var col = JsonScanner.GetInt(args, "column", 1);
            var newName = JsonScanner.Get(args, "new_name");
            // These five flags stay off unless IsTrue accepts the raw value, while save,
            // open_files and include_views below stay on unless IsFalse accepts it.
            var preview = IsTrue(JsonScanner.GetRaw(args, "preview"));
            var inComments = IsTrue(JsonScanner.GetRaw(args, "rename_in_comments"));
            var inStrings = IsTrue(JsonScanner.GetRaw(args, "rename_in_strings"));
            var overloads = IsTrue(JsonScanner.GetRaw(args, "rename_overloads"));
            var renameFile = IsTrue(JsonScanner.GetRaw(args, "rename_file"));
            var save = !IsFalse(JsonScanner.GetRaw(args, "save"));
            var openFiles = !IsFalse(JsonScanner.GetRaw(args, "open_files"));
            var includeViews = !IsFalse(JsonScanner.GetRaw(args, "include_views"));
            // The limit is at least 1: a value of 0 or -5 becomes 1, and a missing value gives 50.
            var viewLimit = Math.Max(1, JsonScanner.GetInt(args, "view_limit", 50));

            if (string.IsNullOrEmpty(file)) return Failure("file_path is required.");
            if (line < 1) return Failure("line is required and is 1-based.", file);
            // Unlike line, a column below 1 is quietly raised to 1 instead of being rejected.
            if (col < 1) col = 1;
            if (string.IsNullOrEmpty(newName)) return Failure("new_name is required.", file);
            // The name is checked before any Roslyn work, so a bad identifier fails without
            // planning anything.
            if (!IsPlausibleIdentifier(newName)) return Failure("'" + newName + "' is not a valid identifier.", file);

            // The time covers planning, the view search, apply and save, and is reported as
            // durationMs.
            var sw = Stopwatch.StartNew();
            // The arguments are positional in Roslyn's order: overloads, strings, comments, then
            // file.
            var options = new SymbolRenameOptions(overloads, inStrings, inComments, renameFile);
            var plan = await PlanRenameAsync(file, line, col, newName, options, ct).ConfigureAwait(false);
            if (plan.Error != null) return Failure(plan.Error, file);

            // Both are declared outside the try so that the finally can release the views
            // according to whether the rename was applied.
            ViewTools.ViewSearch views = null;
            var applied = false;
            try
            {
                // When Views is null, no view search runs and views stays null, so neither the
                // views block nor the viewsNote is written.
                if (includeViews && Views != null)
                {
                    views = await Views.OpenReferencingViewsAsync(plan.Symbol, viewLimit, ct).ConfigureAwait(false);
                    if (views.Kept.Count > 0)
                    {
                        // Views were opened for the rename, so it is planned again with them loaded.
                        plan = await PlanRenameAsync(file, line, col, newName, options, ct).ConfigureAwait(false);
                        if (plan.Error != null) return Failure(plan.Error, file);
                    }
                }

                // The old name comes from this plan and is kept even when the change set is
                // recomputed later.
                var oldName = plan.OldName;
                var changes = plan.Changes;
                var totalEdits = plan.TotalEdits;
                var renamed = plan.Renamed;
                // Holds references that sit in generated Razor code, which this rename does not
                // change.
                var aspNetReferences = new List<ReferenceRow>();
                if (includeViews)
                {
                    try
                    {
                        // The current solution is read after any views were opened above, so their
                        // generated code is searched too.
                        var solution = _workspace.CurrentSolution;
                        foreach (var reference in await SymbolFinder.FindReferencesAsync(plan.Symbol, solution, ct).ConfigureAwait(false))
                        {
                            foreach (var location in reference.Locations)
                            {
                                // Metadata locations, and locations outside generated Razor paths,
                                // are skipped.
                                if (location.Location == null
                                    || !location.Location.IsInSource
                                    || !ViewTools.IsRazorGeneratedPath(location.Location.SourceTree?.FilePath))
                                    continue;
                                // A null row or one not marked InView is dropped by the check
                                // below.
                                var row = await ReferenceRow.FromAsync(location.Location, solution, false, ct)
                                    .ConfigureAwait(false);
                                // Two rows count as duplicates when they share a file, line and
                                // column. Each spot is then listed once, even if it is found
                                // through more than one reference.
                                if (row != null && row.InView
                                    && !aspNetReferences.Any(existing =>
                                        existing.InView && string.Equals(existing.FilePath, row.FilePath, StringComparison.OrdinalIgnoreCase)
                                        && existing.Line == row.Line && existing.Column == row.Column))
                                    aspNetReferences.Add(row);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failed search is only logged, so the rename continues without an
                        // aspNetCoreViews block; cancellation is rethrown above.
                        BridgeLog.Write("rename: could not look for ASP.NET Core view references: " + ex.Message);
                    }
                }

                // A null applyError means success, and the JSON success field depends on nothing
                // else.
                string applyError = null;
                var openInEditor = 0;

                if (!preview && changes.Count > 0 && openFiles)
                {
                    // Documents are opened on the main thread, after which the work returns to the
                    // thread pool before planning again.
                    await _jtf.SwitchToMainThreadAsync(ct);
                    OpenChangedDocuments(changes);
                    await TaskScheduler.Default;

                    // Opening the documents can move the workspace, so the change set is computed again.
                    var reopened = await PlanRenameAsync(file, line, col, newName, options, ct).ConfigureAwait(false);
                    // Nothing has been applied yet, so this failure leaves the solution untouched;
                    // held views are still released by the outer finally.
                    if (reopened.Error != null) return Failure(reopened.Error, file);
                    // Only the change set is replaced; the symbol, its display and the old name
                    // stay from the earlier plan.
                    changes = reopened.Changes;
                    totalEdits = reopened.TotalEdits;
                    renamed = reopened.Renamed;
                }

                if (!preview && changes.Count > 0)
                {
                    // The undo context and TryApplyChanges run on the main thread, and the finally
                    // returns to the thread pool even if something throws.
                    await _jtf.SwitchToMainThreadAsync(ct);
                    try
                    {
                        try
                        {
                            // Counted before the apply so that undoHint can tell how many changed
                            // files Ctrl+Z covers.
                            openInEditor = CountOpenInEditor(changes);

                            var undoOpened = false;
                            try
                            {
                                // A new context is opened only when none is open, and undoOpened
                                // records that this method owns it.
                                if (!_dte.UndoContext.IsOpen)
                                {
                                    _dte.UndoContext.Open("Claude rename: " + oldName + " -> " + newName, false);
                                    undoOpened = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed Open does not stop the rename; the change is applied
                                // without being grouped for undo.
                                BridgeLog.Write("UndoContext.Open failed: " + ex.Message);
                            }
                            try
                            {
                                // On false, applied stays false, so the save steps below are
                                // skipped and only the error is reported.
                                applied = _workspace.TryApplyChanges(renamed);
                                if (!applied)
                                    applyError =
                                        "Visual Studio rejected the change set. The solution usually moved underneath the "
                                        +
                                        "rename (an edit or a reload between computing and applying). Nothing was changed; try again.";
                            }
                            finally
                            {
                                // Only a context opened here is closed, even when the apply
                                // throws, so an outer context is left open.
                                if (undoOpened)
                                {
                                    try { _dte.UndoContext.Close(); } catch { }
                                }
                            }

                            // Save only after the apply, and only the files the rename changed.
                            if (applied && save) SaveChangedDocuments(changes);

                            // Held views are saved only after a successful apply with save on.
                            if (applied && save && views != null)
                                await Views.SaveHeldViewsAsync(views);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the apply or the saves becomes applyError, which
                            // turns success false.
                            applyError = "Applying the rename failed: " + ex.Message;
                        }
                    }
                    finally
                    {
                        await TaskScheduler.Default;
                    }
                }

                // With preview on or no changes, success is true and applied false; in undoHint, 5
                // changed files with 3 open gives "2 of 5".
                var json = new JsonWriter()
                    .BeginObject()
                    .Prop("success", applyError == null)
                    .Prop("source", "roslyn")
                    .Prop("filePath", file)
                    .Prop("oldName", oldName)
                    .Prop("newName", newName)
                    .Prop("symbol", plan.SymbolDisplay)
                    .Prop("symbolKind", plan.SymbolKind)
                    .Prop("preview", preview)
                    .Prop("applied", applied)
                    .Prop("saved", applied && save)
                    .Prop("filesOpenInEditor", applied ? openInEditor : (int?)null)
                    .Prop("openedForUndo", openFiles)
                    .Prop("undoHint", applied
                        ? (openInEditor == changes.Count
                            ? "All changed files were open in the editor, so one Ctrl+Z in Visual Studio reverts the entire rename."
                            : (changes.Count - openInEditor) + " of " + changes.Count
                              + " changed files were not open in the editor. Their edits were written straight to disk and are NOT covered by Visual Studio's undo; only the "
                              + openInEditor + " open one(s) can be reverted with Ctrl+Z. Use source control to review or revert the rest.")
                        : null)
                    .Prop("renameInComments", inComments)
                    .Prop("renameInStrings", inStrings)
                    .Prop("renameOverloads", overloads)
                    .Prop("fileCount", changes.Count)
                    .Prop("editCount", totalEdits)
                    .Prop("durationMs", (int)sw.ElapsedMilliseconds)
                    .Prop("bindingMethod", "vsix-inproc")
                    .Prop("error", applyError)
                    .Prop("verifyHint", "Run get_file_diagnostics on the changed files to confirm the rename compiles"
                                        + (views != null && views.Candidates > 0 ? ", and compile_views for the views." : "."));

                // The views block is written only when a search ran or was attempted through
                // Views.
                if (views != null)
                {
                    json.Name("views").BeginObject()
                        .Prop("searched", views.Skipped == null)
                        .Prop("viewsMentioningName", views.Candidates)
                        .Prop("viewsWithReferences", views.ViewsWithReferences)
                        .Prop("referencesInViews", views.References.Count)
                        .Prop("viewsRenamed", changes.Count(c => c.InView))
                        .Prop("truncated", views.Truncated);
                    // A skip reason takes priority; otherwise a note appears when truncated or
                    // when some views were unchecked, e.g. 12 candidates and 8 opened gives "4
                    // view(s)".
                    if (views.Skipped != null)
                        json.Prop("note", views.Skipped);
                    else if (views.Truncated || views.Unchecked.Count > 0)
                        json.Prop("note", (views.Candidates - views.Opened) + " view(s) mention '" + oldName
                            + "' but were not checked, so they may still use the old name. Run compile_views after the rename"
                            + (views.Truncated ? ", or pass a larger view_limit." : "."));
                    if (views.Unchecked.Count > 0)
                    {
                        json.Name("unchecked").BeginArray();
                        foreach (var v in views.Unchecked) json.Value(v);
                        json.EndArray();
                    }
                    json.EndObject();
                }
                else if (!includeViews)
                {
                    // Written only when the caller turned views off, not when the Views service is
                    // missing.
                    json.Prop("viewsNote", "Views were not searched (include_views: false); any that use '" + oldName + "' still do.");
                }

                if (aspNetReferences.Count > 0)
                {
                    // Sorted so that the report lists references in a stable order.
                    aspNetReferences.Sort(ReferenceRow.Compare);
                    json.Name("aspNetCoreViews").BeginObject()
                        .Prop("referencesNotRenamed", aspNetReferences.Count)
                        .Prop("note", "rename_symbol cannot change ASP.NET Core views: their code is generated from the .cshtml, so these "
                                     + aspNetReferences.Count + " reference(s) "
                                     + (preview ? "would keep" : "still use")
                                     + " '" + oldName + "' and the build will fail on them. Update each to '" + newName
                                     + "' with edit_file (line and column are exact), then check with compile_views or get_file_diagnostics on the view.");
                    json.Name("references").BeginArray();
                    foreach (var r in aspNetReferences)
                        r.Write(json);
                    json.EndArray();
                    json.EndObject();
                }

                // The changes come from the latest plan, so they match what was applied.
                json.Name("changes").BeginArray();
                foreach (var change in changes) change.Write(json);
                json.EndArray();
                return json.EndObject().ToString();
            }
            finally
            {
                // Runs on every exit after the plan, including failure returns; the second
                // argument is true unless the rename was applied with open_files on.
                if (views != null)
                    await Views.ReleaseAsync(views, !(applied && openFiles));
            }
        }
    }
}
