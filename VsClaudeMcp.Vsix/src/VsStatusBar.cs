using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The status bar's Claude panel: a spinner and the tool Claude has called while
    /// one is running, on VS's own <see cref="IVsStatusbar"/>.
    ///
    /// <para>The caller is a pipe thread, and <see cref="IVsStatusbar"/> is UI-thread
    /// affine. Every call switches first, and -- deliberately -- DISCARDS the
    /// JoinableTask: the pipe read loop must not wait out a main-thread stall.</para>
    /// </summary>
    internal sealed class VsStatusBar
    {
        private readonly JoinableTaskFactory _jtf;

        /// <summary>The animation icon, passed to IVsStatusbar.Animation.</summary>
        private object _icon = (short)0;

        // The main thread's state only, read and written on it.
        private bool _animating;
        private string _lastText;
        private int _requests;
        private bool _frozenReported;

        public VsStatusBar(JoinableTaskFactory jtf)
        {
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
        }

        /// <summary>What Claude is busy doing -- a tool's name. The newest order wins.</summary>
        public void Busy(string what)
        {
            // Each call takes a ticket; only the newest Busy or Idle acts, older queued ones quit.
            var ticket = Interlocked.Increment(ref _requests);

            _jtf.RunAsync(async () =>
            {
                await _jtf.SwitchToMainThreadAsync();

                if (!(await AsyncServiceProvider.GlobalProvider.GetServiceAsync(
                        typeof(SVsStatusbar)) is IVsStatusbar bar))
                {
                    // No status bar service: the request is dropped silently.
                    return;
                }

                // Read NOW, not when the task was queued: a call waiting behind another
                // may find a newer order already here.
                if (ticket != Volatile.Read(ref _requests)) return;

                try
                {
                    if (!PanelSettings.StatusBarProgress)
                    {
                        // Turning it off AFTER turning it on must take back what it
                        // showed.
                        await ClearOursAsync(bar);
                        return;
                    }

                    // Frozen by something else is not ours to break. Report it once,
                    // then stand down.
                    bar.IsFrozen(out var frozen);
                    // IsFrozen reports through an out int; nonzero means frozen.
                    if (frozen != 0)
                    {
                        // Logged only on the first frozen call, until a call finds it unfrozen
                        // again.
                        if (!_frozenReported)
                        {
                            BridgeLog.Write("status bar: frozen by something else; not showing progress until it is released.");
                        }
                        _frozenReported = true;
                        return;
                    }
                    // Reset so a later freeze is reported again.
                    _frozenReported = false;

                    var text = "Claude: " + (string.Equals(what, "working", StringComparison.Ordinal)
                        ? "working…"
                        : what);

                    bar.SetText(text);
                    _lastText = text;

                    // Starts the animation only once; repeated Busy calls just change the text.
                    if (!_animating)
                    {
                        // 1 starts the animation; ClearOursAsync stops it with 0.
                        bar.Animation(1, ref _icon);
                        _animating = true;
                    }
                }
                catch (Exception e)
                {
                    BridgeLog.Write("status bar: could not show progress: " + e.Message);
                }
            }).Task.Forget();
        }

        /// <summary>The answer has been delivered; put the bar back as it was.</summary>
        public void Idle()
        {
            // Shares the ticket counter with Busy, so a later Busy cancels this clear and vice
            // versa.
            var ticket = Interlocked.Increment(ref _requests);

            _jtf.RunAsync(async () =>
            {
                await _jtf.SwitchToMainThreadAsync();

                if (!(await AsyncServiceProvider.GlobalProvider.GetServiceAsync(
                        typeof(SVsStatusbar)) is IVsStatusbar bar))
                {
                    return;
                }

                if (ticket != Volatile.Read(ref _requests)) return;

                try { await ClearOursAsync(bar); }
                catch (Exception e) { BridgeLog.Write("status bar: could not clear progress: " + e.Message); }
            }).Task.Forget();
        }

        /// <summary>
        /// Main thread. Stops the animation this panel started and, when the bar still
        /// shows our own text, clears it. Text someone else wrote since is left
        /// exactly as found.
        /// </summary>
        private async Task ClearOursAsync(IVsStatusbar bar)
        {
            // Callers are already on the main thread; the switch keeps this true for any other
            // caller.
            await _jtf.SwitchToMainThreadAsync();

            if (_animating)
            {
                bar.Animation(0, ref _icon);
                _animating = false;
            }

            // Nothing of ours is shown, so the text is not touched.
            if (_lastText == null) return;

            bar.GetText(out var current);
            if (string.Equals(current, _lastText, StringComparison.Ordinal))
            {
                bar.Clear();

                // Checked rather than trusted, and a miss is reported, because a
                // stranded "Claude: …" reads as a product bug.
                bar.GetText(out var after);
                if (string.Equals(after, _lastText, StringComparison.Ordinal))
                {
                    bar.SetText(string.Empty);
                    BridgeLog.Write("status bar: Clear() left '" + _lastText + "' showing; blanked it instead.");
                }
            }
            else
            {
                // Someone else has written since; leave it in place.
                BridgeLog.Write("status bar: left it alone; it reads '" + current + "', not our '" + _lastText + "'.");
            }

            // Cleared in both branches, so a later clear never compares against stale text.
            _lastText = null;
        }
    }
}
