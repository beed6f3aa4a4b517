/*
 * A WPF panel that hosts the Claude session view above a collapsible list of recent journal
 * activity. Bind supplies the journal and a callback that describes the bridge. After that a
 * two-second timer calls Refresh, which updates the expander's tooltip on every tick but redraws
 * the list only when the journal's sequence number has moved. The solution, tool, review and diff
 * properties pass straight through to the hosted session control.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
    internal sealed class BridgeStatusControl : UserControl, IDisposable
    {
        private readonly ListBox _activity = new ListBox();
        private readonly Expander _activityExpander = new Expander
        {
            IsExpanded = false,
            Margin = new Thickness(0, 4, 0, 0)
        };
        private readonly Border _sessionHost = new Border();
        private readonly ClaudeSessionControl _session = new ClaudeSessionControl();
        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher of the thread that built the control, so
        /// Refresh can touch the list directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private EventJournal _journal;
        private Func<string> _describeBridge;
        /// <summary>
        /// The last journal sequence drawn. It starts at 0, so a journal still at 0 draws nothing.
        /// </summary>
        private long _lastSeq;

        public BridgeStatusControl()
        {
            var grid = new Grid { Margin = new Thickness(8) };
            // The star row gives the session view all the leftover height; the auto row fits the
            // expander.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Theme from the host: the panel sits beside the editor, whatever the
            // user's theme is.
            SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            SetResourceReference(ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            _sessionHost.Child = _session;
            Grid.SetRow(_sessionHost, 0);
            _sessionHost.Margin = new Thickness(0, 0, 0, 4);
            grid.Children.Add(_sessionHost);

            // A fixed height, so a long activity list cannot squeeze the session view when the
            // expander opens.
            _activity.Height = 110;
            _activityExpander.Header = "Visual Studio activity";
            _activityExpander.Content = _activity;
            _activityExpander.SetResourceReference(ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            Grid.SetRow(_activityExpander, 1);
            grid.Children.Add(_activityExpander);

            Content = grid;
            // A placeholder until Bind's first Refresh replaces it with the bridge description.
            _activityExpander.ToolTip = "Bridge not started.";
            _timer.Tick += (s, e) => Refresh();
        }

        internal Func<string> SolutionDirectory { get => _session.SolutionDirectory; set => _session.SolutionDirectory = value; }
        internal Func<string> SolutionName { get => _session.SolutionName; set => _session.SolutionName = value; }
        internal ToolRegistry Tools { get => _session.Tools; set => _session.Tools = value; }
        internal ReviewSettings Review { get => _session.Review; set => _session.Review = value; }
        internal DiffTools Diff { get => _session.Diff; set => _session.Diff = value; }

        public void Dispose()
        {
            // Stopping the timer first means no Refresh runs against a disposed session.
            try { _timer.Stop(); } catch { /* ignore */ }
            try { _session.Dispose(); } catch { /* ignore */ }
        }

        /// <summary>
        /// Refresh runs at once, so the panel doesn't sit empty for the first two seconds; a second
        /// call replaces the journal and callback.
        /// </summary>
        public void Bind(EventJournal journal, Func<string> describeBridge)
        {
            _journal = journal;
            _describeBridge = describeBridge;
            Refresh();
            _timer.Start();
        }

        private void Refresh()
        {
            try
            {
                if (_describeBridge != null)
                    _activityExpander.ToolTip = _describeBridge();
                if (_journal == null)
                    return;

                long seq = _journal.CurrentSeq;
                if (seq == _lastSeq)
                    return;
                _lastSeq = seq;

                // Asks for at most 30 events from seq - 30, clamped at zero: seq 45 starts at 15,
                // seq 12 starts at 0.
                var recent = _journal.Since(Math.Max(0, seq - 30), null, 30,
                    out _, out _, out _);
                _activity.Items.Clear();
                // Shown in reverse of the order Since returns them, each as local time HH:mm:ss,
                // then category and summary.
                foreach (var e in recent.AsEnumerable().Reverse())
                    _activity.Items.Add(e.TimestampUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture)
                        + "  [" + e.Category + "] " + e.Summary);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("status window refresh failed: " + ex.Message);
                // Any failure stops the timer, so the panel stays frozen until Bind starts it
                // again.
                _timer.Stop();
            }
        }

    }
}
