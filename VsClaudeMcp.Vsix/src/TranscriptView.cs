using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The conversation view, drawn as Claude Code lays a conversation out rather than as a
    /// log. UI thread only.
    ///
    /// The past renders from the same per-message code the live path uses, so a replay and a
    /// live row can never drift apart. Only the still-drawing message renders as plain text,
    /// and it is removed the instant the next entry arrives.
    /// One ScrollViewer directly, no VirtualizingStackPanel: virtualising a heterogeneous,
    /// variable-height list whose items change height as they expand is unstable. The
    /// cost -- every row measured at once -- is bounded by trimming.
    /// </summary>
    internal sealed class TranscriptView : UserControl
    {
        // Keep pixel totals comfortably inside WPF's per-surface ceiling with headroom for a
        // dense thinking row.
        private const int MaxEntries = 400;
        /// <summary>
        /// Trimming only starts once the panel holds more than MaxEntries children, and then cuts
        /// back to TrimTo. The gap of 100 rows means a trim runs roughly once per hundred additions
        /// instead of on every Add.
        /// </summary>
        private const int TrimTo = 300;

        // Assistant prose is full width (Claude's answer is the subject, not a turn order change);
        // user bubbles are at most this fraction of the view so their alignment means something.
        private const double BubbleWidthFraction = 0.78;

        // A plain row is indented by this much so it lines up with an expander's header text.
        private const double ExpanderToggleWidth = 19d;

        /// <summary>
        /// The only scroll surface. Each bubble forwards its wheel events here, and the
        /// pinned-to-end state is read from its offsets.
        /// </summary>
        private readonly ScrollViewer _scroller;
        private readonly StackPanel _entries = new StackPanel { Margin = new Thickness(2, 2, 8, 2) };
        /// <summary>
        /// These are the user bubbles whose MaxWidth follows the viewport width. Trim removes an
        /// entry whenever its element leaves the panel, so a resize does not touch rows that are
        /// gone.
        /// </summary>
        private readonly List<FrameworkElement> _bubbles = new List<FrameworkElement>();
        /// <summary>
        /// This is the plain-text trail behind "Copy conversation". It holds only user, assistant
        /// and error text, so tool rows, thoughts and notes are never copied.
        /// </summary>
        private readonly List<string> _plain = new List<string>();
        // Raw entries behind the rows, so a font change can re-render everything these reference.
        private readonly List<TranscriptEntry> _retained = new List<TranscriptEntry>();
        // The row each retained entry was drawn into (its run's host for a tool row; null when it
        // drew none), so Trim lets an entry go with its row.
        private readonly Dictionary<TranscriptEntry, UIElement> _rowOf = new Dictionary<TranscriptEntry, UIElement>();
        // The tools in the current turn, each as its own group so a turn split by prose folds as
        // separate runs instead of one run that swallows the prose between them.
        private readonly List<ToolRun> _turnRuns = new List<ToolRun>();

        /// <summary>
        /// True while the view sits at, or within 8 pixels of, the bottom. New entries and drafts
        /// only auto-scroll while it is set.
        /// </summary>
        private bool _pinnedToEnd = true;
        /// <summary>
        /// Set only for the length of Rebuild, so that Add does not append entries to _retained
        /// again while it re-renders them.
        /// </summary>
        private bool _replaying;
        private readonly Button _toBottom = new Button
        {
            Content = "↓ Latest",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 20, 12),
            Padding = new Thickness(10, 3, 10, 3),
            Visibility = Visibility.Collapsed,
            ToolTip = "Back to the latest message",
        };

        // The run currently taking tool and thought rows. Prose closes it, so the next tool in
        // the same turn opens a new run; every run of the turn folds when the turn ends.
        private ToolRun _openRun;

        /// <summary>
        /// True once the "Claude" label has been drawn in the current turn. A new prompt, EndTurn
        /// or Rebuild resets it, so consecutive answers show the label only once.
        /// </summary>
        private bool _speakerNamed;

        /// <summary>
        /// A group of tool, result and thought rows. It shows them live until Fold swaps the row
        /// panel for an Expander with a one-line summary.
        /// </summary>
        private sealed class ToolRun
        {
            /// <summary>
            /// Host is the element placed in the transcript. It stays in the same slot while its
            /// content changes from raw rows to a folded expander.
            /// </summary>
            public StackPanel Host { get; } = new StackPanel();
            private readonly StackPanel _rows = new StackPanel();
            private int _tools;
            private int _thoughts;
            private int _failures;
            private bool _folded;
            // Ordered, distinct tool names, listed in the folded summary.
            private readonly List<string> _names = new List<string>();

            public ToolRun()
            {
                Host.Children.Add(_rows);
            }

            /// <summary>
            /// A null element adds nothing and counts nothing, so the summary totals match only the
            /// rows actually shown. A ToolResult adds a row but is counted only if it failed.
            /// </summary>
            public void Add(TranscriptEntry entry, UIElement element)
            {
                if (element == null) return;
                _rows.Children.Add(element);
                if (entry.Kind == TranscriptKind.ToolUse)
                {
                    _tools++;
                    // The name falls back to the entry text when there is no ToolName. Repeated
                    // names are listed once, so three Read calls give "3 tools · Read".
                    var name = entry.ToolName ?? entry.Text;
                    if (!string.IsNullOrEmpty(name) && !_names.Contains(name)) _names.Add(name);
                }
                if (entry.Kind == TranscriptKind.Thinking) _thoughts++;
                if (entry.IsFailure) _failures++;
            }

            /// <summary>
            /// Fold runs at most once. A run with neither tools nor thoughts, such as one holding
            /// only results, stays unfolded.
            /// </summary>
            public void Fold()
            {
                if (_folded || _tools + _thoughts == 0) return;
                _folded = true;
                // _rows is detached before it becomes the expander's Content, because a WPF
                // element can have only one logical parent.
                Host.Children.Remove(_rows);
                var summary = new TextBlock
                {
                    Text = Summary(),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = PanelFont.Small,
                    TextWrapping = TextWrapping.Wrap,
                };
                // Any failure in the run makes the summary red, fully opaque and open, so a failed
                // step is not hidden behind a fold.
                ApplyForeground(summary, _failures > 0);

                var expander = new Expander
                {
                    Header = summary,
                    Content = _rows,
                    Margin = new Thickness(0, 2, 0, 2),
                    Opacity = _failures > 0 ? 1 : 0.7,
                    IsExpanded = _failures > 0,
                };
                expander.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
                Host.Children.Add(expander);
            }

            private string Summary()
            {
                var parts = new List<string>();
                if (_tools > 0)
                {
                    var head = _tools + (_tools == 1 ? " tool" : " tools");
                    if (_names.Count > 0)
                    {
                        // At most four names are listed, and the rest are counted. Six distinct
                        // names give "A, B, C, D +2".
                        const int shown = 4;
                        var names = _names.Count <= shown
                            ? string.Join(", ", _names.ToArray())
                            : string.Join(", ", _names.GetRange(0, shown).ToArray()) + " +" + (_names.Count - shown);
                        head += " · " + names;
                    }
                    parts.Add(head);
                }
                if (_thoughts > 0) parts.Add(_thoughts + (_thoughts == 1 ? " thought" : " thoughts"));
                if (_failures > 0) parts.Add(_failures + " failed");
                // Example: 3 tools, 2 thoughts and 1 failure read as "⚙ 3 tools · Read, Edit · 2
                // thoughts · 1 failed".
                return "⚙ " + string.Join(" · ", parts.ToArray());
            }
        }

        public TranscriptView()
        {
            _scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _entries,
            };
            Content = BuildSurface();
            FontSize = PanelFont.Size;
            PanelFont.Changed += OnFontChanged;
            // The handler is removed on Unload so that the static PanelFont event does not keep a
            // closed view alive, and added back (once) when the view is loaded again, catching up
            // with a change made meanwhile.
            Unloaded += (s, e) => PanelFont.Changed -= OnFontChanged;
            Loaded += (s, e) =>
            {
                PanelFont.Changed -= OnFontChanged;
                PanelFont.Changed += OnFontChanged;
                if (FontSize != PanelFont.Size) OnFontChanged(this, EventArgs.Empty);
            };
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            FontSize = PanelFont.Size;
            Rebuild();
        }

        /// <summary>
        /// Scaling by FontSize alone resizes the label but leaves the message frames at the
        /// size they were measured at. Every bubble and row sizes from the text, so the honest
        /// reflow is to re-render what is already here.
        /// </summary>
        private void Rebuild()
        {
            // The list is snapshotted because replaying calls Add, and Add calls Trim, which can
            // remove items from _retained during the loop.
            var retained = _retained.ToArray();
            _entries.Children.Clear();
            // The draft is not retained, so a rebuild drops any message that is still streaming
            // until its next ShowDraft.
            _draft = null;
            _bubbles.Clear();
            _turnRuns.Clear();
            _plain.Clear();
            _openRun = null;
            _speakerNamed = false;
            // Every piece of per-turn state was reset above, so the replay rebuilds speaker
            // labels, runs and folds exactly as the live path built them.
            _replaying = true;
            try { foreach (var entry in retained) Add(entry); }
            finally { _replaying = false; }
            _scroller.ScrollToEnd();
        }

        // The bubble is a read-only TextBox so a message can be selected and copied, but its
        // default wheel handling captures the scroll when the text fits its own height -- which
        // made only short messages scrollable. The wheel keeps scrolling the conversation.
        private void ForwardWheel(object sender, MouseWheelEventArgs e)
        {
            // Handled is set before re-raising the event, so the bubble's own ScrollViewer never
            // acts on it, and an event that was already handled is not forwarded twice.
            if (e.Handled) return;
            e.Handled = true;
            _scroller.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender,
            });
        }

        /// <summary>
        /// Copy must not discard a selection. "Copy" copies what is highlighted when there is a
        /// selection and falls back to the whole message otherwise; "Copy conversation" is
        /// always the plain-text trail.
        /// </summary>
        private ContextMenu MessageMenu(Func<string> selected, Func<string> whole)
        {
            var menu = new ContextMenu();
            var copy = new MenuItem { Header = "Copy" };
            copy.Click += (s, e) =>
            {
                var text = selected();
                // An empty selection falls back to the whole message, so Copy always copies
                // something.
                MarkdownText.TrySetClipboard(string.IsNullOrEmpty(text) ? whole() : text);
            };
            menu.Items.Add(copy);

            var all = new MenuItem { Header = "Copy conversation" };
            all.Click += (s, e) => MarkdownText.TrySetClipboard(string.Join(Environment.NewLine + Environment.NewLine, _plain.ToArray()));
            menu.Items.Add(all);
            return menu;
        }

        public void Add(TranscriptEntry entry)
        {
            if (entry == null) return;
            // A draft is cleared before any real entry is drawn, so the finished message never
            // appears next to its own partial copy.
            ClearDraft();

            if (entry.Kind == TranscriptKind.User)
            {
                // A new prompt opens a new stretch of work.
                EndTurn();
                _speakerNamed = false;
            }

            if (IsToolRow(entry))
            {
                // A turn that splits on prose yields several runs, and EndTurn folds each of them.
                EnsureRun().Add(entry, Render(entry));
                _rowOf[entry] = _openRun.Host;
            }
            else
            {
                // Prose is the answer: it stays visible, and it closes the open run so the next
                // tool starts a new one below it.
                CloseRun();
                var rendered = Render(entry);
                if (rendered != null) _entries.Children.Add(rendered);
                _rowOf[entry] = rendered;
            }

            // Trim runs after Remember and the _retained append, so all three lists are cut back
            // in the same pass.
            Remember(entry);
            // Replay does this itself, in one pass, from _retained: repeating it here would add
            // every restored entry twice.
            if (!_replaying) _retained.Add(entry);
            Trim();

            // The turn ends when Claude does. TurnEnd folds the turn's tool rows into one
            // summary.
            if (entry.Kind == TranscriptKind.TurnEnd) EndTurn();

            if (_pinnedToEnd) _scroller.ScrollToEnd();
        }

        private void Remember(TranscriptEntry entry)
        {
            switch (entry.Kind)
            {
                case TranscriptKind.User: _plain.Add("You: " + entry.Text); break;
                case TranscriptKind.Assistant: _plain.Add("Claude: " + entry.Text); break;
                case TranscriptKind.Error: _plain.Add("Error: " + entry.Text); break;
            }
        }

        // A message that has started but not finished, shown as plain text and removed the
        // instant the next entry arrives.
        private TextBlock _draft;

        public void ShowDraft(string text)
        {
            // Null or empty text removes any draft that is showing instead of leaving an empty row
            // behind.
            if (string.IsNullOrEmpty(text)) { ClearDraft(); return; }
            if (_draft == null)
            {
                _draft = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = PanelFont.Size,
                    Opacity = 0.8,
                    Margin = new Thickness(0, 2, 0, 8),
                };
                _draft.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
                _entries.Children.Add(_draft);
            }
            _draft.Text = text;
            if (_pinnedToEnd) _scroller.ScrollToEnd();
        }

        public void ClearDraft()
        {
            if (_draft == null) return;
            _entries.Children.Remove(_draft);
            _draft = null;
        }

        /// <summary>
        /// Unlike Rebuild, Clear also re-pins the view to the bottom and forgets the retained
        /// history.
        /// </summary>
        public void Clear()
        {
            _entries.Children.Clear();
            _draft = null;
            _plain.Clear();
            _retained.Clear();
            _rowOf.Clear();
            _bubbles.Clear();
            _turnRuns.Clear();
            _openRun = null;
            _speakerNamed = false;
            _pinnedToEnd = true;
        }

        private static bool IsToolRow(TranscriptEntry entry)
        {
            return entry.Kind == TranscriptKind.ToolUse
                || entry.Kind == TranscriptKind.ToolResult
                || entry.Kind == TranscriptKind.Thinking;
        }

        private ToolRun EnsureRun()
        {
            if (_openRun != null) return _openRun;
            _openRun = new ToolRun();
            _turnRuns.Add(_openRun);
            _entries.Children.Add(_openRun.Host);
            return _openRun;
        }

        private void CloseRun()
        {
            _openRun = null;
        }

        /// <summary>
        /// The turn ended: close the stretch of work and fold every run it produced behind one
        /// summary -- what was done, not what it said. A run with nothing in it folds to
        /// nothing, so a turn that never reached a tool disturbs nothing.
        /// </summary>
        private void EndTurn()
        {
            CloseRun();
            foreach (var run in _turnRuns) run.Fold();
            _turnRuns.Clear();
            _speakerNamed = false;
        }

        private void Trim()
        {
            // No trim happens until the count exceeds 400. It then cuts to 300, counting drafts,
            // run hosts and prose alike.
            if (_entries.Children.Count <= MaxEntries) return;

            while (_entries.Children.Count > TrimTo)
            {
                var child = _entries.Children[0];
                _entries.Children.RemoveAt(0);
                var element = child as FrameworkElement;
                // An open run whose host is trimmed is still referenced by _openRun and _turnRuns,
                // so its later rows attach to a host that is no longer shown.
                if (element != null) _bubbles.Remove(element);
            }
            while (_plain.Count > MaxEntries) _plain.RemoveAt(0);
            // The retained entries are cut to the rows still shown (an entry that drew no row goes
            // with the rows before it), so a rebuild shows what is shown now.
            while (_retained.Count > 0)
            {
                var row = _rowOf[_retained[0]];
                if (row != null && _entries.Children.Contains(row)) break;
                _rowOf.Remove(_retained[0]);
                _retained.RemoveAt(0);
            }
        }

        // -- Navigation ------------------------------------------------------------

        private void ShowToBottom()
        {
            // The latest message can be below the viewport -- most often while a turn is still
            // drawing -- and stranding the reader far up a long conversation must be escapable.
            var visible = !_pinnedToEnd && _scroller.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_toBottom.Visibility != visible) _toBottom.Visibility = visible;
        }

        private void ApplyBubbleWidth()
        {
            // The viewport is 0 before the first layout, and bubbles keep their current width
            // until a real size is known.
            var viewport = _scroller.ViewportWidth;
            if (viewport <= 0) return;
            // This applies a 160-pixel floor: a 500-pixel viewport gives 390, while a 150-pixel
            // viewport still gives 160.
            var max = Math.Max(160, viewport * BubbleWidthFraction);
            foreach (var bubble in _bubbles) bubble.MaxWidth = max;
        }

        // -- Rendering: Claude Code's vocabulary, not a debug log ------------------

        private UIElement Render(TranscriptEntry entry)
        {
            switch (entry.Kind)
            {
                case TranscriptKind.User:
                    return UserBubble(entry.Text);
                case TranscriptKind.Assistant:
                    return AssistantMessage(entry.Text);
                case TranscriptKind.Thinking:
                    // A row in the run it belongs to; the run's summary counts the thoughts.
                    return Collapsed("Thought for a moment", entry.Text, true);
                case TranscriptKind.ToolUse:
                    return Collapsed("→ " + entry.Text, entry.Detail, false);
                case TranscriptKind.ToolResult:
                    return Collapsed((entry.IsFailure ? "✗ " : "↳ ") + entry.Text, entry.Detail, false, entry.IsFailure);
                case TranscriptKind.Error:
                    return Collapsed("⚠ " + entry.Text, entry.Detail, false, true);
                case TranscriptKind.Compaction:
                    return CompactionSummary(entry.Text, entry.Detail);
                case TranscriptKind.Note:
                    return Dim(entry.Text);
                case TranscriptKind.TurnEnd:
                    return Dim(entry.Text);
            }
            return null;
        }

        private UIElement UserBubble(string text)
        {
            // Read-only so the conversation is copyable -- a line of chat, a path, a message to
            // paste elsewhere -- without opening a terminal.
            var body = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
            };
            body.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            body.ContextMenu = MessageMenu(() => body.SelectedText, () => body.Text);
            body.PreviewMouseWheel += ForwardWheel;

            var bubble = new Border
            {
                Child = body,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 8, 0, 4),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            bubble.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ComboBoxBackgroundBrushKey);
            bubble.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ComboBoxBorderBrushKey);

            _bubbles.Add(bubble);
            // This uses the same formula as ApplyBubbleWidth, so a new bubble fits immediately
            // instead of waiting for the next width change.
            if (_scroller.ViewportWidth > 0) bubble.MaxWidth = Math.Max(160, _scroller.ViewportWidth * BubbleWidthFraction);
            return bubble;
        }

        /// <summary>
        /// Claude's answer reads with its own headings and spacing, full width rather than
        /// squeezed into a bubble.
        /// </summary>
        private UIElement AssistantMessage(string markdown)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
            if (!_speakerNamed)
            {
                _speakerNamed = true;
                var who = new TextBlock
                {
                    Text = "Claude",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = PanelFont.Small,
                    Opacity = 0.55,
                    Margin = new Thickness(0, 0, 0, 3),
                };
                who.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
                stack.Children.Add(who);
            }

            // Claude's markdown in one document, so a selection can run through paragraphs
            // instead of stepping between per-paragraph fields mid-sentence.
            var prose = new RichTextBox
            {
                Document = MarkdownText.BuildDocument(markdown, PanelFont.Size),
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                IsDocumentEnabled = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
            };
            prose.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            // Both scroll bars are disabled so the box grows to the full height of its document.
            // Scrolling is left to the outer list through ForwardWheel.
            ScrollViewer.SetHorizontalScrollBarVisibility(prose, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(prose, ScrollBarVisibility.Disabled);
            prose.ContextMenu = MessageMenu(
                () => prose.Selection != null ? prose.Selection.Text : null,
                () => markdown);
            prose.PreviewMouseWheel += ForwardWheel;
            stack.Children.Add(prose);
            return stack;
        }

        /// <summary>
        /// Compaction as a quiet breadcrumb whose summary is one click away, so the summary
        /// never fills the view during a long session.
        /// </summary>
        private UIElement CompactionSummary(string headline, string summary)
        {
            var header = new TextBlock
            {
                Text = "⤺ " + (string.IsNullOrWhiteSpace(headline) ? "Context compaction complete" : headline),
                TextWrapping = TextWrapping.Wrap,
                FontSize = PanelFont.Small,
                Opacity = 0.75,
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            var expander = new Expander
            {
                Header = header,
                Margin = new Thickness(0, 6, 0, 6),
                IsExpanded = false,
            };
            expander.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            if (!string.IsNullOrWhiteSpace(summary))
            {
                // Built on first expansion: the document is Claude's recap rendered once, not a
                // panel that exists whether or not anyone asked for it.
                expander.Expanded += (s, e) =>
                {
                    // The recap is built on the first expansion only, and later expansions reuse
                    // it.
                    if (expander.Content != null) return;
                    var prose = new RichTextBox
                    {
                        Document = MarkdownText.BuildDocument(summary, PanelFont.Small),
                        IsReadOnly = true,
                        IsReadOnlyCaretVisible = false,
                        IsDocumentEnabled = true,
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Padding = new Thickness(0),
                        Margin = new Thickness(12, 4, 0, 4),
                        MaxHeight = 420,
                    };
                    prose.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
                    ScrollViewer.SetHorizontalScrollBarVisibility(prose, ScrollBarVisibility.Disabled);
                    prose.ContextMenu = MessageMenu(
                        () => prose.Selection != null ? prose.Selection.Text : null,
                        () => summary);
                    expander.Content = prose;
                };
            }
            return expander;
        }

        private UIElement Dim(string text)
        {
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.55,
                FontSize = PanelFont.Small,
                Margin = new Thickness(0, 2, 0, 4),
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            return block;
        }

        private UIElement Collapsed(string summary, string detail, bool italic, bool failure = false)
        {
            // A row with no detail has nothing to expand. It is indented by the expander's toggle
            // width so its text lines up with the headers of rows that can expand.
            if (string.IsNullOrWhiteSpace(detail))
            {
                var plainBlock = new TextBlock
                {
                    Text = summary,
                    TextWrapping = TextWrapping.Wrap,
                    // A plain Claude Code row: mono, muted -- except a failure, which
                    // renders in red and unmuted.
                    Opacity = failure ? 1.0 : 0.75,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = PanelFont.Small,
                    Margin = new Thickness(ExpanderToggleWidth, 2, 0, 2),
                    FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                };
                ApplyForeground(plainBlock, failure);
                return plainBlock;
            }

            var header = new TextBlock
            {
                Text = summary,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = PanelFont.Small,
                FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            };
            ApplyForeground(header, failure);

            // A failure is the thing that needed doing, so it reads as one: open, red, and
            // unmuted.
            var expander = new Expander
            {
                Header = header,
                Margin = new Thickness(0, 2, 0, 2),
                Opacity = failure ? 1.0 : 0.85,
                IsExpanded = failure,
            };
            expander.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            // A failed row opens already expanded, so its detail is built right away rather than
            // on the first expansion.
            if (failure) expander.Content = DetailBox(detail);
            else expander.Expanded += (s, e) =>
            {
                // Detail is built only when the row is opened, not held on every row.
                if (expander.Content == null) expander.Content = DetailBox(detail);
            };
            return expander;
        }

        private TextBox DetailBox(string detail)
        {
            var box = new TextBox
            {
                Text = detail,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = PanelFont.Small,
                MaxHeight = 220,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(12, 4, 0, 4),
                Background = Brushes.Transparent,
            };
            box.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            return box;
        }

        private static void ApplyForeground(TextBlock block, bool failure)
        {
            // A failure reads red, not as a faded detail.
            if (failure)
            {
                block.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.StatusBarBuildingTextBrushKey);
                // The local value overrides the resource reference set just above, so failures
                // always show in IndianRed.
                block.Foreground = Brushes.IndianRed;
            }
            else
            {
                block.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            }
        }

        // -- Surface ---------------------------------------------------------------
        // One ScrollViewer over the whole list -- see the class comment for why there is no
        // virtualising panel here.

        private UIElement BuildSurface()
        {
            _scroller.ScrollChanged += (s, e) =>
            {
                // The pinned state is re-read only on scrolls made by the user or by ScrollToEnd.
                // A change caused by content growing is ignored, so new rows arriving do not unpin
                // the view.
                if (e.ExtentHeightChange == 0)
                    _pinnedToEnd = _scroller.VerticalOffset >= _scroller.ScrollableHeight - 8;
                ShowToBottom();
            };
            _scroller.SizeChanged += (s, e) =>
            {
                if (e.WidthChanged) ApplyBubbleWidth();
            };

            var menu = new ContextMenu();
            var copy = new MenuItem { Header = "Copy conversation" };
            copy.Click += (s, e) => MarkdownText.TrySetClipboard(string.Join(Environment.NewLine + Environment.NewLine, _plain.ToArray()));
            menu.Items.Add(copy);
            ContextMenu = menu;

            // Clicking the button pins the view again, so later entries keep following the end.
            _toBottom.Click += (s, e) => { _pinnedToEnd = true; _scroller.ScrollToEnd(); ShowToBottom(); };
            VsTheme.ThemeButton(_toBottom);

            var grid = new Grid();
            grid.Children.Add(_scroller);
            grid.Children.Add(_toBottom);
            return grid;
        }
    }
}
