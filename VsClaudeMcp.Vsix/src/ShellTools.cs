using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.TableControl;
using Microsoft.VisualStudio.Shell.TableManager;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The shell's own windows: the Error List (get_error_list, set_error_list_filter) and the
    /// Output window (get_output). The Error List is read from its table, which has error codes and
    /// knows what its filters hide; without the table it is read through DTE.
    /// </summary>
    internal sealed class ShellTools : IErrorListAccessor
    {
        // How long set_error_list_filter waits for the list to re-filter.
        private static readonly TimeSpan SettleWait = TimeSpan.FromSeconds(3);
        private const int DefaultTailLines = 200;
        private const int DefaultOutputLimit = 100000;

        private readonly DTE2 _dte;
        private readonly IErrorList _errorList;
        private readonly JoinableTaskFactory _jtf;
        private readonly object _gate = new object();

        // The table's latest entries, as its last EntriesChanged reported them.
        private EntriesChangedEventArgs _lastEntries;
        private TaskCompletionSource<bool> _nextEntries = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ShellTools(DTE2 dte, IComponentModel components, IErrorList errorList, JoinableTaskFactory jtf)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _errorList = errorList;
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
        }

        public IWpfTableControl TableControl => _errorList?.TableControl;

        public void OnEntriesChanged(EntriesChangedEventArgs e)
        {
            TaskCompletionSource<bool> waiting;
            lock (_gate)
            {
                _lastEntries = e;
                waiting = _nextEntries;
                _nextEntries = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            waiting.TrySetResult(true);
        }

        // ---------------------------------------------------------------- get_error_list

        private sealed class ErrorRow
        {
            public string Severity;
            public string Code;
            public string Description;
            public string File;
            public int Line;
            public int Column;
            public string Project;
            public bool Visible;
        }

        public async Task<string> GetErrorListAsync(string argumentsJson, CancellationToken ct)
        {
            var args = DebugTools.ReadArgs(argumentsJson);
            bool summary = JsonScanner.GetRaw(args, "summary")?.Trim() == "true";
            bool includeWarnings = JsonScanner.GetRaw(args, "include_warnings")?.Trim() == "true";
            int limit = JsonScanner.GetInt(args, "limit", 0);

            await _jtf.SwitchToMainThreadAsync(ct);
            List<ErrorRow> rows;
            string source;
            bool countsIncludeHidden = false;
            IWpfTableControl table = TableControl;
            if (table != null)
            {
                source = "errorListTable";
                EntriesChangedEventArgs entries;
                lock (_gate) entries = _lastEntries;
                if (entries == null) entries = await table.ForceUpdateAsync();
                await _jtf.SwitchToMainThreadAsync(ct);
                var visible = new HashSet<ITableEntryHandle>(entries.FilteredAndSortedEntries);
                rows = entries.AllEntries.Select(e => FromTable(e, visible.Contains(e))).ToList();
                countsIncludeHidden = true;
            }
            else
            {
                source = "errorListDte";
                rows = FromDte();
            }

            int visibleCount = rows.Count(r => r.Visible);
            List<ErrorRow> shown = rows.Where(r => r.Visible && (includeWarnings || r.Severity == "error")).ToList();
            bool truncated = limit > 0 && shown.Count > limit;
            if (truncated) shown = shown.Take(limit).ToList();

            var w = new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("source", source)
                .Prop("errorCount", rows.Count(r => r.Severity == "error"))
                .Prop("warningCount", rows.Count(r => r.Severity == "warning"))
                .Prop("messageCount", rows.Count(r => r.Severity == "message"))
                .Prop("count", rows.Count)
                .Prop("visibleCount", visibleCount)
                .Prop("countsIncludeHidden", countsIncludeHidden);
            if (visibleCount < rows.Count)
            {
                w.Name("hiddenByFilters").BeginObject()
                    .Prop("errors", rows.Count(r => !r.Visible && r.Severity == "error"))
                    .Prop("warnings", rows.Count(r => !r.Visible && r.Severity == "warning"))
                    .Prop("messages", rows.Count(r => !r.Visible && r.Severity == "message"))
                    .EndObject();
                int hiddenAsked = rows.Count(r => !r.Visible && (includeWarnings || r.Severity == "error"));
                if (hiddenAsked > 0)
                    w.Prop("filterWarning", "The Error List's filters hide " + hiddenAsked + " of the entries asked for, so errors[] leaves them out. set_error_list_filter changes the filters; tell the user what you change.");
            }
            if (!summary)
            {
                w.Prop("returnedCount", shown.Count).Prop("truncated", truncated);
                w.Name("errors").BeginArray();
                foreach (ErrorRow r in shown)
                {
                    w.BeginObject()
                        .Prop("severity", r.Severity)
                        .Prop("code", r.Code)
                        .Prop("description", r.Description)
                        .Prop("file", r.File)
                        .Prop("line", r.Line)
                        .Prop("column", r.Column)
                        .Prop("project", r.Project)
                        .EndObject();
                }
                w.EndArray();
            }
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }

        private static ErrorRow FromTable(ITableEntryHandle entry, bool visible)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FromTable));
            object Value(string key) => entry.TryGetValue(key, out object value) ? value : null;
            var category = Value(StandardTableKeyNames.ErrorSeverity) as __VSERRORCATEGORY?;
            return new ErrorRow
            {
                Severity = category == __VSERRORCATEGORY.EC_ERROR ? "error" : category == __VSERRORCATEGORY.EC_WARNING ? "warning" : "message",
                Code = Value(StandardTableKeyNames.ErrorCode) as string,
                Description = Value(StandardTableKeyNames.Text) as string,
                File = Value(StandardTableKeyNames.DocumentName) as string,
                // The table's lines and columns are 0-based.
                Line = Value(StandardTableKeyNames.Line) is int line ? line + 1 : 0,
                Column = Value(StandardTableKeyNames.Column) is int column ? column + 1 : 0,
                Project = Value(StandardTableKeyNames.ProjectName) as string,
                Visible = visible,
            };
        }

        private List<ErrorRow> FromDte()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FromDte));
            var rows = new List<ErrorRow>();
            ErrorItems items = _dte.ToolWindows.ErrorList.ErrorItems;
            for (int i = 1; i <= items.Count; i++)
            {
                ErrorItem item = items.Item(i);
                rows.Add(new ErrorRow
                {
                    Severity = item.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelHigh ? "error"
                        : item.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelMedium ? "warning" : "message",
                    Description = item.Description,
                    File = item.FileName,
                    Line = item.Line,
                    Column = item.Column,
                    Project = item.Project,
                    Visible = true,
                });
            }
            return rows;
        }

        // ---------------------------------------------------------------- set_error_list_filter

        public async Task<string> SetErrorListFilterAsync(string argumentsJson, CancellationToken ct)
        {
            var args = DebugTools.ReadArgs(argumentsJson);
            if (_errorList == null)
                throw new ToolUnsupportedException("The Error List service is not available in process.");

            await _jtf.SwitchToMainThreadAsync(ct);
            var flags = new (string Name, Func<bool> Get, Action<bool> Set)[]
            {
                ("show_errors", () => _errorList.AreErrorsShown, v => _errorList.AreErrorsShown = v),
                ("show_warnings", () => _errorList.AreWarningsShown, v => _errorList.AreWarningsShown = v),
                ("show_messages", () => _errorList.AreMessagesShown, v => _errorList.AreMessagesShown = v),
                ("show_build_errors", () => _errorList.AreBuildErrorSourceEntriesShown, v => _errorList.AreBuildErrorSourceEntriesShown = v),
                ("show_other_errors", () => _errorList.AreOtherErrorSourceEntriesShown, v => _errorList.AreOtherErrorSourceEntriesShown = v),
            };

            var before = flags.Select(f => f.Get()).ToArray();
            Task refiltered;
            lock (_gate) refiltered = _nextEntries.Task;
            bool changed = false;
            for (int i = 0; i < flags.Length; i++)
            {
                string raw = JsonScanner.GetRaw(args, flags[i].Name)?.Trim();
                if (raw != "true" && raw != "false") continue;
                bool wanted = raw == "true";
                if (wanted == before[i]) continue;
                flags[i].Set(wanted);
                changed = true;
            }

            bool settled = !changed;
            if (changed && TableControl != null)
            {
                await TaskScheduler.Default;
                settled = await Task.WhenAny(refiltered, Task.Delay(SettleWait, ct)).ConfigureAwait(false) == refiltered;
                await _jtf.SwitchToMainThreadAsync(ct);
            }

            var w = new JsonWriter().BeginObject().Prop("success", true).Prop("changed", changed).Prop("entriesSettled", settled);
            w.Name("before").BeginObject();
            for (int i = 0; i < flags.Length; i++) w.Prop(flags[i].Name, before[i]);
            w.EndObject().Name("after").BeginObject();
            foreach (var f in flags) w.Prop(f.Name, f.Get());
            w.EndObject();
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }

        // ---------------------------------------------------------------- get_output

        public async Task<string> GetOutputAsync(string argumentsJson, CancellationToken ct)
        {
            var args = DebugTools.ReadArgs(argumentsJson);
            string wanted = JsonScanner.Get(args, "pane");
            int tailLines = JsonScanner.GetInt(args, "tail_lines", DefaultTailLines);
            int limit = JsonScanner.GetInt(args, "limit", DefaultOutputLimit);

            await _jtf.SwitchToMainThreadAsync(ct);
            var panes = new List<OutputWindowPane>();
            foreach (OutputWindowPane p in _dte.ToolWindows.OutputWindow.OutputWindowPanes) panes.Add(p);
            List<string> names = panes.Select(p => p.Name).ToList();

            OutputWindowPane pane = string.IsNullOrWhiteSpace(wanted)
                ? panes.FirstOrDefault(p => Contains(p.Name, "Build")) ?? panes.FirstOrDefault()
                : panes.FirstOrDefault(p => Contains(p.Name, wanted.Trim()));
            if (pane == null)
            {
                var nf = new JsonWriter().BeginObject()
                    .Prop("success", false)
                    .Prop("error", panes.Count == 0 ? "The Output window has no panes yet: nothing has written to it this session."
                        : "No Output pane matches '" + wanted + "'. A pane exists only once something has written to it.");
                DebugTools.WriteStrings(nf, "availablePanes", names);
                return nf.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
            }

            TextDocument document = pane.TextDocument;
            string text = document.StartPoint.CreateEditPoint().GetText(document.EndPoint);
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            int lineCount = text.EndsWith("\n") ? lines.Length - 1 : lines.Length;
            int from = tailLines > 0 ? Math.Max(0, lineCount - tailLines) : 0;
            string tail = string.Join("\n", lines.Skip(from).Take(lineCount - from));
            bool truncated = from > 0;
            if (limit > 0 && tail.Length > limit)
            {
                tail = tail.Substring(tail.Length - limit);
                truncated = true;
            }

            var w = new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("pane", pane.Name)
                .Prop("lineCount", lineCount)
                .Prop("returnedLines", tail.Length == 0 ? 0 : tail.Count(c => c == '\n') + 1)
                .Prop("truncated", truncated)
                .Prop("text", tail);
            DebugTools.WriteStrings(w, "availablePanes", names);
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }

        internal static bool Contains(string name, string part) =>
            name != null && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    }
}
