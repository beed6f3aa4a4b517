/*
 * Offers an autocomplete popup over a WPF prompt TextBox for slash commands and agent mentions.
 * SlashCommand and AgentOption are turned into PaletteItem rows, and CommandPalette holds the full
 * list given to SetItems. Each Update call finds the token around the caret, keeps the items that
 * match it, and shows them in a themed popup above the prompt. While the popup is open, HandleKey
 * moves the selection. Accepting a row with Tab, Return or a mouse click replaces the token range
 * recorded by the last Update with the row's Insertion, so Update has to run before any accept.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix {
    internal sealed class SlashCommand {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ArgumentHint { get; set; }
        // Text that replaces the typed /word in the prompt. Commands that take an argument
        // leave a trailing space so the user can keep typing it.
        public string Insertion { get { return "/" + Name + (string.IsNullOrEmpty(ArgumentHint) ? "" : " "); } }

        /// <summary>
        /// Label carries the "/" while Name stays bare, because matching compares the typed text,
        /// which never includes the trigger, against Name and against Label minus its first
        /// character.
        /// </summary>
        public PaletteItem ToPaletteItem() {
            return new PaletteItem {
                Name = Name,
                Label = "/" + Name,
                Hint = ArgumentHint,
                Description = Description,
                Insertion = Insertion,
            };
        }
    }

    internal sealed class AgentOption {
        public string Name { get; set; }
        public string Description { get; set; }

        public PaletteItem ToPaletteItem() {
            // For example, Name "reviewer" gives the Label "@agent-reviewer" and the Insertion
            // "@agent-reviewer ". Agent insertions always end in a space.
            string mention = "@agent-" + Name;
            return new PaletteItem { Name = Name, Label = mention, Description = Description, Insertion = mention + " " };
        }
    }

    internal sealed class PaletteItem {
        public string Name { get; set; }            // match key (no trigger)
        public string Label { get; set; }           // displayed, includes trigger
        public string Hint { get; set; }            // argument hint
        public string Description { get; set; }
        public string Insertion { get; set; }       // replaces the partial word in the prompt
    }

    // An autocomplete palette for slash commands and @agents as you type: "/" commands only at
    // the very start of the prompt, "@" anywhere. Items are whatever SetItems was given.
    internal sealed class CommandPalette {
        private readonly TextBox _prompt;
        private readonly char _trigger;
        private readonly bool _anywhere;
        /// <summary>
        /// With StaysOpen false, a click outside the popup closes it. PlacementMode.Top makes the
        /// list open upward from the prompt.
        /// </summary>
        private readonly Popup _popup = new Popup {
            Placement = PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None,
        };
        private readonly ListBox _list = new ListBox { MaxHeight = 260, BorderThickness = new Thickness(0) };
        private readonly List<PaletteItem> _all = new List<PaletteItem>();
        /// <summary>
        /// These hold the token range found by the last Update: _start is the trigger's index and
        /// _end is exclusive. A value of -1 means there is no token, and AcceptSelected then does
        /// nothing.
        /// </summary>
        private int _start = -1, _end = -1;

        public CommandPalette(TextBox prompt, char trigger, bool anywhere) {
            _prompt = prompt;
            _trigger = trigger;
            _anywhere = anywhere;

            var frame = new Border {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(1),
                Child = _list,
            };
            frame.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ComboBoxBorderBrushKey);
            frame.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ComboBoxBackgroundBrushKey);
            _list.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ComboBoxBackgroundBrushKey);
            _list.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            // A click accepts whichever row the ListBox has just selected.
            _list.MouseLeftButtonUp += (s, e) => AcceptSelected();

            _popup.Child = frame;
            _popup.PlacementTarget = prompt;
        }

        public bool IsOpen { get { return _popup.IsOpen; } }

        public void SetItems(IEnumerable<PaletteItem> items) {
            _all.Clear();
            if (items != null) _all.AddRange(items);
            // Records how many items were loaded for this trigger character.
            BridgeLog.Write("palette: " + _all.Count + " '" + _trigger + "' item(s) offered by this session.");
        }

        public void Close() { _popup.IsOpen = false; }

        // Reads the token around the caret and repositions or closes the popup.
        public void Update(string text, int caret) {
            // FindWord writes straight into the fields, so a failed lookup also resets the stored
            // range to -1.
            if (_all.Count == 0 || !FindWord(text, caret, out _start, out _end)) {
                Close();
                return;
            }
            // The text between the trigger and the token's end, with the trigger left out. For
            // example, "/rev" with the caret at 4 gives start 0, end 4 and typed "rev".
            string typed = text.Substring(_start + 1, _end - _start - 1).Trim();

            var matches = new List<PaletteItem>();
            // Prefix matches come first and substring-only matches after, each in SetItems order.
            // The second pass skips prefix matches, so no item is listed twice. An empty typed
            // string matches every item in the first pass.
            foreach (PaletteItem item in _all) if (StartsWith(item, typed)) matches.Add(item);
            foreach (PaletteItem item in _all) if (!StartsWith(item, typed) && Contains(item, typed)) matches.Add(item);

            if (matches.Count == 0) { Close(); return; }

            _list.Items.Clear();
            foreach (PaletteItem item in matches) _list.Items.Add(Row(item));
            _list.SelectedIndex = 0;
            // The popup is as wide as the prompt, but never narrower than 320.
            _popup.Width = System.Math.Max(320, _prompt.ActualWidth);
            _popup.IsOpen = true;
        }

        // The word the caret is in, as character range: the trigger at the very start of the
        // prompt for "/", a whitespace-delimited word beginning with the trigger anywhere for "@"
        // (never counting emails).
        private bool FindWord(string text, int caret, out int start, out int end) {
            start = end = -1;
            if (string.IsNullOrEmpty(text)) return false;
            // A caret outside the text is treated as if it sat at the end.
            if (caret < 0 || caret > text.Length) caret = text.Length;

            if (!_anywhere) {
                if (text[0] != _trigger) return false;
                int space = text.IndexOf(' ');
                // For "/", the token runs up to the first space. A caret exactly on that space
                // still counts, but one past it closes the palette. For example, in "/review 12"
                // the space is at 7, so a caret at 10 returns false.
                if (space >= 0 && caret > space) return false;          // arguments: palette's done
                start = 0;
                end = space < 0 ? text.Length : space;
                return true;
            }

            // Scans back to the nearest whitespace, so the word must start with the trigger.
            // "me@x" fails because begin lands on 'm'. For example, "hi @ag" with the caret at 6
            // gives begin 3 and finish 6.
            int begin = caret;
            while (begin > 0 && !char.IsWhiteSpace(text[begin - 1])) begin--;
            // begin equals text.Length when the caret sits at the end, right after whitespace.
            if (begin >= text.Length || text[begin] != _trigger) return false;
            int finish = caret;
            while (finish < text.Length && !char.IsWhiteSpace(text[finish])) finish++;
            start = begin;
            end = finish;
            return true;
        }

        private static bool StartsWith(PaletteItem item, string typed) {
            return item.Name.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase)
                || item.Label.Substring(1).StartsWith(typed, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(PaletteItem item, string typed) {
            // Starting the Label search at index 1 keeps the trigger character from being matched.
            return item.Name.IndexOf(typed, System.StringComparison.OrdinalIgnoreCase) >= 0
                || item.Label.IndexOf(typed, 1, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True when the key was consumed.
        public bool HandleKey(KeyEventArgs e) {
            // While the popup is closed, every key falls through to the TextBox.
            if (!_popup.IsOpen) return false;
            switch (e.Key) {
                case Key.Down: Move(1); return true;
                case Key.Up: Move(-1); return true;
                case Key.Tab:
                case Key.Return: AcceptSelected(); return true;
                case Key.Escape: Close(); return true;
                default: return false;
            }
        }

        private void Move(int delta) {
            if (_list.Items.Count == 0) return;
            int next = _list.SelectedIndex + delta;
            // Selection wraps around: Up from the first row goes to the last row, and Down from
            // the last row goes to the first.
            if (next < 0) next = _list.Items.Count - 1;
            if (next >= _list.Items.Count) next = 0;
            _list.SelectedIndex = next;
            _list.ScrollIntoView(_list.Items[next]);
        }

        private void AcceptSelected() {
            var row = _list.SelectedItem as ListBoxItem;
            var item = row == null ? null : row.Tag as PaletteItem;
            // The popup closes before the text is edited. The range checks guard against the
            // prompt having changed since the last Update.
            Close();
            string text = _prompt.Text ?? "";
            if (item == null || _start < 0 || _end > text.Length || _start > _end) return;
            // When the insertion ends with a space, swallow the word boundary the token
            // already had so there's exactly one space, never two.
            int end = _end;
            // For example, "/rev x" with the caret at 4 gives the range 0..4. The insertion
            // "/review " then absorbs the space at 4, which gives "/review x" with the caret at 8.
            if (item.Insertion.EndsWith(" ", System.StringComparison.Ordinal) && end < text.Length && text[end] == ' ') end++;
            _prompt.Text = text.Substring(0, _start) + item.Insertion + text.Substring(end);
            // The caret lands right after the inserted text, so the user keeps typing from there.
            _prompt.CaretIndex = _start + item.Insertion.Length;
            _prompt.Focus();
        }

        private ListBoxItem Row(PaletteItem item) {
            var name = new TextBlock {
                Text = item.Label,
                FontWeight = FontWeights.SemiBold,
                FontSize = PanelFont.Size,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var hint = new TextBlock {
                Text = item.Hint ?? "",
                Opacity = 0.6,
                FontSize = PanelFont.Small,
                FontStyle = FontStyles.Italic,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(name);
            head.Children.Add(hint);
            var desc = new TextBlock {
                Text = item.Description ?? "",
                Opacity = 0.75,
                FontSize = PanelFont.Small,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var stack = new StackPanel { Margin = new Thickness(2, 1, 2, 1) };
            stack.Children.Add(head);
            // The description line is added only when there is text for it, although all three
            // blocks still get the theme brush below.
            if (!string.IsNullOrEmpty(item.Description)) stack.Children.Add(desc);
            foreach (var tb in new[] { name, hint, desc }) {
                tb.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            }
            // Tag carries the PaletteItem that AcceptSelected reads back from the selected row.
            return new ListBoxItem { Content = stack, Tag = item, Padding = new Thickness(6, 3, 6, 3) };
        }
    }
}
