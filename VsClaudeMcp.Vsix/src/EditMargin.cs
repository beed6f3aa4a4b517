using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// A claimed run of lines, 1-based and inclusive on both ends. Id rises with each claim and
    /// lets a reader ask only for claims newer than the last one it saw.
    /// </summary>
    internal sealed class EditedLines
    {
        public long Id { get; set; }
        public int First { get; set; }
        public int Last { get; set; }
        public string Tool { get; set; }
        public DateTime When { get; set; }
    }

    /// <summary>One hunk of a unified diff, as the tool calls describe their own edits.</summary>
    internal sealed class PatchHunk
    {
        /// <summary>
        /// Hunk numbers are 1-based, as in a unified diff header. Lines hold each row with its ' ',
        /// '+', '-' or '\' marker still in place.
        /// </summary>
        public int OldStart { get; set; }
        public int OldLines { get; set; }
        public int NewStart { get; set; }
        public int NewLines { get; set; }
        public IList<string> Lines { get; set; }
    }

    /// <summary>
    /// Where Claude's tools wrote, as line spans.
    ///
    /// Every tool call that changes a file is claimed here, with the range
    /// *in the file* -- counted against the text as it actually was, for a
    /// replacement.
    ///
    /// Positions drift. When a later edit lands above a claim, the claim's
    /// lines move by the number of lines that edit added or removed, judged
    /// from the patch itself: a hunk that neither adds nor removes lines only
    /// rewrites lines, so it can move nothing.
    /// </summary>
    internal static class ClaudeEdits
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys are full paths compared without case, so two spellings of the same Windows path
        /// share one list.
        /// </summary>
        private static readonly Dictionary<string, List<EditedLines>> Marks =
            new Dictionary<string, List<EditedLines>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A file's worth -- a runaway edit loop must not grow without bound.</summary>
        private const int MaxPerFile = 200;
        private static long _nextId;

        public static event Action<string> Changed;

        /// <summary>Claims created or rewritten <paramref name="lineCount"/> lines of the file from its top.</summary>
        public static void RecordCreate(string path, string tool, int lineCount)
        {
            // A claim for zero lines would be an empty span, so an empty new file records nothing.
            if (lineCount <= 0) return;
            var key = Normalize(path);
            lock (Gate)
            {
                // A whole-file write replaces every earlier claim, because none of the old line
                // positions still describe the new text.
                Marks.Remove(key);
                Add(key, 1, lineCount, tool);
            }
            // Listeners are raised outside the lock, so a handler that reads back through Since
            // cannot deadlock against the writer.
            Raise(key);
        }

        /// <summary>Claims the lines a diff added.</summary>
        public static void RecordPatch(string path, string tool, IList<PatchHunk> hunks)
        {
            if (hunks == null || hunks.Count == 0) return;
            var key = Normalize(path);
            lock (Gate)
            {
                // Existing claims are shifted before this patch's own lines are added. In the
                // other order the new claims, which already use new-file numbering, would be
                // shifted a second time.
                Shift(key, hunks);
                foreach (var hunk in hunks)
                {
                    // Each hunk is walked in new-file numbering starting at NewStart, so every
                    // consecutive run of '+' rows becomes one claim.
                    var line = hunk.NewStart;
                    var runStart = 0;
                    foreach (var raw in hunk.Lines ?? new string[0])
                    {
                        // An empty row is treated as context, the way some diff producers write a
                        // blank unchanged line.
                        var marker = string.IsNullOrEmpty(raw) ? ' ' : raw[0];
                        // "\ No newline at end of file" belongs to the line above it.
                        if (marker == '\\') continue;
                        if (marker == '+')
                        {
                            if (runStart == 0) runStart = line;
                            line++;
                        }
                        else
                        {
                            if (runStart != 0) { Add(key, runStart, line - 1, tool); runStart = 0; }
                            // Removals do not occupy a line of the new file; context does.
                            if (marker != '-') line++;
                        }
                    }
                    // A run of additions that reaches the end of the hunk is closed here, because
                    // no later row would close it.
                    if (runStart != 0) Add(key, runStart, line - 1, tool);
                }
            }
            Raise(key);
        }

        /// <summary>
        /// Claims the occurrence(s) an Edit replaced, as line spans of the file
        /// the edit produced. Read from the file itself -- an Edit's input says
        /// what to find and what to put there, and which lines that became is in
        /// the text.
        /// </summary>
        public static void RecordReplacement(string path, string tool, string fileText, string oldString, string newString, bool replaceAll)
        {
            // A pure deletion (empty newString) leaves no line to mark, and with no text there is
            // nothing to locate.
            if (string.IsNullOrEmpty(fileText) || string.IsNullOrEmpty(newString)) return;
            // Line endings are normalized on both sides so that a CRLF file still matches an LF
            // newString and line counts stay the same.
            var content = fileText.Replace("\r\n", "\n");
            var replacement = newString.Replace("\r\n", "\n");
            var oldLines = LineCount(oldString);
            var newLines = LineCount(replacement);
            var hunks = new List<PatchHunk>();
            var delta = 0;
            var at = 0;
            // The replacement text is searched for in the file as it is after the edit. Every
            // match is claimed, even one that was there before the edit.
            while ((at = content.IndexOf(replacement, at, StringComparison.Ordinal)) >= 0)
            {
                // The match's line number is one plus the newlines before it. A match at offset 0
                // is on line 1.
                var start = 1 + CountNewlines(content, at);
                var rows = new List<string>();
                for (var i = 0; i < oldLines; i++) rows.Add("-");
                for (var i = 0; i < newLines; i++) rows.Add("+");
                hunks.Add(new PatchHunk
                {
                    NewStart = start,
                    NewLines = newLines,
                    OldStart = start - delta,
                    OldLines = oldLines,
                    Lines = rows
                });
                delta += newLines - oldLines;
                // The search resumes after the match, so occurrences never overlap, the same as a
                // non-overlapping replace-all.
                at += replacement.Length;
                if (!replaceAll) break;
            }
            RecordPatch(path, tool, hunks);
        }

        /// <summary>Lines in a span of text, counted the way a file counts them.</summary>
        public static int LineCount(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var normalized = text.Replace("\r\n", "\n");
            var newlines = CountNewlines(normalized, normalized.Length);
            // A file ending in a newline holds one line per newline; one ending
            // mid-line holds the one more.
            return normalized.EndsWith("\n", StringComparison.Ordinal) ? newlines : newlines + 1;
        }

        private static int CountNewlines(string text, int before)
        {
            var newlines = 0;
            // Newlines are counted only before the offset. The bound on Length keeps an offset
            // past the end from reading beyond the text.
            for (var i = 0; i < before && i < text.Length; i++)
                if (text[i] == '\n') newlines++;
            return newlines;
        }

        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // A path GetFullPath rejects stays as it is, so it still keys consistently, just
            // without normalizing.
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

        /// <summary>Everything claimed for a file after a given id, at the file's own positions.</summary>
        public static List<EditedLines> Since(string path, long afterId)
        {
            var found = new List<EditedLines>();
            lock (Gate)
            {
                List<EditedLines> marks;
                if (!Marks.TryGetValue(Normalize(path), out marks)) return found;
                foreach (var mark in marks)
                {
                    if (mark.Id <= afterId) continue;
                    // Readers get copies, so a later Shift under the lock cannot move a position a
                    // caller is still using.
                    found.Add(new EditedLines { Id = mark.Id, First = mark.First, Last = mark.Last, Tool = mark.Tool, When = mark.When });
                }
            }
            return found;
        }

        /// <summary>
        /// Every claim at or below a hunk's changed lines moves by the
        /// difference between the lines it adds and removes. A hunk that changes
        /// nothing moves nothing.
        /// </summary>
        private static void Shift(string key, IList<PatchHunk> hunks)
        {
            List<EditedLines> marks;
            if (!Marks.TryGetValue(key, out marks)) return;
            foreach (var mark in marks)
            {
                var shift = 0;
                foreach (var hunk in hunks)
                {
                    int firstChange, boundary;
                    if (!ChangeBounds(hunk, out firstChange, out boundary)) continue;
                    // A claim moves only when it starts at or below the first unchanged old line
                    // after the hunk. Claims above the change, or inside it, keep their place.
                    if (mark.First >= boundary) shift += hunk.NewLines - hunk.OldLines;
                }
                mark.First += shift;
                mark.Last += shift;
            }
        }

        /// <summary>
        /// The lines a hunk removed or added, in the original file's numbering,
        /// and the line below them -- which is where everything below a change
        /// starts to drift.
        /// </summary>
        private static bool ChangeBounds(PatchHunk hunk, out int firstChange, out int boundary)
        {
            // MaxValue marks "no change seen". A hunk of only context returns false and shifts
            // nothing.
            firstChange = int.MaxValue;
            boundary = 0;
            var line = hunk.OldStart;
            foreach (var raw in hunk.Lines ?? new string[0])
            {
                var marker = string.IsNullOrEmpty(raw) ? ' ' : raw[0];
                if (marker == '\\') continue;
                if (marker == '-')
                {
                    firstChange = Math.Min(firstChange, line);
                    line++;
                    // A removal pushes the boundary past the removed line. The old line counter
                    // moves only for '-' and context, because additions take no line in the old
                    // file.
                    boundary = Math.Max(boundary, line);
                }
                else if (marker == '+')
                {
                    firstChange = Math.Min(firstChange, line);
                    boundary = Math.Max(boundary, line);
                }
                else
                {
                    line++;
                }
            }
            return firstChange != int.MaxValue;
        }

        private static void Add(string key, int first, int last, string tool)
        {
            // Zero, negative or inverted ranges are dropped, so a malformed hunk cannot produce a
            // span that reaches before the file's first line.
            if (first < 1 || last < first) return;
            List<EditedLines> marks;
            if (!Marks.TryGetValue(key, out marks))
            {
                marks = new List<EditedLines>();
                Marks[key] = marks;
            }
            marks.Add(new EditedLines { Id = ++_nextId, First = first, Last = last, Tool = tool, When = DateTime.Now });
            // The oldest claims are dropped first, and ids only grow, so the cap never drops
            // anything newer than a reader's watermark.
            if (marks.Count > MaxPerFile) marks.RemoveRange(0, marks.Count - MaxPerFile);
        }

        private static void Raise(string key)
        {
            var changed = Changed;
            if (changed == null) return;
            try { changed(key); }
            catch (Exception ex) { BridgeLog.Write("edits: a listener failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Paints the lines Claude wrote down the editor's left edge.
    ///
    /// The marks are read at draw time, from wherever the marker's spans have
    /// tracked to by then -- so deleting the line Claude wrote is not news
    /// this margin has to be told.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name(ClaudeMargin.MarginName)]
    [Order(After = PredefinedMarginNames.LineNumber)]
    [MarginContainer(PredefinedMarginNames.Left)]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class ClaudeMarginProvider : IWpfTextViewMarginProvider
    {
        [Import] internal ITextDocumentFactoryService DocumentFactory { get; set; }

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin container)
        {
            ITextDocument document;
            // Views with no document behind them (no file path) get no margin, because claims are
            // keyed by path.
            if (DocumentFactory == null
                || !DocumentFactory.TryGetTextDocument(host.TextView.TextDataModel.DocumentBuffer, out document))
                return null;
            return new ClaudeMargin(host.TextView, document);
        }
    }

    internal sealed class ClaudeMargin : Canvas, IWpfTextViewMargin
    {
        public const string MarginName = "ClaudeEditsMargin";

        // Violet, frozen once.
        private static readonly Brush MarkBrush = Frozen(Color.FromRgb(139, 104, 184));

        private readonly IWpfTextView _view;
        private readonly ITextDocument _document;
        private readonly string _path;
        private readonly List<Tracked> _marks = new List<Tracked>();
        private long _absorbed;
        private bool _disposed;
        private static int _announced;

        /// <summary>A claim that has been pinned to a snapshot of the buffer.</summary>
        private sealed class Tracked
        {
            public ITrackingSpan Span;
            public string Tool;
            public DateTime When;
        }

        public ClaudeMargin(IWpfTextView view, ITextDocument document)
        {
            _view = view;
            _document = document;
            _path = ClaudeEdits.Normalize(document.FilePath);
            Width = 4;
            ClipToBounds = true;
            Background = Brushes.Transparent;
            _view.LayoutChanged += OnLayoutChanged;
            _view.Closed += OnViewClosed;
            _document.FileActionOccurred += OnFileAction;
            ClaudeEdits.Changed += OnMarksChanged;
            PanelSettings.Changed += OnSettingsChanged;
            // Only the first margin created in the session writes this log line. Later editors
            // stay quiet.
            if (Interlocked.Exchange(ref _announced, 1) == 0)
                BridgeLog.Write("margin: attached to the first editor (" + Path.GetFileName(_path) + ").");
            TryAbsorb();
        }

        public FrameworkElement VisualElement { get { return this; } }

        public double MarginSize { get { return Width; } }

        public bool Enabled { get { return true; } }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            return string.Equals(marginName, MarginName, StringComparison.Ordinal) ? this : null;
        }

        private void OnMarksChanged(string path)
        {
            // Changed can be raised from any thread. Only this file's claims matter, and the
            // buffer work is marshalled to the UI thread.
            if (!string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) return;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                TryAbsorb();
            }).FileAndForget("vs-claude-mcp/margin/absorb");
        }

        private void OnFileAction(object sender, TextDocumentFileActionEventArgs e)
        {
            // Only a reload from disk brings the file's new content into the buffer.
            if ((e.FileActionType & FileActionTypes.ContentLoadedFromDisk) != 0)
                TryAbsorb();
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            Redraw();
        }

        private void OnViewClosed(object sender, EventArgs e)
        {
            Dispose();
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            Redraw();
        }

        /// <summary>
        /// Takes the bridge's new claims into the buffer as edge-inclusive
        /// tracking spans, so they follow later edits.
        /// </summary>
        private void TryAbsorb()
        {
            if (_disposed || _view.IsClosed) return;
            var fresh = ClaudeEdits.Since(_path, _absorbed);
            if (fresh.Count == 0) return;
            // Only against what is actually on disk. A span is a claim about
            // file lines, and a buffer that differs from the file in lines
            // Claude never touched would pin it to the wrong ones.
            if (!BufferMatchesDisk()) return;
            var buffer = _document.TextBuffer.CurrentSnapshot;
            foreach (var edit in fresh)
            {
                // The watermark moves even for a claim that is skipped, so a claim past the end is
                // never retried against a later, longer buffer.
                _absorbed = Math.Max(_absorbed, edit.Id);
                if (edit.First > buffer.LineCount) continue;
                // A claim that runs past the end of the buffer is clipped to the last line instead
                // of being dropped.
                var last = Math.Min(edit.Last, buffer.LineCount);
                var start = buffer.GetLineFromLineNumber(edit.First - 1).Start.Position;
                var end = buffer.GetLineFromLineNumber(last - 1).End.Position;
                _marks.Add(new Tracked
                {
                    Span = buffer.CreateTrackingSpan(new Span(start, end - start), SpanTrackingMode.EdgeInclusive),
                    Tool = edit.Tool,
                    When = edit.When
                });
            }
            Redraw();
        }

        /// <summary>
        /// Whether the open buffer holds exactly what the file holds. Line
        /// numbers from a hunk are right only against that.
        /// </summary>
        private bool BufferMatchesDisk()
        {
            string disk;
            try
            {
                // Read in the encoding the editor loaded it with, so a non-UTF-8 file compares too.
                disk = File.ReadAllText(_document.FilePath, _document.Encoding ?? Encoding.UTF8);
                // A file that did not read cleanly in that encoding cannot be compared;
                // it counts as matching when the buffer has no unsaved changes.
                if (disk.IndexOf('\uFFFD') >= 0) return !_document.IsDirty;
                return string.Equals(disk, _document.TextBuffer.CurrentSnapshot.GetText(), StringComparison.Ordinal);
            }
            catch
            {
                // A file that cannot be read counts as matching when the buffer has no unsaved changes.
                return !_document.IsDirty;
            }
        }

        private void Redraw()
        {
            Children.Clear();
            // The canvas is cleared before any early return, so turning marks off or closing the
            // view leaves no stale rectangles.
            if (_disposed || _marks.Count == 0 || _view.IsClosed || _view.InLayout) return;
            // Off means off: a user who turned the marks down should not see a
            // margin left behind by the view they had open.
            if (!PanelSettings.MarkEditedLines) return;
            var snapshot = _view.TextSnapshot;
            var buffer = _document.TextBuffer.CurrentSnapshot;

            // Positions are computed once per draw: each track owns a span of the
            // buffer, and tracking is the one thing the buffer keeps current for us.
            var spans = new List<KeyValuePair<SnapshotSpan, Tracked>>();
            foreach (var mark in _marks)
            {
                var span = mark.Span.GetSpan(buffer);
                // A buffer span can map to several pieces in the view, for example around a
                // collapsed region, and each piece is matched on its own.
                foreach (var mapped in _view.BufferGraph.MapUpToSnapshot(span, SpanTrackingMode.EdgeInclusive, snapshot))
                    spans.Add(new KeyValuePair<SnapshotSpan, Tracked>(mapped, mark));
            }

            foreach (var line in _view.TextViewLines)
            {
                foreach (var span in spans)
                {
                    // The test counts both ends as touching, so a span that ends exactly at a
                    // line's start still marks that line.
                    if (span.Key.Start > line.End || span.Key.End < line.Start) continue;
                    var mark = new System.Windows.Shapes.Rectangle
                    {
                        Width = 3,
                        Height = line.Height,
                        Fill = MarkBrush,
                        ToolTip = "Claude changed this with " + span.Value.Tool + " at " + span.Value.When.ToString("HH:mm")
                    };
                    Canvas.SetLeft(mark, 0.5);
                    Canvas.SetTop(mark, line.Top - _view.ViewportTop);
                    Children.Add(mark);
                    // Each visible line gets one rectangle, even when several claims cover it. The
                    // tooltip names the first claim found.
                    break;
                }
            }
        }

        public void Dispose()
        {
            // Dispose can be reached both from Closed and from the editor tearing the margin down,
            // so the second call must do nothing.
            if (_disposed) return;
            _disposed = true;
            _view.LayoutChanged -= OnLayoutChanged;
            _view.Closed -= OnViewClosed;
            _document.FileActionOccurred -= OnFileAction;
            ClaudeEdits.Changed -= OnMarksChanged;
            PanelSettings.Changed -= OnSettingsChanged;
        }

        private static Brush Frozen(Color color)
        {
            // A frozen brush can be shared across every margin and thread without a copy for each
            // view.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
