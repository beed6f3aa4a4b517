/*
 * Builds the settings page in code as one scrolling stack of controls, and ties each control
 * either to a stored setting or to an event the host panel handles. Check boxes and radio buttons
 * write straight to PanelSettings when the user changes them. Review, Remote Control and the MCP
 * server buttons pass the choice on through ReviewSettings or through events. Refresh loads the
 * saved values under the _syncing flag, so those writes don't come back as saves. ShowMcpServers
 * and ShowRemoteControl fill the parts that depend on the running session. Text size follows
 * PanelFont in both directions, and the view listens to PanelFont only while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The options page, drawn inside the panel rather than under Tools without the panel on top.
    /// </summary>
    internal sealed class SettingsView : UserControl
    {
        /// <summary>
        /// Handed in by Refresh. When the session has none it is null: the review box is then
        /// disabled, and the toggle handler drops any write.
        /// </summary>
        private ReviewSettings _reviewSettings;
        // Set while controls are being written from the saved settings, so the handlers don't save
        // those writes back as changes.
        private bool _syncing;

        /// <summary>
        /// Raised by the Done button. The view does nothing else on Done; the subscriber decides
        /// what happens next.
        /// </summary>
        public event Action DoneClicked;
        /// <summary>
        /// Each MCP event carries the server name from the row whose button was pressed. Nothing is
        /// changed here; the subscriber does the work.
        /// </summary>
        public event Action<string> McpReconnectClicked;
        /// <summary>
        /// The bool is the row's disabled state when it was built, so true asks to enable the
        /// server and false asks to disable it.
        /// </summary>
        public event Action<string, bool> McpToggleClicked;
        public event Action<string> McpApproveClicked;
        /// <summary>
        /// Raised only after the new value has been saved to PanelSettings, so the subscriber can
        /// apply it to the running session.
        /// </summary>
        public event Action<bool> RemoteControlToggled;

        /// <summary>
        /// All three get the same GroupName from Radio, so WPF unticks the others when one is
        /// picked. Because of that, wiring only Checked catches every choice.
        /// </summary>
        private readonly RadioButton _filesAlways = Radio("Always");
        private readonly RadioButton _filesSolution = Radio("Only files in the open solution");
        private readonly RadioButton _filesNever = Radio("Never");
        private readonly CheckBox _markLines = Check("Mark the lines Claude changed",
            "A thin bar beside every line Claude changed this session, with the tool and the time. The marks are recorded either way; this only shows or hides them.");
        private readonly CheckBox _stream = Check("Stream replies as they're written",
            "Shows a reply while it is being written. Off, it appears when it is finished.");
        private readonly CheckBox _statusBar = Check("Show progress in Visual Studio's status bar",
            "Shows \"Claude: working\" and the current step at the bottom of Visual Studio during a turn, so it can be seen whatever window has focus.");
        private readonly CheckBox _review = Check("Review edits before they happen (show a diff)",
            "Shows Claude's proposed change in Visual Studio's diff viewer before you allow it. Needs a permission mode that asks: in Auto-accept edits or dontAsk, the CLI approves edits itself and the panel never gets to show anything.");
        private readonly CheckBox _remote = Check("Let the Claude app reach this session (Remote Control)",
            "Lists the session in Remote Control in the Claude app, so you can read the conversation and send prompts from a phone while Visual Studio keeps doing the work. Needs a claude.ai subscription login; the session disappears from the list when it ends.");
        /// <summary>
        /// Collapsed in the constructor. It is shown only once ShowRemoteControl gets a non-empty
        /// state.
        /// </summary>
        private readonly TextBlock _remoteState = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.65,
            Margin = new Thickness(20, 0, 0, 2),
        };
        /// <summary>
        /// Filled from PanelFont.Choices. SelectTextSize may add one more item when the current
        /// size isn't among them.
        /// </summary>
        private readonly ComboBox _textSize = new ComboBox { Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
        /// <summary>
        /// Hidden whenever ShowMcpServers gets a null or empty message.
        /// </summary>
        private readonly TextBlock _mcpMessage;
        /// <summary>
        /// Cleared and rebuilt on every ShowMcpServers call, so rows don't pile up across
        /// refreshes.
        /// </summary>
        private readonly StackPanel _mcpRows = new StackPanel();
        private readonly Button _done = new Button { Content = "Done", Padding = new Thickness(14, 2, 14, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0) };

        public SettingsView()
        {
            // Drawn without its own surface everything after it in the panel showed through a hole.
            SetResourceReference(BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundBrushKey);
            // Uses resource references rather than fixed brushes, so the colours follow a Visual
            // Studio theme change without rebuilding the page.
            SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            VsTheme.ThemeButton(_done);
            VsTheme.ThemeComboBox(_textSize);
            _mcpMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
            _mcpMessage.SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            _remoteState.SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            _remoteState.Visibility = Visibility.Collapsed;
            _remoteState.FontSize = PanelFont.Small;

            // Children are added in display order. The stack is wrapped in a ScrollViewer below,
            // so a short tool window can still scroll down to Done.
            var page = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
            page.Children.Add(Title("Settings"));
            page.Children.Add(Heading("Editor"));
            page.Children.Add(Label("Bring files Claude writes to the front"));
            page.Children.Add(_filesAlways);
            page.Children.Add(_filesSolution);
            page.Children.Add(_filesNever);
            page.Children.Add(Hint("\"Always\" includes plans, notes and scratch files outside the solution, which is useful for following along. Files open without taking focus from the panel."));
            page.Children.Add(_markLines);
            page.Children.Add(Heading("Session"));
            page.Children.Add(_stream);
            page.Children.Add(_statusBar);
            page.Children.Add(_review);
            page.Children.Add(_remote);
            page.Children.Add(_remoteState);
            page.Children.Add(Hint("Until you set this either way it follows Claude Code's own setting, so a session here behaves like the same session in a terminal. Ticking or unticking it applies to the running session and is remembered for the next one."));

            page.Children.Add(Heading("Licence"));
            page.Children.Add(new LicenceSettings());

            page.Children.Add(Heading("MCP servers"));
            page.Children.Add(_mcpMessage);
            page.Children.Add(_mcpRows);
            page.Children.Add(Hint("Enable and Disable last for this session. To add a server, use claude mcp add in a terminal, or the project's .mcp.json; it loads with the next session. /mcp in the prompt box lists the same servers.", false));

            page.Children.Add(Heading("Appearance"));
            page.Children.Add(Label("Text size"));
            page.Children.Add(_textSize);

            page.Children.Add(Heading("Versions"));
            page.Children.Add(Versions());

            page.Children.Add(_done);

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = page,
            };
            // Horizontal scrolling is disabled so the wrapping text blocks take the panel's width
            // instead of growing sideways.
            scroller.SetResourceReference(StyleProperty, Microsoft.VisualStudio.Shell.VsResourceKeys.ScrollViewerStyleKey);
            Content = scroller;

            // Each handler below checks _syncing, so the values Refresh writes into these controls
            // don't call the setters again.
            OnChosen(_filesAlways, () => PanelSettings.SetShowWrittenFiles(WrittenFilesPolicy.Always));
            OnChosen(_filesSolution, () => PanelSettings.SetShowWrittenFiles(WrittenFilesPolicy.SolutionOnly));
            OnChosen(_filesNever, () => PanelSettings.SetShowWrittenFiles(WrittenFilesPolicy.Never));

            OnToggled(_markLines, on => PanelSettings.SetMarkEditedLines(on));
            OnToggled(_stream, on => PanelSettings.SetStreamReplies(on));
            OnToggled(_statusBar, on => PanelSettings.SetStatusBarProgress(on));
            // Review goes through the session's ReviewSettings, not PanelSettings. If Refresh was
            // given null, the change is dropped.
            OnToggled(_review, on => { if (_reviewSettings != null) _reviewSettings.Set(on); });
            OnToggled(_remote, on =>
            {
                // Saved first so the choice is kept for the next session, then announced so the
                // running session can follow it.
                PanelSettings.SetRemoteControl(on);
                RemoteControlToggled?.Invoke(on);
            });

            foreach (var size in PanelFont.Choices)
            {
                _textSize.Items.Add(size);
            }
            // The type test skips a null SelectedItem. _syncing stops a selection made by
            // SelectTextSize from being fed back into PanelFont.Set.
            _textSize.SelectionChanged += (s, e) =>
            {
                if (!_syncing && _textSize.SelectedItem is double)
                {
                    PanelFont.Set((double)_textSize.SelectedItem);
                }
            };

            _done.Click += (s, e) => { if (DoneClicked != null) { DoneClicked(); } };
            // Removing before adding keeps a single subscription even if Loaded fires more than
            // once. Unloaded removes it, so the static event doesn't keep a closed view alive.
            Loaded += (s, e) =>
            {
                PanelFont.Changed -= OnFontChanged;
                PanelFont.Changed += OnFontChanged;
            };
            Unloaded += (s, e) =>
            {
                PanelFont.Changed -= OnFontChanged;
            };
        }

        /// <summary>
        /// Runs when the size is changed anywhere, this view included. _syncing stops the new
        /// selection from calling PanelFont.Set again and looping.
        /// </summary>
        private void OnFontChanged(object sender, EventArgs e)
        {
            _syncing = true;
            try
            {
                SelectTextSize();
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Shows this session's settings. Called each time the panel comes to this page rather than
        /// once when it is built.
        /// </summary>
        public void Refresh(ReviewSettings review, bool remoteControl)
        {
            // Stored before the flag is set, because the review toggle handler reads this field
            // later, outside Refresh.
            _reviewSettings = review;
            _syncing = true;
            try
            {
                var written = PanelSettings.ShowWrittenFiles;
                _filesAlways.IsChecked = written == WrittenFilesPolicy.Always;
                _filesSolution.IsChecked = written == WrittenFilesPolicy.SolutionOnly;
                _filesNever.IsChecked = written == WrittenFilesPolicy.Never;
                _markLines.IsChecked = PanelSettings.MarkEditedLines;
                _stream.IsChecked = PanelSettings.StreamReplies;
                _statusBar.IsChecked = PanelSettings.StatusBarProgress;
                _remote.IsChecked = remoteControl;
                // Without a ReviewSettings the box is greyed out and shown unticked.
                _review.IsEnabled = review != null;
                _review.IsChecked = review != null && review.RequireReview;
                SelectTextSize();
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>Shows the Remote Control state under its check box; hidden when empty.</summary>
        public void ShowRemoteControl(string state)
        {
            _remoteState.Text = state ?? "";
            _remoteState.Visibility = String.IsNullOrEmpty(state) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Lists the session's MCP servers, then the project's servers still waiting for approval.</summary>
        public void ShowMcpServers(IList<McpServerState> servers, IList<HeldBackServer> heldBack, ICollection<string> approved, string message)
        {
            // Every call replaces the whole section: message, session servers, then held-back
            // servers, in that order.
            _mcpMessage.Text = message ?? "";
            _mcpMessage.Visibility = String.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            _mcpRows.Children.Clear();
            if (servers != null)
            {
                foreach (var server in servers)
                {
                    _mcpRows.Children.Add(ServerRow(server));
                }
            }
            // Unlike servers, heldBack and approved are used without a null check, so the caller
            // must pass both, even if empty.
            foreach (var server in heldBack)
            {
                // A held-back server whose name is in approved gets no Approve button and reads as
                // starting with the next session.
                _mcpRows.Children.Add(HeldBackRow(server, approved.Contains(server.Name)));
            }
        }

        private UIElement ServerRow(McpServerState server)
        {
            // In-process servers get their text row but no buttons.
            var row = Row(server.Name, server.Describe(), server.Where());
            if (server.IsInProcess)
            {
                return row;
            }

            var buttons = Buttons(row);
            // Only the exact lowercase status "disabled" counts as disabled. Any other status gets
            // Reconnect and Disable.
            var disabled = server.Status == "disabled";
            if (!disabled)
            {
                buttons.Children.Add(SmallButton("Reconnect", "Reconnect " + server.Name, () => McpReconnectClicked?.Invoke(server.Name)));
            }
            // The button keeps the disabled value from when the row was built. The label only
            // changes when the next ShowMcpServers call redraws the list.
            buttons.Children.Add(SmallButton(disabled ? "Enable" : "Disable", (disabled ? "Enable " : "Disable ") + server.Name + " for this session",
                () => McpToggleClicked?.Invoke(server.Name, disabled)));
            return row;
        }

        private UIElement HeldBackRow(HeldBackServer server, bool approved)
        {
            var row = Row(server.Name,
                approved ? "approved, starts with the next session" : "not started: waiting for your approval",
                "the project's .mcp.json · runs " + server.Runs);
            // Once approved, the row has no button, so approving twice from this page isn't
            // possible until the list changes.
            if (!approved)
            {
                Buttons(row).Children.Add(SmallButton("Approve",
                    "Let " + server.Name + " run for this project from the next session, as the terminal would after asking. Recorded in .claude\\settings.local.json.",
                    () => McpApproveClicked?.Invoke(server.Name)));
            }
            return row;
        }

        /// <summary>
        /// Puts the bold name and its state on one wrapping line, with a smaller, faded line under
        /// it for the detail. The version rows reuse it too.
        /// </summary>
        private static StackPanel Row(string name, string state, string where)
        {
            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Inlines.Add(new Run(name) { FontWeight = FontWeights.SemiBold });
            title.Inlines.Add(new Run(" — " + state));
            title.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            row.Children.Add(title);
            var detail = new TextBlock { Text = where, TextWrapping = TextWrapping.Wrap, Opacity = 0.65, FontSize = PanelFont.Small };
            detail.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            row.Children.Add(detail);
            return row;
        }

        /// <summary>
        /// Adds a wrapping button strip under the row's text and returns it, so callers add the
        /// buttons after the text.
        /// </summary>
        private static WrapPanel Buttons(StackPanel row)
        {
            var buttons = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            row.Children.Add(buttons);
            return buttons;
        }

        private static Button SmallButton(string text, string tooltip, Action click)
        {
            var button = new Button { Content = text, ToolTip = tooltip, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 6, 0) };
            VsTheme.ThemeButton(button);
            // Each button runs only the action it was built with, which captures its own server.
            button.Click += (s, e) => click();
            return button;
        }

        private void OnToggled(CheckBox box, Action<bool> apply)
        {
            // One handler serves both Checked and Unchecked. It reads IsChecked instead of
            // checking which event fired, and an indeterminate (null) state counts as off.
            var handler = new RoutedEventHandler((s, e) => { if (!_syncing) { apply(box.IsChecked == true); } });
            box.Checked += handler;
            box.Unchecked += handler;
        }

        private void OnChosen(RadioButton radio, Action apply)
        {
            // Unchecked isn't handled: leaving one radio always means another in the group was
            // checked, and that one does the saving.
            radio.Checked += (s, e) => { if (!_syncing) { apply(); } };
        }

        // Selects the current text size, adding it to the choices when it isn't one of them.
        private void SelectTextSize()
        {
            // Matches with a tolerance of 0.01 rather than ==, because sizes are doubles. For
            // example, a stored 12.999 selects a 13 entry, since the difference is 0.001.
            object selected = null;
            foreach (double size in _textSize.Items)
            {
                if (Math.Abs(size - PanelFont.Size) < 0.01)
                {
                    selected = size;
                    break;
                }
            }
            if (selected == null)
            {
                // A size that matches no choice is added at the end of the list and selected. It
                // stays in the list for the life of the view.
                _textSize.Items.Add(PanelFont.Size);
                selected = PanelFont.Size;
            }
            _textSize.SelectedItem = selected;
        }

        private static RadioButton Radio(string text)
        {
            // Every radio made here joins the same "WrittenFiles" group, so this helper suits only
            // that one set of choices.
            var radio = new RadioButton { Content = Wrapping(text), GroupName = "WrittenFiles", Margin = new Thickness(0, 2, 0, 2) };
            radio.SetResourceReference(StyleProperty, Microsoft.VisualStudio.Shell.VsResourceKeys.ThemedDialogRadioButtonStyleKey);
            radio.SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return radio;
        }

        private static CheckBox Check(string text, string tooltip)
        {
            var box = new CheckBox { Content = Wrapping(text), ToolTip = tooltip, Margin = new Thickness(0, 6, 0, 2) };
            box.SetResourceReference(StyleProperty, Microsoft.VisualStudio.Shell.VsResourceKeys.ThemedDialogCheckBoxStyleKey);
            box.SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return box;
        }

        private static TextBlock Wrapping(string text)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        }

        private static TextBlock Title(string text)
        {
            // Sized from PanelFont.Size when the page is built, so the title doesn't follow later
            // text size changes. Hint, Row and Versions read PanelFont.Small the same way.
            var block = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = PanelFont.Size * 1.25, Margin = new Thickness(0, 0, 0, 4) };
            block.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return block;
        }

        private static UIElement Versions()
        {
            // The four rows reuse Row, which puts each version where an MCP row would show its
            // state.
            var panel = new StackPanel
            {
                Children =
                {
                    Row("Wheelhouse extension", VersionInfo.Extension, "This .vsix, in Visual Studio."),
                    Row("MCP server", VersionInfo.Server, "%LOCALAPPDATA%\\Programs\\vs-claude-mcp — installed by the extension, and updated when it changes."),
                    Row("Bridge protocol", VersionInfo.Protocol, "What the server and the extension must agree on to talk in process."),
                    Row("Visual Studio", VersionInfo.VisualStudio, "The IDE this panel is running in."),
                },
            };

            var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            var report = new Button
            {
                Content = "Report an issue",
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 0, 6, 4),
                ToolTip = "Opens the report form on https://issues.example/ with these versions filled in.",
            };
            VsTheme.ThemeButton(report);
            // Opens VersionInfo.ReportIssueUrl through LicenceView.Open. The tooltip text plays no
            // part in what is opened.
            report.Click += (s, e) => LicenceView.Open(VersionInfo.ReportIssueUrl);
            buttons.Children.Add(report);

            var copy = new Button { Content = "Copy versions", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4) };
            VsTheme.ThemeButton(copy);
            // Copies VersionInfo.Summary, not the rows shown above, so what is pasted depends on
            // how that summary is built.
            copy.Click += (s, e) => MarkdownText.TrySetClipboard(VersionInfo.Summary);
            buttons.Children.Add(copy);

            panel.Children.Add(buttons);
            return panel;
        }

        private static TextBlock Heading(string text)
        {
            var block = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) };
            block.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return block;
        }

        private static TextBlock Label(string text)
        {
            var block = new TextBlock { Text = text, Margin = new Thickness(0, 2, 0, 2) };
            block.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return block;
        }

        /// <summary>
        /// Indented 20 by default so a hint sits under the control it explains. The MCP hint passes
        /// false to line up with its section instead.
        /// </summary>
        private static TextBlock Hint(string text, bool indent = true)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.65, FontSize = PanelFont.Small };
            block.Margin = new Thickness(indent ? 20 : 0, 2, 0, 4);
            block.SetResourceReference(TextBlock.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return block;
        }
    }
}
