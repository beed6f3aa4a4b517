/*
 * Carries out edit_file and a few editor commands inside Visual Studio, always on the UI thread.
 * EditFileAsync parses the JSON arguments, moves to the main thread and calls Apply, retrying
 * while a modal dialog refuses the edit. Apply opens the file's text buffer through an invisible
 * editor and has Plan work out every replacement against the unchanged text. It then applies them
 * in one ITextEdit, records the changed lines for the margin, saves through the running document
 * table and shows the file. NavigateTo and RunEditCommand drive the DTE automation model on an
 * opened window instead. Every result, success or failure, is a JSON object that ends with
 * bindingMethod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// edit_file, navigate_to, format_document, organize_usings and remove_unused_usings, inside
    /// Visual Studio: an edit lands in the editor's buffer as one atomic change (one Ctrl+Z), and
    /// the document is saved by Visual Studio, which keeps its encoding, BOM and line endings.
    /// </summary>
    internal sealed class EditTools
    {
        // How long an edit refused while a modal dialog is up is retried.
        private static readonly TimeSpan ModalRetry = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Match timeout for regex-mode old_string; a match that runs past it raises
        /// RegexMatchTimeoutException, which Plan turns into an error instead of blocking the UI
        /// thread.
        /// </summary>
        private static readonly TimeSpan RegexLimit = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Automation model used to open windows, find project items and run named commands.
        /// </summary>
        private readonly DTE2 _dte;
        /// <summary>
        /// Source of the invisible editor manager and the running document table.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// MEF host, used only to reach the editor adapters that turn IVsTextLines into an
        /// ITextBuffer.
        /// </summary>
        private readonly IComponentModel _components;

        public EditTools(DTE2 dte, IServiceProvider services, IComponentModel components)
        {
            // Every dependency is required; a missing one fails at construction rather than at the
            // first tool call.
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _components = components ?? throw new ArgumentNullException(nameof(components));
        }

        // ---------------------------------------------------------------- edit_file

        public async Task<string> EditFileAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args;
            // A null argument string is read as an empty object, so the missing file_path is then
            // reported by the next check.
            try { args = JsonScanner.ReadObject(argumentsJson ?? "{}"); }
            catch (FormatException ex) { return Failure("Could not read the arguments: " + ex.Message, null); }
            string filePath = JsonScanner.Get(args, "file_path");
            if (string.IsNullOrEmpty(filePath)) return Failure("file_path is required.", null);
            // Argument and existence checks run before the switch to the UI thread, so a bad call
            // never waits for the main thread.
            if (!File.Exists(filePath)) return Failure("'" + filePath + "' does not exist.", filePath);

            // Apply and the modal check both touch Visual Studio services and must run on the UI
            // thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(ct);
            // Measures the whole retry window across attempts, starting before the first try.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Apply returns its own JSON, including failures worked out by Plan; only
                    // thrown exceptions reach the retry logic.
                    return Apply(filePath, args);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // A dialog up (typically "reload the file?") refuses the edit; it is retried
                    // for a while, then reported as vsBusy so nobody writes behind VS's back.
                    if (!DebugTools.IsModal()) return Failure("The edit failed: " + ex.Message, filePath);
                    // With ModalRetry at 10 s and a 500 ms pause, a dialog that stays up gives
                    // roughly twenty attempts before this answer.
                    if (clock.Elapsed > ModalRetry)
                        return new JsonWriter().BeginObject()
                            .Prop("success", false)
                            .Prop("error", "Visual Studio is showing a modal dialog and refused the edit for " + (int)ModalRetry.TotalSeconds + "s; the file was not changed. Ask the user to dismiss the dialog.")
                            .Prop("filePath", filePath)
                            .Prop("vsBusy", true)
                            .Prop("bindingMethod", DteTools.BindingMethod)
                            .EndObject().ToString();
                    // The cancellation token also ends the wait; the OperationCanceledException
                    // passes through because the filter above excludes it.
                    await Task.Delay(500, ct);
                    // After the delay the continuation may not be on the UI thread, so it is
                    // switched back before the next attempt.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(ct);
                }
            }
        }

        private string Apply(string filePath, Dictionary<string, string> args)
        {
            // Guards the precondition that EditFileAsync has already switched to the main thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Apply));
            // The invisible editor is held until the edit and the save are done, then released by
            // Dispose.
            using (var document = OpenBuffer(filePath))
            {
                ITextBuffer buffer = document.Buffer;
                // Plan works on this snapshot text, so every Replacement span refers to the text
                // before any change.
                string before = buffer.CurrentSnapshot.GetText();
                // A plan error returns before any edit is created, so the buffer is untouched.
                EditPlan plan = Plan(before, args);
                if (plan.Error != null) return Failure(plan.Error, filePath);

                using (ITextEdit edit = buffer.CreateEdit())
                {
                    // Spans are in the text as it was; one edit makes every replacement one undo unit.
                    foreach (Replacement r in plan.Replacements) edit.Replace(r.Start, r.Length, r.Text);
                    // ITextEdit positions are read against the snapshot it was created on, so the
                    // replacements need no offset correction between them.
                    edit.Apply();
                }
                // Compares the text before and after the edit to number the changed lines in both
                // versions.
                RecordEditedLines(filePath, plan, before, buffer.CurrentSnapshot.GetText());

                // A failed save does not roll the edit back; it is reported below as bufferOnly
                // with success false.
                bool saved = Save(filePath);
                BringToFront(_services, _dte, filePath);

                var w = new JsonWriter().BeginObject()
                    .Prop("success", saved)
                    .Prop("filePath", filePath)
                    .Prop("mode", plan.Mode)
                    .Prop("replacements", plan.Replacements.Count)
                    .Prop("saved", saved);
                // Only line mode reports what it removed, taken from the plan built by PlanLines.
                if (plan.Mode == "lines")
                {
                    w.Prop("removedLineCount", plan.RemovedLines)
                        .Prop("firstRemovedLine", plan.FirstRemoved)
                        .Prop("lastRemovedLine", plan.LastRemoved);
                }
                if (!saved)
                    w.Prop("bufferOnly", true)
                        .Prop("error", "The change is in Visual Studio's editor but could not be saved, so the editor and the disk differ. Ask the user to save the file (Ctrl+S); do not write it another way.");
                return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
            }
        }

        /// <summary>One replacement, as a span of the original text.</summary>
        internal sealed class Replacement
        {
            /// <summary>
            /// Offset into the original text where the replacement starts.
            /// </summary>
            public int Start;
            public int Length;
            /// <summary>
            /// Text that goes in its place, already in the file's line endings; empty deletes.
            /// </summary>
            public string Text;
        }

        /// <summary>What an edit_file call will do to a text, worked out before anything changes.</summary>
        internal sealed class EditPlan
        {
            /// <summary>
            /// When set, the plan holds no replacements and nothing is changed.
            /// </summary>
            public string Error;
            /// <summary>exact, regex or lines.</summary>
            public string Mode;
            public List<Replacement> Replacements = new List<Replacement>();
            /// <summary>
            /// Number of whole lines line mode takes out; 0 for a pure insert.
            /// </summary>
            public int RemovedLines;
            /// <summary>
            /// Text of the first and last removed lines, without their line breaks, echoed back so
            /// the caller can confirm what went.
            /// </summary>
            public string FirstRemoved;
            public string LastRemoved;
        }

        /// <summary>
        /// The replacements an edit_file call makes in <paramref name="text"/>: exact old_string
        /// (unique unless replace_all), old_string as a regex, or start_line/end_line with their
        /// guards. new_string takes the file's line endings.
        /// </summary>
        internal static EditPlan Plan(string text, Dictionary<string, string> args)
        {
            string oldString = JsonScanner.Get(args, "old_string");
            string newString = JsonScanner.Get(args, "new_string");
            // Flags count only when their raw value, trimmed, is exactly true; any other value
            // leaves them off.
            bool replaceAll = JsonScanner.GetRaw(args, "replace_all")?.Trim() == "true";
            bool regex = JsonScanner.GetRaw(args, "regex")?.Trim() == "true";
            int startLine = JsonScanner.GetInt(args, "start_line", 0);
            // Any CRLF in the file makes CRLF the line ending used for the new text; otherwise LF.
            string eol = text.Contains("\r\n") ? "\r\n" : "\n";
            // An absent new_string is an error, while an empty one deletes.
            if (newString == null) return new EditPlan { Error = "new_string is required (empty to delete)." };
            newString = WithLineEndings(newString, eol);

            // Giving start_line selects line mode even when old_string is also present. Without
            // end_line, start_line one past the last line defaults end_line to start_line - 1, an
            // insert at the end; otherwise end_line = start_line, so one line is replaced. In a
            // 10-line file start_line 11 gives end_line 10, and start_line 4 gives end_line 4.
            if (JsonScanner.GetRaw(args, "start_line") != null)
                return PlanLines(text, startLine, JsonScanner.GetInt(args, "end_line", startLine == LineCount(text) + 1 ? startLine - 1 : startLine),
                    JsonScanner.Get(args, "start_line_contains"), JsonScanner.Get(args, "end_line_contains"), newString, eol);
            if (string.IsNullOrEmpty(oldString))
                return new EditPlan { Error = "Say what to change: old_string (exact text, or a pattern with regex=true), or start_line/end_line for whole lines." };

            var plan = new EditPlan { Mode = regex ? "regex" : "exact" };
            if (regex)
            {
                Regex pattern;
                // $ is rewritten by CrlfAware so it also matches before the \r of a CRLF line end.
                try { pattern = new Regex(CrlfAware(oldString), RegexOptions.Multiline, RegexLimit); }
                catch (ArgumentException ex) { return new EditPlan { Error = "old_string is not a valid regular expression: " + ex.Message }; }
                try
                {
                    // Matches come in ascending, non-overlapping order; Result expands $1 and
                    // similar group references in new_string.
                    foreach (Match m in pattern.Matches(text))
                        plan.Replacements.Add(new Replacement { Start = m.Index, Length = m.Length, Text = m.Result(newString) });
                }
                catch (RegexMatchTimeoutException)
                {
                    return new EditPlan { Error = "The regular expression ran past its " + (int)RegexLimit.TotalSeconds + "s limit; make it more specific." };
                }
            }
            else
            {
                // Text quoted with \n still matches a CRLF file.
                string find = Occurrences(text, oldString).Count > 0 ? oldString : WithLineEndings(oldString, eol);
                foreach (int at in Occurrences(text, find))
                    plan.Replacements.Add(new Replacement { Start = at, Length = find.Length, Text = newString });
            }

            // Both counts are checked after all matches are collected, so a rejected call never
            // applies a partial set of replacements.
            if (plan.Replacements.Count == 0)
                return new EditPlan { Error = "old_string was not found in the file. Read the file again: it may have changed, or differ in whitespace." };
            if (plan.Replacements.Count > 1 && !replaceAll)
                return new EditPlan { Error = "old_string matches " + plan.Replacements.Count + " places. Add surrounding text to make it unique, or pass replace_all=true." };
            return plan;
        }

        private static EditPlan PlanLines(string text, int start, int end, string startGuard, string endGuard, string newString, string eol)
        {
            // Offsets of each line's first character; a file ending with a line break has no entry
            // for an empty line after it.
            List<int> starts = LineStarts(text);
            int count = LineCount(text);
            // count + 1 is allowed as the append position; in a 3-line file start_line 4 appends.
            if (start < 1 || start > count + 1)
                return new EditPlan { Error = "start_line " + start + " is outside the file (1 to " + (count + 1) + ", the last to append); it has " + count + " lines." };
            // end = start - 1 removes nothing and inserts before start.
            if (end < start - 1 || end > count)
                return new EditPlan { Error = "end_line " + end + " must be between start_line - 1 (to insert) and the last line, " + count + "." };
            // The start guard fails when appending (start > count), as there is no such line to
            // check.
            if (!string.IsNullOrEmpty(startGuard) && (start > count || !LineText(text, starts, start).Contains(startGuard)))
                return new EditPlan { Error = "Line " + start + " does not contain start_line_contains, so the file has shifted since it was read. Nothing was changed; read it again." };
            if (!string.IsNullOrEmpty(endGuard) && (end < 1 || !LineText(text, starts, end).Contains(endGuard)))
                return new EditPlan { Error = "Line " + end + " does not contain end_line_contains, so the file has shifted since it was read. Nothing was changed; read it again." };

            // Whole lines: the replacement ends with a line break unless it deletes.
            if (newString.Length > 0 && !newString.EndsWith("\n")) newString += eol;
            // For "a\nb\nc" the starts are [0, 2, 4]; start_line 2, end_line 2 gives from 2 and to
            // 4, replacing "b\n" with its line break.
            int from = start <= count ? starts[start - 1] : text.Length;
            // starts[end] is the first character of the line after end, so the removed span
            // includes end's line break; past the last line it runs to the text's end.
            int to = end >= start ? (end < starts.Count ? starts[end] : text.Length) : from;
            // Appending to a file whose last line has no line break gives that line one first.
            if (start == count + 1 && count > 0 && !text.EndsWith("\n") && newString.Length > 0) newString = eol + newString;
            var plan = new EditPlan { Mode = "lines", RemovedLines = Math.Max(0, end - start + 1) };
            if (plan.RemovedLines > 0)
            {
                plan.FirstRemoved = LineText(text, starts, start);
                plan.LastRemoved = LineText(text, starts, end);
            }
            plan.Replacements.Add(new Replacement { Start = from, Length = to - from, Text = newString });
            return plan;
        }

        /// <summary>In multiline mode .NET's $ stops before \n, so a bare $ also accepts the \r of a CRLF line end.</summary>
        private static string CrlfAware(string pattern)
        {
            var sb = new StringBuilder(pattern.Length + 8);
            bool inClass = false;
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                // An escaped character, such as \$, is copied as a pair, so it is never rewritten.
                if (c == '\\' && i + 1 < pattern.Length) { sb.Append(c).Append(pattern[++i]); continue; }
                // Tracks whether the scan is inside a character class, where $ is a literal and
                // stays as it is.
                if (c == '[') inClass = true;
                else if (c == ']') inClass = false;
                // "foo$" becomes "foo(?=\r?$)": the lookahead accepts an optional \r without
                // including it in the match, so it stays in the file.
                sb.Append(c == '$' && !inClass ? "(?=\\r?$)" : c.ToString());
            }
            return sb.ToString();
        }

        private static List<int> Occurrences(string text, string find)
        {
            var found = new List<int>();
            // Ordinal search restarting after each hit, so occurrences never overlap: "aa" in
            // "aaaa" is found at 0 and 2.
            for (int at = text.IndexOf(find, StringComparison.Ordinal); at >= 0; at = text.IndexOf(find, at + find.Length, StringComparison.Ordinal))
                found.Add(at);
            return found;
        }

        /// <summary>
        /// Normalising CRLF to LF first keeps a CRLF already in the input from becoming \r\r\n.
        /// </summary>
        private static string WithLineEndings(string s, string eol) => s.Replace("\r\n", "\n").Replace("\n", eol);

        private static List<int> LineStarts(string text)
        {
            var starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n' && i + 1 < text.Length) starts.Add(i + 1);
            return starts;
        }

        /// <summary>
        /// Empty text has no lines, although LineStarts still returns the single offset 0.
        /// </summary>
        private static int LineCount(string text) => text.Length == 0 ? 0 : LineStarts(text).Count;

        private static string LineText(string text, List<int> starts, int line)
        {
            int from = starts[line - 1];
            int to = line < starts.Count ? starts[line] : text.Length;
            // Line breaks are trimmed so the guards and the reported removed lines compare plain
            // line content.
            return text.Substring(from, to - from).TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Marks the lines the edit wrote in the editor margin: each replacement as the lines it took
        /// out of the text before (so earlier marks below it move by the difference) and the lines it
        /// wrote, in the numbering of the text after.
        /// </summary>
        private static void RecordEditedLines(string filePath, EditPlan plan, string before, string after)
        {
            var hunks = new List<PatchHunk>();
            int delta = 0;
            // Replacements are walked in text order so delta, the total length change of earlier
            // replacements, turns r.Start into the position in the new text.
            foreach (Replacement r in plan.Replacements.OrderBy(r => r.Start))
            {
                int at = r.Start + delta;
                delta += r.Text.Length - r.Length;
                // A trailing line break closes the last written line rather than opening one:
                // "x\ny\n" counts 2 lines, "x" counts 1.
                int lines = r.Text.Length == 0 ? 0 : r.Text.TrimEnd('\n').Split('\n').Length;
                int removed = ClaudeEdits.LineCount(before.Substring(r.Start, r.Length));
                // A replacement that neither removes nor writes a line gets no mark.
                if (lines == 0 && removed == 0) continue;
                hunks.Add(new PatchHunk
                {
                    OldStart = before.Substring(0, r.Start).Count(c => c == '\n') + 1,
                    OldLines = removed,
                    NewStart = after.Substring(0, Math.Min(at, after.Length)).Count(c => c == '\n') + 1,
                    NewLines = lines,
                    Lines = Enumerable.Repeat("-", removed).Concat(Enumerable.Repeat("+", lines)).ToList(),
                });
            }
            ClaudeEdits.RecordPatch(filePath, "edit_file", hunks);
        }

        // ---------------------------------------------------------------- the buffer

        /// <summary>A document's text buffer, from the editor when it is open, else from a hidden editor.</summary>
        private sealed class OpenDocument : IDisposable
        {
            public ITextBuffer Buffer;
            public IVsInvisibleEditor Hidden;

            /// <summary>
            /// Releases the invisible editor's COM reference; setting the field to null makes a
            /// second Dispose do nothing.
            /// </summary>
            public void Dispose()
            {
                if (Hidden != null && Marshal.IsComObject(Hidden)) Marshal.ReleaseComObject(Hidden);
                Hidden = null;
            }
        }

        private OpenDocument OpenBuffer(string filePath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenBuffer));
            var manager = (IVsInvisibleEditorManager)_services.GetService(typeof(SVsInvisibleEditorManager));
            // The invisible editor gives access to the file's document data and text buffer
            // without showing a window.
            ErrorHandler.ThrowOnFailure(manager.RegisterInvisibleEditor(filePath, null, (uint)_EDITORREGFLAGS.RIEF_ENABLECACHING, null, out IVsInvisibleEditor hidden));
            var document = new OpenDocument { Hidden = hidden };
            Guid textLines = typeof(IVsTextLines).GUID;
            // Asks for the document data as IVsTextLines; the returned pointer carries a reference
            // that must be released.
            ErrorHandler.ThrowOnFailure(hidden.GetDocData(0, ref textLines, out IntPtr data));
            try
            {
                // The managed wrapper keeps its own reference, so the raw pointer can be released
                // in finally whether or not the lookup succeeds.
                var lines = (IVsTextLines)Marshal.GetObjectForIUnknown(data);
                document.Buffer = _components.GetService<IVsEditorAdaptersFactoryService>().GetDocumentBuffer(lines)
                    ?? throw new InvalidOperationException("Visual Studio has no text buffer for this file.");
            }
            finally
            {
                Marshal.Release(data);
            }
            return document;
        }

        private bool Save(string filePath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Save));
            try
            {
                var rdt = (IVsRunningDocumentTable)_services.GetService(typeof(SVsRunningDocumentTable));
                // RDT_NoLock finds the document without holding a lock; the document data pointer
                // it returns is released at once, as only the cookie is needed.
                int hr = rdt.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, filePath, out _, out _, out IntPtr data, out uint cookie);
                if (data != IntPtr.Zero) Marshal.Release(data);
                // A file not in the running document table (no cookie) is reported as unsaved, not
                // as an error.
                if (hr != VSConstants.S_OK || cookie == 0) return false;
                // ForceSave writes the document through Visual Studio even when it does not look
                // changed.
                ErrorHandler.ThrowOnFailure(rdt.SaveDocuments((uint)__VSRDTSAVEOPTIONS.RDTSAVEOPT_ForceSave, null, VSConstants.VSITEMID_NIL, cookie));
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as false; Apply reports them as bufferOnly.
                BridgeLog.Write("edit: could not save " + filePath + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Shows a file Claude wrote (edit_file's, or the panel's session's) without taking focus, as the panel's setting says.</summary>
        internal static void BringToFront(IServiceProvider services, DTE2 dte, string filePath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BringToFront));
            WrittenFilesPolicy policy = PanelSettings.ShowWrittenFiles;
            // The Never setting, or a file no longer on disk, shows nothing.
            if (policy == WrittenFilesPolicy.Never || !File.Exists(filePath)) return;
            try
            {
                // SolutionOnly shows only files that belong to a project in the open solution.
                if (policy == WrittenFilesPolicy.SolutionOnly && dte?.Solution?.FindProjectItem(filePath) == null) return;
                VsShellUtilities.OpenDocument(services, filePath, Guid.Empty, out _, out _, out IVsWindowFrame frame);
                // ShowNoActivate makes the window visible without moving focus from where the user
                // is working.
                frame?.ShowNoActivate();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("edit: could not show " + filePath + ": " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- navigate_to and the commands

        public string NavigateTo(string argumentsJson)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(NavigateTo));
            var args = DebugTools.ReadArgs(argumentsJson);
            string filePath = JsonScanner.Get(args, "file_path");
            int line = JsonScanner.GetInt(args, "line", 0);
            // Columns below 1 are raised to 1; a missing line of 0 only opens the file without
            // moving the caret.
            int column = Math.Max(1, JsonScanner.GetInt(args, "column", 1));
            if (string.IsNullOrEmpty(filePath)) return Failure("file_path is required.", null);
            if (!File.Exists(filePath)) return Failure("'" + filePath + "' does not exist.", filePath);
            try
            {
                Window window = _dte.ItemOperations.OpenFile(filePath, EnvDTE.Constants.vsViewKindTextView);
                window?.Activate();
                // The selection is read from the active document, which the Activate call above
                // has just made the opened file.
                if (line > 0 && _dte.ActiveDocument?.Selection is TextSelection selection)
                    selection.MoveToLineAndOffset(line, column);
                return new JsonWriter().BeginObject()
                    .Prop("success", true)
                    .Prop("filePath", filePath)
                    .Prop("line", line > 0 ? line : (int?)null)
                    .Prop("column", line > 0 ? column : (int?)null)
                    .Prop("bindingMethod", DteTools.BindingMethod)
                    .EndObject().ToString();
            }
            catch (Exception ex)
            {
                return Failure("Could not open '" + filePath + "': " + ex.Message, filePath);
            }
        }

        /// <summary>
        /// Each command runs through RunEditCommand on the file's window, then the file is saved.
        /// </summary>
        public string FormatDocument(string argumentsJson) => RunEditCommand(argumentsJson, "Edit.FormatDocument");
        public string OrganizeUsings(string argumentsJson) => RunEditCommand(argumentsJson, "Edit.RemoveAndSort");
        public string RemoveUnusedUsings(string argumentsJson) => RunEditCommand(argumentsJson, "Edit.RemoveUnusedUsings");

        /// <summary>Opens the file, runs one of Visual Studio's edit commands on it, and saves it.</summary>
        private string RunEditCommand(string argumentsJson, string command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RunEditCommand));
            string filePath = JsonScanner.Get(DebugTools.ReadArgs(argumentsJson), "file_path");
            if (string.IsNullOrEmpty(filePath)) return Failure("file_path is required.", null);
            if (!File.Exists(filePath)) return Failure("'" + filePath + "' does not exist.", filePath);
            // Unlike edit_file, a modal dialog is not waited out here; the call returns vsBusy at
            // once.
            if (DebugTools.IsModal())
                return Failure("Visual Studio is showing a modal dialog, so " + command + " cannot run. Ask the user to dismiss it.", filePath, vsBusy: true);
            try
            {
                Window window = _dte.ItemOperations.OpenFile(filePath, EnvDTE.Constants.vsViewKindTextView);
                // ExecuteCommand acts on the active window, so the file's window is activated
                // before the command runs.
                window?.Activate();
                Document document = window?.Document ?? _dte.ActiveDocument;
                _dte.ExecuteCommand(command, "");
                // A command error or a save error throws and is reported by the catch below; saved
                // only says a document was found to save.
                document?.Save();
                return new JsonWriter().BeginObject()
                    .Prop("success", true)
                    .Prop("filePath", filePath)
                    .Prop("command", command)
                    .Prop("saved", document != null)
                    .Prop("bindingMethod", DteTools.BindingMethod)
                    .EndObject().ToString();
            }
            catch (Exception ex)
            {
                return Failure(command + " failed on '" + filePath + "': " + ex.Message, filePath);
            }
        }

        /// <summary>
        /// Shared failure shape: success false, the message and the path (null before a path is
        /// known), with vsBusy added only when a dialog blocked the call.
        /// </summary>
        private static string Failure(string error, string filePath, bool vsBusy = false)
        {
            var w = new JsonWriter().BeginObject()
                .Prop("success", false)
                .Prop("error", error)
                .Prop("filePath", filePath);
            if (vsBusy) w.Prop("vsBusy", true);
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }
    }
}
