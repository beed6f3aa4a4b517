/*
 * Shows a collapsed WPF strip that becomes visible on Start, after which a 140 ms dispatcher timer
 * calls Render to advance a dot spinner and rewrite the label with the current activity text and
 * the time since Start. Describe can change the text at any time, but it only redraws while
 * running. Stop halts the timer and hides the strip, and IsRunning makes repeated Start or Stop
 * calls no-ops. Font size follows the shared PanelFont setting, and colors come from Visual Studio
 * environment brushes through resource references, so they follow theme changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// A strip that animates while a turn is running, so the panel reads as busy instead
    /// of frozen.
    ///
    /// It keeps animating rather than waiting for content. The clock shows how long it has
    /// been going, which is what tells you whether to interrupt.
    /// </summary>
    internal sealed class ActivityIndicator : UserControl
    {
        /// <summary>
        /// The fourth frame repeats the second, so the dot moves back and forth instead of jumping
        /// from the right end to the left.
        /// </summary>
        private static readonly string[] Frames = { "•\u2009·\u2009·", "·\u2009•\u2009·", "·\u2009·\u2009•", "·\u2009•\u2009·" };

        private readonly TextBlock _spinner = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        };

        private readonly TextBlock _label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        private readonly TextBlock _hint = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Opacity = 0.55,
            FontSize = PanelFont.Small,
            Text = "Esc to interrupt",
        };

        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher thread that created it, so Render can set the
        /// TextBlocks directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(140),
        };

        private DateTime _startedUtc;
        private int _frame;
        /// <summary>
        /// Null or empty makes Render show "Working"; Start clears it so a previous turn's text
        /// does not carry over.
        /// </summary>
        private string _activity;

        public ActivityIndicator()
        {
            Visibility = Visibility.Collapsed;

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(_spinner);
            row.Children.Add(_label);
            row.Children.Add(_hint);

            var border = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 4, 0, 6),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                Child = row,
            };
            border.SetResourceReference(BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxBackgroundBrushKey);
            border.SetResourceReference(BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxBorderBrushKey);

            foreach (var text in new[] { _spinner, _label, _hint })
            {
                text.SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            }

            _timer.Tick += (s, e) => Render();

            FontSize = PanelFont.Size;
            PanelFont.Changed += OnFontChanged;
            // The static font event would otherwise hold this control alive; a control loaded
            // again subscribes again (once) and catches up with a change made meanwhile.
            Unloaded += (s, e) => PanelFont.Changed -= OnFontChanged;
            Loaded += (s, e) =>
            {
                // Removing before adding keeps exactly one subscription even if Loaded fires twice
                // without an Unloaded in between.
                PanelFont.Changed -= OnFontChanged;
                PanelFont.Changed += OnFontChanged;
                if (FontSize != PanelFont.Size) OnFontChanged(this, EventArgs.Empty);
            };

            Content = border;
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            FontSize = PanelFont.Size;
            _hint.FontSize = PanelFont.Small;
        }

        public bool IsRunning { get; private set; }

        public void Start()
        {
            // A second Start returns here, so the clock is not restarted in the middle of a turn.
            if (IsRunning)
            {
                return;
            }

            IsRunning = true;
            _startedUtc = DateTime.UtcNow;
            _frame = 0;
            _activity = null;
            Visibility = Visibility.Visible;
            // Drawing now shows the first frame and "0s" without waiting for the first 140 ms
            // tick.
            Render();
            _timer.Start();
        }

        /// <summary>
        /// What is happening right now.
        /// </summary>
        public void Describe(string activity)
        {
            // Stored even when idle, but Start resets it to null, so a Describe made before Start
            // is lost.
            _activity = activity;
            if (IsRunning)
            {
                Render();
            }
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            // The label keeps its last text while hidden; the next Start redraws it before showing
            // anything.
            IsRunning = false;
            _timer.Stop();
            Visibility = Visibility.Collapsed;
        }

        private void Render()
        {
            // The counter only grows, and the modulo maps it onto the four frames: 0, 1, 2, 3, 0,
            // and so on.
            _spinner.Text = Frames[_frame++ % Frames.Length];
            var elapsed = DateTime.UtcNow - _startedUtc;
            // With no activity and 75 seconds elapsed, this reads "Working — 1m 15s".
            _label.Text = (string.IsNullOrEmpty(_activity) ? "Working" : _activity) + " — " + Format(elapsed);
        }

        /// <summary>Short timings, because this sits next to every run.</summary>
        private static string Format(TimeSpan elapsed)
        {
            if (elapsed.TotalSeconds < 60)
            {
                // The value is truncated, so 59.9 seconds shows as "59s".
                return ((int)elapsed.TotalSeconds) + "s";
            }

            // At 125 seconds, minutes is 2 and seconds is 5, giving "2m 05s".
            var minutes = (int)elapsed.TotalMinutes;
            var seconds = elapsed.Seconds;
            if (minutes < 60)
            {
                return minutes + "m " + seconds.ToString("00") + "s";
            }

            // Past an hour the seconds are dropped, so 3725 seconds shows as "1h 02m".
            return ((int)elapsed.TotalHours) + "h " + elapsed.Minutes.ToString("00") + "m";
        }
    }
}
