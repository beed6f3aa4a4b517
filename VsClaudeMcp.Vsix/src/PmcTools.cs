/*
 * Runs commands in Visual Studio's Package Manager Console for tool calls and returns each outcome
 * as a JSON string rather than throwing. RunAsync passes a raw command to ExecuteAsync, while
 * AddMigrationAsync first inspects the project's Entity Framework references and builds an
 * Add-Migration command. ExecuteAsync holds a one-slot semaphore, opens the console window and
 * reaches its IPowerConsoleService members by reflection. It then waits for the PowerShell host,
 * notes how long the text buffer already is, invokes Execute, and waits for ExecuteEnd or a
 * deadline. The text after that mark becomes the output, and errors come from the console's red
 * and yellow spans or, failing that, from text patterns. Console objects are touched only on the
 * UI thread, and the code moves to the thread pool whenever it delays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;
using Task = System.Threading.Tasks.Task;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Package Manager Console commands, executed by driving the console itself.
    ///
    /// The console's tool window pane implements IPowerConsoleService; its
    /// Execute() runs a command in the real console, ExecuteEnd reports that
    /// it has finished, and the console's text buffer holds its output.
    /// </summary>
    internal sealed class PmcTools
    {
        // NuGetConsole.Implementation.PackageManagerConsoleToolWindow
        static readonly Guid PmcToolWindow = new Guid("0AD07096-BBA9-4900-A651-0598D26F6D24");

        /// <summary>
        /// Upper bound on the output text returned. CleanOutput keeps the tail, so 15000 characters
        /// of output come back as the last 12000 with Truncated set.
        /// </summary>
        const int MaxOutputChars = 12000;

        readonly DTE2 _dte;
        /// <summary>
        /// Used to hop onto the UI thread before any console, window or buffer object is touched.
        /// </summary>
        readonly JoinableTaskFactory _jtf;
        readonly Microsoft.VisualStudio.Shell.IAsyncServiceProvider _services;
        /// <summary>
        /// Supplies the editor adapter service that turns the console's legacy text view into a WPF
        /// view whose buffer can be read.
        /// </summary>
        readonly IComponentModel _componentModel;
        /// <summary>
        /// Resolves a project name given by the caller into a name and a project file path for the
        /// migration tool.
        /// </summary>
        readonly ProjectTools _projects;

        // One console command at a time.
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Each dependency is required. The constructor rejects null, so the methods below use
        /// these fields without checking them.
        /// </summary>
        public PmcTools(
            DTE2 dte,
            JoinableTaskFactory jtf,
            Microsoft.VisualStudio.Shell.IAsyncServiceProvider services,
            IComponentModel componentModel,
            ProjectTools projects)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _componentModel = componentModel ?? throw new ArgumentNullException(nameof(componentModel));
            _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        }

        // ===== tool implementations ======================================
        //
        // Tools return JSON rather than throwing.

        public async Task<string> RunAsync(string argumentsJson, CancellationToken ct)
        {
            // Malformed JSON gives an empty dictionary, so a bad payload ends up as the "command
            // is required" failure below.
            Dictionary<string, string> args = ReadArgs(argumentsJson);
            string command = JsonScanner.Get(args, "command");
            // The default is 120 seconds, held to 5..600: for example 2 becomes 5 and 1000 becomes
            // 600.
            int timeoutSeconds = Clamp(JsonScanner.GetInt(args, "timeout_seconds", 120), 5, 600);

            if (string.IsNullOrWhiteSpace(command))
                return Failure("command is required.");

            // Surrounding whitespace is trimmed so that CleanOutput can recognise the echoed
            // command at the start of the output.
            PmcResult r = await ExecuteAsync(command.Trim(), timeoutSeconds, ct);

            // With includeSuccess true, WriteResult writes success from PmcResult.Succeeded and
            // the timeout note. Finish then adds the process fields and closes the object.
            JsonWriter w = new JsonWriter().BeginObject();
            WriteResult(w, r, includeSuccess: true);
            return Finish(w);
        }

        /// <summary>
        /// Runs one command end to end and reports everything in a PmcResult. Only
        /// OperationCanceledException escapes; every other failure becomes result.Error. The same
        /// timeout bounds both the wait for the gate and the command itself.
        /// </summary>
        async Task<PmcResult> ExecuteAsync(string command, int timeoutSeconds, CancellationToken ct)
        {
            PmcResult result = new PmcResult { Command = command };
            // The stopwatch starts before the gate wait, so DurationMs includes time spent queued
            // behind another command.
            Stopwatch sw = Stopwatch.StartNew();

            // Two commands' output must never interleave.
            if (!await _gate.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), ct))
            {
                // The gate was not acquired here, so this return sits outside the try whose
                // finally releases it. Releasing a slot that was never taken would break the
                // one-at-a-time rule.
                result.Error = "Another Package Manager Console command from this server is still running.";
                return result;
            }

            try
            {
                try
                {
                    // Opening the tool window and calling into the console pane both require the
                    // UI thread.
                    await _jtf.SwitchToMainThreadAsync(ct);

                    // A null pane means the window could not be found, created or asked for its
                    // view.
                    object powerConsole = await OpenConsoleAsync(ct);
                    if (powerConsole == null)
                    {
                        result.Error = "The Package Manager Console could not be opened.";
                        return result;
                    }
                    // The interface is matched by its full name, so the console's assembly is
                    // never referenced directly.
                    Type host = FindInterface(powerConsole, "NuGetConsole.IPowerConsoleService");
                    MethodInfo execute = host?.GetMethod("Execute");
                    EventInfo executeEnd = host?.GetEvent("ExecuteEnd");
                    // Both members are required: Execute starts the command, and ExecuteEnd is the
                    // only signal that it has finished.
                    if (execute == null || executeEnd == null)
                    {
                        result.Error = "This version of the Package Manager Console does not expose IPowerConsoleService.Execute / ExecuteEnd, so commands cannot be run and observed from here.";
                        return result;
                    }

                    // One deadline covers both the host wait and the command. If the host takes 30
                    // of 120 seconds, the command gets the remaining 90.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                    if (!await WaitForHostAsync(powerConsole, deadline, ct))
                    {
                        result.Error = "The Package Manager Console's PowerShell host did not finish loading within " + timeoutSeconds + "s.";
                        return result;
                    }

                    // Whatever the console already holds is older than the
                    // command; only what follows it is this command's output.
                    await _jtf.SwitchToMainThreadAsync(ct);
                    // A null buffer still lets the command run, but the output stays empty and no
                    // start mark is taken.
                    ITextBuffer buffer = ConsoleBuffer(powerConsole);
                    int from = 0;
                    if (buffer != null)
                    {
                        // The text returned is discarded. The call only waits for earlier output,
                        // such as a startup banner, to stop growing, so that none of it is counted
                        // as this command's output.
                        await ReadSettledAsync(buffer, 0, ct);
                        await _jtf.SwitchToMainThreadAsync(ct);
                        // Marks where this command's output begins. If the buffer already held 800
                        // characters, output is read from position 800.
                        from = buffer.CurrentSnapshot.Length;
                    }

                    // The console raises a span's own colour as it writes
                    // it, so colour is the record of what was an error.
                    ColouredOutput colours = ColouredOutput.Attach(powerConsole, from);

                    try
                    {
                        // RunContinuationsAsynchronously keeps TrySetResult, called from the
                        // console's event, from running the rest of this method inline on the
                        // thread that raised ExecuteEnd.
                        TaskCompletionSource<bool> finished =
                            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // TrySetResult means that a second ExecuteEnd after the first is ignored
                        // and does not throw.
                        EventHandler onEnd = (s, e) => finished.TrySetResult(true);

                        // The handler is attached before Execute, so an end that is raised
                        // immediately cannot be missed.
                        executeEnd.AddEventHandler(powerConsole, onEnd);
                        try
                        {
                            object accepted;
                            try
                            {
                                // Execute receives the command and null as its second argument.
                                // Reflection wraps anything the console throws in
                                // TargetInvocationException, so that exception is unwrapped below
                                // for its message.
                                accepted = execute.Invoke(powerConsole, new object[] { command, null });
                            }
                            catch (TargetInvocationException tie)
                            {
                                result.Error = "The console refused the command: " +
                                               (tie.InnerException?.Message ?? tie.Message);
                                return result;
                            }
                            // Only a bool false counts as refusal. A null or non-bool return is
                            // taken as accepted.
                            if (accepted is bool && !(bool)accepted)
                            {
                                result.Error = "The console did not accept the command -- it is probably still running another one (the user's, perhaps). Try again when it is idle.";
                                return result;
                            }

                            // Started records that the console took the command. Succeeded
                            // requires it, so errors returned before this point can never read as
                            // success.
                            result.Started = true;

                            // This is the time left before the shared deadline, with a floor of
                            // one second. If the host wait used nearly all of it, the command
                            // still gets a second to finish.
                            TimeSpan wait = deadline - DateTime.UtcNow;
                            if (wait < TimeSpan.FromSeconds(1))
                                wait = TimeSpan.FromSeconds(1);

                            // WhenAny returns whichever task finishes first. When the delay ends
                            // because ct is cancelled, WhenAny still returns rather than throws.
                            Task done = await Task.WhenAny(
                                finished.Task,
                                Task.Delay(wait, ct));

                            // Comparing with the completion source tells an ExecuteEnd apart from
                            // the delay elapsing.
                            result.Completed = ReferenceEquals(done, finished.Task);
                            // A command that has not ended keeps running in
                            // the console; its output so far is still read.
                            result.TimedOut = !result.Completed;
                        }
                        finally
                        {
                            // CancellationToken.None is used so that the handler is removed even
                            // after cancellation; otherwise each call would leave a handler
                            // attached to the console.
                            await _jtf.SwitchToMainThreadAsync(CancellationToken.None);
                            // Removal goes through the same EventInfo and delegate instance that
                            // were added.
                            executeEnd.RemoveEventHandler(powerConsole, onEnd);
                        }

                        if (buffer != null)
                        {
                            // This reads from the start mark once the buffer stops growing. After
                            // a timeout it is the output written so far.
                            string text = await ReadSettledAsync(buffer, from, ct);
                            // Truncated is a field, passed as out so that CleanOutput can set it
                            // directly on the result.
                            result.Output = CleanOutput(text, command, out result.Truncated);
                        }
                    }
                    finally
                    {
                        // Detach runs in a finally block on the UI thread with
                        // CancellationToken.None. The colour handler therefore comes off on every
                        // path, including exceptions and cancellation.
                        if (colours != null)
                        {
                            await _jtf.SwitchToMainThreadAsync(CancellationToken.None);
                            colours.Detach();
                        }
                    }

                    // When the colour hook was attached, its lists are used even if they are
                    // empty, and the text patterns are not consulted. Colour is treated as the
                    // authority whenever it is available.
                    if (colours != null)
                    {
                        result.ErrorLines = colours.ErrorLines;
                        result.WarningLines = colours.WarningLines;
                        result.ErrorSource = "console-colour";
                    }
                    else
                    {
                        // Without a colour hook, errors are found by matching the cleaned output
                        // against ErrorPatterns.
                        result.ErrorLines = ErrorLinesIn(result.Output);
                        result.ErrorSource = "output-text";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than turned into an Error, so it reaches the
                    // caller. The outer finally still releases the gate.
                    throw;
                }
                catch (Exception ex)
                {
                    // The full exception, including its stack, goes to the log, while the caller
                    // gets only its message.
                    BridgeLog.Write("pmc: '" + command + "' failed: " + ex);
                    result.Error = "Running the command failed: " + ex.Message;
                }
            }
            finally
            {
                // Taken in the finally block so that failed and cancelled paths also report how
                // long they ran.
                result.DurationMs = (int)sw.ElapsedMilliseconds;
                // Released exactly once for each successful WaitAsync, because this try is entered
                // only after the gate was acquired.
                _gate.Release();
            }

            return result;
        }

        // Captures the colour of everything the console writes from `from`
        // onwards, via its NewColorSpan event. Red text is an error, yellow
        // text a warning.
        private sealed class ColouredOutput
        {
            /// <summary>
            /// The object whose NewColorSpan event was hooked: either the pane's WPF console or the
            /// object it wraps.
            /// </summary>
            private readonly object _console;
            private readonly EventInfo _event;
            private readonly Delegate _handler;
            /// <summary>
            /// Buffer position at which this command's output began. Spans that start earlier are
            /// ignored.
            /// </summary>
            private readonly int _from;
            /// <summary>
            /// Accumulated red text. Each builder is locked on every append and every read.
            /// </summary>
            private readonly StringBuilder _errors = new StringBuilder();
            private readonly StringBuilder _warnings = new StringBuilder();

            /// <summary>
            /// Creates a delegate of the event's own handler type over the private OnSpan method.
            /// If the signatures do not match, CreateDelegate throws, and Attach's catch turns that
            /// into null. The handler is attached immediately, so recording starts as soon as the
            /// object exists.
            /// </summary>
            private ColouredOutput(object console, EventInfo evt, int from)
            {
                _console = console;
                _event = evt;
                _from = from;
                _handler = Delegate.CreateDelegate(
                    evt.EventHandlerType, this,
                    typeof(ColouredOutput).GetMethod("OnSpan",
                        BindingFlags.Instance | BindingFlags.NonPublic));
                evt.AddEventHandler(console, _handler);
            }

            /// <summary>
            /// Must be called on the UI thread. It returns null when no NewColorSpan event is found
            /// or when reflection fails, and ExecuteAsync takes null as the cue to fall back on
            /// text patterns.
            /// </summary>
            public static ColouredOutput Attach(object pane, int from)
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Attach));
                try
                {
                    // Either the pane's WPF console or the console it wraps
                    // raises NewColorSpan; take whichever has the event.
                    FieldInfo wpfConsoleField = pane.GetType().GetField("_wpfConsole",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    // If the field is missing, console is null. Both NewColorSpanOf and
                    // FieldInHierarchy return null for a null target, so both lookups fail and
                    // Attach returns null.
                    object console = wpfConsoleField?.GetValue(pane);

                    EventInfo evt = NewColorSpanOf(console);
                    if (evt == null)
                    {
                        // The wrapped console is looked for in a field that may be declared on a
                        // base type.
                        console = FieldInHierarchy(console, "_impl");
                        evt = NewColorSpanOf(console);
                    }
                    if (evt == null)
                    {
                        BridgeLog.Write("pmc: the console raises no NewColorSpan; errors will be found by their wording");
                        return null;
                    }
                    return new ColouredOutput(console, evt, from);
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("pmc: could not watch the console's colours: " + ex.Message);
                    return null;
                }
            }

            private static EventInfo NewColorSpanOf(object console)
            {
                // Non-public events are included, since the event need not be part of the
                // console's public surface.
                return console?.GetType().GetEvent("NewColorSpan",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            // The field may be declared on a base type.
            private static object FieldInHierarchy(object target, string name)
            {
                // DeclaredOnly is used at each level while walking BaseType, because GetField on a
                // derived type does not return private fields declared on its base types.
                for (Type t = target?.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic |
                                                   BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null)
                        return f.GetValue(target);
                }
                return null;
            }

            /// <summary>
            /// Must be called on the UI thread. Errors are swallowed because Detach runs in a
            /// finally block, where an exception would replace the command's result.
            /// </summary>
            public void Detach()
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Detach));
                try { _event.RemoveEventHandler(_console, _handler); }
                catch { }
            }

            // Any failure here is swallowed so it never reaches the console.
            private void OnSpan(object sender, EventArgs e)
            {
                try
                {
                    // The event arguments are expected to carry an Arg property holding a span and
                    // two nullable colours. Anything else yields null and the span is skipped.
                    Tuple<SnapshotSpan, Color?, Color?> arg = e?.GetType().GetProperty("Arg")?.GetValue(e)
                        as Tuple<SnapshotSpan, Color?, Color?>;
                    if (arg == null)
                        return;
                    // Earlier output is excluded by position: with a start mark of 800, a span
                    // starting at 790 is ignored.
                    if (arg.Item1.Start.Position < _from)
                        return;

                    // Red beats yellow, and either colour slot may carry it. Spans in neither
                    // colour are not kept.
                    StringBuilder sink = IsRed(arg.Item3) || IsRed(arg.Item2) ? _errors
                                       : IsYellow(arg.Item3) || IsYellow(arg.Item2) ? _warnings
                                       : null;
                    if (sink == null)
                        return;
                    string text = arg.Item1.GetText();
                    // Each sink is locked separately, matching the locks in LinesOf.
                    lock (sink) { sink.Append(text); }
                }
                catch { }
            }

            private static bool IsRed(Color? c)
            {
                // Pure reds of any strength of at least half qualify: (255,0,0) and (139,0,0)
                // match, but (255,0,1) does not.
                return c.HasValue && c.Value.R >= 128 && c.Value.G == 0 && c.Value.B == 0;
            }

            private static bool IsYellow(Color? c)
            {
                // (255,255,0) matches, and so does (255,165,0) because green is at least 128;
                // (255,100,0) does not.
                return c.HasValue && c.Value.R >= 128 && c.Value.G >= 128 && c.Value.B == 0;
            }

            /// <summary>
            /// Each read rebuilds the list from all the text gathered so far.
            /// </summary>
            public List<string> ErrorLines => LinesOf(_errors);
            public List<string> WarningLines => LinesOf(_warnings);

            /// <summary>
            /// Spans are concatenated with nothing between them, so pieces of one line join up:
            /// "Error: " followed by "x\r\n" gives "Error: x". Line endings are normalised, blank
            /// lines are dropped, and at most 40 lines are kept.
            /// </summary>
            private static List<string> LinesOf(StringBuilder text)
            {
                string s;
                lock (text) { s = text.ToString(); }
                return s.Replace("\r\n", "\n").Split('\n')
                        .Select(l => l.TrimEnd())
                        .Where(l => l.Trim().Length > 0)
                        .Take(40)
                        .ToList();
            }
        }

        // Polls the pane until its PowerShell host reports itself
        // initialized, or the deadline passes.
        private async Task<bool> WaitForHostAsync(object pane, DateTime deadline, CancellationToken ct)
        {
            // Both members are looked up once and either may be missing. A missing IsLoaded leaves
            // loaded true, and a missing initialisation method counts as initialised.
            MethodInfo initialized = pane.GetType().GetMethod(
                "IsHostSuccessfullyInitialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo isLoaded = pane.GetType().GetProperty(
                "IsLoaded", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            while (true)
            {
                // Both members are read on the UI thread.
                await _jtf.SwitchToMainThreadAsync(ct);

                bool loaded = true;
                bool host = false;
                try
                {
                    // If reading IsLoaded throws, loaded keeps its default of true.
                    if (isLoaded != null)
                        loaded = (bool)isLoaded.GetValue(pane);
                }
                catch { }
                if (loaded)
                {
                    try
                    {
                        // Host readiness is asked only once the pane is loaded. An exception
                        // counts as not ready, and the loop polls again.
                        host = initialized == null || (bool)initialized.Invoke(pane, null);
                    }
                    catch
                    {
                        host = false;
                    }
                }
                if (loaded && host)
                    return true;

                // Checked after the readiness test, so a host that is ready exactly at the
                // deadline is still accepted.
                if (DateTime.UtcNow >= deadline)
                    return false;

                // The 250 ms pause happens off the UI thread so that the IDE stays responsive. A
                // 120-second deadline allows about 480 polls.
                await TaskScheduler.Default;
                await Task.Delay(250, ct);
            }
        }

        /// <summary>
        /// Returns the console pane object, creating the tool window if needed, or null when any
        /// step fails.
        /// </summary>
        private async Task<object> OpenConsoleAsync(CancellationToken ct)
        {
            await _jtf.SwitchToMainThreadAsync(ct);

            // The service call may resume on another thread, hence the switch back before the
            // shell is used.
            object shell = await _services.GetServiceAsync(typeof(SVsUIShell));
            IVsUIShell uiShell = shell as IVsUIShell;
            await _jtf.SwitchToMainThreadAsync(ct);
            if (uiShell == null)
                return null;

            Guid id = PmcToolWindow;
            IVsWindowFrame frame;
            // FTW_fForceCreate creates the window if it does not exist yet. A failing HRESULT or a
            // null frame gives null.
            if (uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref id, out frame) != VSConstants.S_OK ||
                frame == null)
                return null;

            // Shown without activation, so the user's focus stays where it is.
            try { frame.ShowNoActivate(); } catch { }

            object pane;
            // The frame's DocView is the pane object on which IPowerConsoleService, IsLoaded and
            // VsTextView are later sought.
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out pane) != VSConstants.S_OK)
                return null;
            return pane;
        }

        // ---- console text -----------------------------------------------------

        // The console's text buffer, reached through the pane's VsTextView.
        private ITextBuffer ConsoleBuffer(object pane)
        {
            // Must be called on the UI thread. Any reflection or adapter failure is logged and
            // gives null, which leaves the command to run without output capture.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ConsoleBuffer));
            try
            {
                // The text view is read through a property found by reflection, whether it is
                // public or not.
                PropertyInfo vsTextView = pane.GetType().GetProperty(
                    "VsTextView", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                IVsTextView view = vsTextView?.GetValue(pane) as IVsTextView;
                if (view == null)
                    return null;

                // The adapter service maps the legacy IVsTextView to its WPF text view, whose
                // TextBuffer holds the console's text.
                IVsEditorAdaptersFactoryService adapters = _componentModel.GetService<IVsEditorAdaptersFactoryService>();
                return adapters?.GetWpfTextView(view)?.TextBuffer;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("pmc: could not reach the console's text: " + ex.Message);
                return null;
            }
        }

        // Waits until the buffer has stopped growing for 400 ms (or 5 s have
        // passed) and returns its text from `from` on.
        private async Task<string> ReadSettledAsync(ITextBuffer buffer, int from, CancellationToken ct)
        {
            // Starting at -1 makes the first pass always record the length, so the method never
            // returns before about 400 ms of stillness have been seen.
            int last = -1;
            DateTime changedAt = DateTime.UtcNow;
            // A hard cap of five seconds. Output that keeps growing every 100 ms is returned as it
            // stands after about five seconds.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                await _jtf.SwitchToMainThreadAsync(ct);
                ITextSnapshot snapshot = buffer.CurrentSnapshot;
                // Any change in length restarts the 400 ms quiet period.
                if (snapshot.Length != last)
                {
                    last = snapshot.Length;
                    changedAt = DateTime.UtcNow;
                }
                else if ((DateTime.UtcNow - changedAt).TotalMilliseconds >= 400 ||
                         DateTime.UtcNow >= giveUp)
                {
                    // If the buffer has become shorter than from, the start is clamped, giving an
                    // empty string instead of an out-of-range exception.
                    int start = Math.Min(from, snapshot.Length);
                    return snapshot.GetText(start, snapshot.Length - start);
                }

                // Polls every 100 ms, pausing off the UI thread.
                await TaskScheduler.Default;
                await Task.Delay(100, ct);
            }
        }

        // Drops the echoed command line and the trailing blank lines and
        // prompts; keeps the last MaxOutputChars characters.
        private static string CleanOutput(string text, string command, out bool truncated)
        {
            // Line endings are normalised first so that the line tests below see bare "\n".
            truncated = false;
            text = (text ?? "").Replace("\r\n", "\n");
            List<string> lines = text.Split('\n').ToList();

            // The first line is dropped only if it ends with the exact command. "PM> Get-Package"
            // is removed for the command "Get-Package".
            if (lines.Count > 0 && lines[0].TrimEnd().EndsWith(command, StringComparison.Ordinal))
                lines.RemoveAt(0);

            // Trailing blank lines and bare prompts are stripped from the end. A line like "PM> x"
            // is kept, as are blanks in the middle of the output.
            while (lines.Count > 0 &&
                   (lines[lines.Count - 1].Trim().Length == 0 ||
                    Regex.IsMatch(lines[lines.Count - 1], @"^\s*PM>\s*$")))
                lines.RemoveAt(lines.Count - 1);

            string output = string.Join("\n", lines);
            // Keeps the end of the text: 15000 characters become the substring starting at index
            // 3000.
            if (output.Length > MaxOutputChars)
            {
                output = output.Substring(output.Length - MaxOutputChars);
                truncated = true;
            }
            return output;
        }

        // ---- generation backends ----------------------------------------------

        private sealed class EfInfo
        {
            /// <summary>
            /// The first EF Core version found. An empty string still counts as present.
            /// </summary>
            public string EfCoreVersion;
            public string Ef6Version;
            public string Flavor = "none"; // EFCore | EF6 | none
            /// <summary>
            /// Full paths of .edmx files found anywhere under the project folder, minus the
            /// excluded folders.
            /// </summary>
            public List<string> EdmxFiles = new List<string>();
        }

        // What the project contains and references: .edmx files outside
        // build and package folders, PackageReferences, and packages.config.
        private static EfInfo EfFlavor(string projectFile)
        {
            // Every step swallows its own failures, so a project that cannot be read simply yields
            // fewer findings and possibly the "none" flavour.
            EfInfo info = new EfInfo();
            string dir = Path.GetDirectoryName(projectFile);

            try
            {
                // A recursive scan. An exception part way through, such as a denied folder, ends
                // the scan quietly and keeps what was found so far.
                foreach (string e in Directory.EnumerateFiles(dir, "*.edmx", SearchOption.AllDirectories))
                {
                    string low = e.ToLowerInvariant();
                    // The lowercased path is tested for backslash-delimited folder names, so this
                    // relies on Windows-style separators.
                    if (low.Contains(@"\bin\") || low.Contains(@"\obj\") || low.Contains(@"\packages\") || low.Contains(@"\node_modules\"))
                        continue;
                    info.EdmxFiles.Add(e);
                }
            }
            catch { }

            try
            {
                XmlDocument doc = new XmlDocument();
                // PackageReference elements are matched by tag name in any namespace, and the
                // first version seen wins through ??. A missing Version attribute gives an empty
                // string, which still sets the flavour.
                doc.Load(projectFile);
                foreach (XmlElement node in doc.GetElementsByTagName("PackageReference"))
                {
                    string include = node.GetAttribute("Include");
                    string version = node.GetAttribute("Version");
                    // A prefix match, so packages such as Microsoft.EntityFrameworkCore.SqlServer
                    // or .Tools all count as EF Core.
                    if (include.StartsWith("Microsoft.EntityFrameworkCore", StringComparison.OrdinalIgnoreCase))
                        info.EfCoreVersion = info.EfCoreVersion ?? version;
                    else if (string.Equals(include, "EntityFramework", StringComparison.OrdinalIgnoreCase))
                        info.Ef6Version = info.Ef6Version ?? version;
                }
            }
            catch { }

            // packages.config is looked for only beside the project file and supplies only an EF6
            // version.
            string packages = Path.Combine(dir, "packages.config");
            if (File.Exists(packages))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(packages);
                    foreach (XmlElement node in doc.GetElementsByTagName("package"))
                    {
                        if (string.Equals(node.GetAttribute("id"), "EntityFramework", StringComparison.OrdinalIgnoreCase))
                            info.Ef6Version = info.Ef6Version ?? node.GetAttribute("version");
                    }
                }
                catch { }
            }

            // EF Core wins when a project references both.
            if (info.EfCoreVersion != null)
                info.Flavor = "EFCore";
            else if (info.Ef6Version != null)
                info.Flavor = "EF6";

            return info;
        }

        private static void WriteEf(JsonWriter w, EfInfo ef)
        {
            // Writes a nested "ef" object describing the flavour, the .edmx files and both
            // versions.
            w.Name("ef").BeginObject()
             .Prop("flavor", ef.Flavor)
             .Prop("hasEdmx", ef.EdmxFiles.Count > 0)
             .Name("edmxFiles").BeginArray();
            foreach (string e in ef.EdmxFiles) w.Value(e);
            w.EndArray().Prop("efCoreVersion", ef.EfCoreVersion).Prop("ef6Version", ef.Ef6Version).EndObject();
        }

        private static string EfFailure(string message, EfInfo ef, string project)
        {
            // A failure response that carries the EF findings, so the caller can see why the
            // project was refused.
            JsonWriter w = new JsonWriter().BeginObject().Prop("error", message).Prop("success", false);
            WriteEf(w, ef);
            w.Prop("project", project);
            return Finish(w);
        }

        // ---- ef_add_migration_pmc ---------------------------------------------

        public async Task<string> AddMigrationAsync(string argumentsJson, CancellationToken ct)
        {
            // Validates the arguments, resolves the project, checks its EF setup, runs
            // Add-Migration, and then decides success from the console's errors together with the
            // files that appeared.
            Dictionary<string, string> args = ReadArgs(argumentsJson);
            // Trimmed turns blank values into null and strips surrounding quotes, so "'Init'" and
            // "Init" are the same name.
            string name = Trimmed(JsonScanner.Get(args, "name"));
            string projectName = Trimmed(JsonScanner.Get(args, "project"));
            string startupName = Trimmed(JsonScanner.Get(args, "startup_project"));
            string context = Trimmed(JsonScanner.Get(args, "context"));
            string outputDir = Trimmed(JsonScanner.Get(args, "output_dir"));
            int timeout = Clamp(JsonScanner.GetInt(args, "timeout_seconds", 120), 5, 600);

            if (projectName == null)
                return Failure("project is required (the project containing your DbContext / Migrations folder).");
            if (name == null)
                return Failure("name is required for ef_add_migration_pmc");

            // A failure from the project lookup is returned as it stands.
            ProjectTools.ProjectLookup lookup = await _projects.FindProjectAsync(projectName, ct);
            if (lookup.FailureJson != null)
                return lookup.FailureJson;
            if (lookup.File == null)
                return Failure("Could not find the project file for " + projectName + ".");

            EfInfo ef = EfFlavor(lookup.File);
            // EDMX projects are refused before the flavour check, even when they reference Entity
            // Framework.
            if (ef.EdmxFiles.Count > 0)
            {
                string found = string.Join(", ", ef.EdmxFiles);
                return EfFailure(
                    "EDMX model detected in project '" + lookup.Name + "'; ef_add_migration_pmc is Code-First only. " +
                    "Found: " + found,
                    ef, lookup.Name);
            }
            if (ef.Flavor == "none")
                return EfFailure(
                    "Project '" + lookup.Name + "' does not reference Entity Framework (no " +
                    "Microsoft.EntityFrameworkCore.* or EntityFramework package found).",
                    ef, lookup.Name);

            // Relative paths are resolved against the project folder, so the
            // project's own Migrations folder is the default target.
            string projectDir = Path.GetDirectoryName(lookup.File);
            // For example, null gives <projectDir>\Migrations, "Data\Migrations" gives
            // <projectDir>\Data\Migrations, and a rooted path is used as given.
            string migrationsDir = outputDir == null
                ? Path.Combine(projectDir, "Migrations")
                : (Path.IsPathRooted(outputDir) ? outputDir : Path.Combine(projectDir, outputDir));

            // Without a startup project, the target project also acts as the startup project.
            string startup = startupName ?? lookup.Name;

            // Every value is quoted, so names containing spaces or dashes pass as single
            // arguments.
            List<string> parts = new List<string>
            {
                "Add-Migration", Quote(name),
                "-Project", Quote(lookup.Name),
                "-StartupProject", Quote(startup)
            };
            if (context != null)
            {
                // EF6 has no -Context; the equivalent object is the
                // migrations configuration (by type name).
                parts.Add(ef.Flavor == "EF6" ? "-ConfigurationTypeName" : "-Context");
                parts.Add(Quote(context));
            }
            // EF6's Add-Migration has no -OutputDir.
            if (outputDir != null && ef.Flavor != "EF6")
            {
                parts.Add("-OutputDir");
                parts.Add(Quote(outputDir));
            }
            // For the name Init, the project Data and no other options, this gives: Add-Migration
            // 'Init' -Project 'Data' -StartupProject 'Data'.
            string command = string.Join(" ", parts);

            // Failure comes from the console itself and from the files it
            // wrote (or did not): the console's colours, the text where it is
            // not coloured, and a .cs file that did not exist before.

            // Snapshot before the command runs, so "a file exists now" cannot
            // be satisfied by one from an earlier run.
            Dictionary<string, DateTime> before = Snapshot(migrationsDir);

            PmcResult r = await ExecuteAsync(command, timeout, ct);

            // Keeps files that are new or were rewritten since the snapshot, so regenerating a
            // file that already existed still counts. The result is sorted case-insensitively.
            List<string> after = Snapshot(migrationsDir)
                .Where(kv => !before.ContainsKey(kv.Key) || kv.Value > before[kv.Key])
                .Select(kv => kv.Key)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Looks for a written file named "<digits>_Init.cs" for the name Init, ignoring case
            // and skipping designer files.
            bool madeMigration = after.Any(p =>
                Regex.IsMatch(Path.GetFileName(p), "_" + Regex.Escape(name) + @"\.cs$", RegexOptions.IgnoreCase) &&
                !p.EndsWith(".Designer.cs", StringComparison.OrdinalIgnoreCase));

            // A duplicate name makes EF append a number to it.
            string sibling = after
                .Select(Path.GetFileName)
                .FirstOrDefault(f => Regex.IsMatch(f, @"^\d+_" + Regex.Escape(name) + @"\d+\.cs$", RegexOptions.IgnoreCase));

            // Verified needs the expected file, no run error and no error lines. A file written
            // alongside console errors is therefore not a success.
            bool verified = madeMigration && r.Error == null && r.ErrorLines.Count == 0;

            string note;
            // The first matching case sets the note: verified, then run error, console errors,
            // timeout, a numbered duplicate, unexpected files, and finally nothing written.
            if (verified)
                note = "The migration was generated and the console reported no errors.";
            else if (r.Error != null)
                note = r.Error;
            else if (r.ErrorLines.Count > 0)
                note = "The console reported errors -- see errorLines and output." +
                       (madeMigration ? " A migration file was written anyway; check it before relying on it." : "");
            else if (r.TimedOut)
                note = "The command was still running after " + timeout + "s. It may yet finish; check the Package Manager Console.";
            else if (sibling != null)
                note = "A migration called '" + name + "' already exists, so EF wrote this one as " + sibling +
                       ". Delete the new files and choose another name, or revert the existing migration and re-scaffold it.";
            else if (after.Count > 0)
                note = "Files were written under the migrations folder, but not the expected '<timestamp>_" + name + ".cs'.";
            else
                note = "The command finished without errors in its output, but no migration file appeared in " + migrationsDir + ".";

            // Warnings add a sentence unless every one starts with the designer-code message,
            // which is deliberately passed over.
            if (r.WarningLines.Any(l => !l.StartsWith("The Designer Code for this migration file", StringComparison.Ordinal)))
                note += " The console printed warnings -- see warningLines.";

            // success here is the file-based verdict, not PmcResult.Succeeded.
            JsonWriter w = new JsonWriter().BeginObject()
                .Prop("success", verified)
                .Prop("operation", "add")
                .Prop("project", lookup.Name)
                .Prop("projectFile", lookup.File)
                .Prop("startupProject", startup);
            WriteEf(w, ef);
            w.Prop("migrationsDir", migrationsDir)
             .Name("migration").BeginObject()
             .Prop("name", name)
             .Name("generatedFiles").BeginArray();
            foreach (string p in after) w.Value(p);
            w.EndArray().EndObject()
             .Prop("pmcCommand", command)
             .Prop("verdictMethod", "pmc-output+file-presence")
             .Prop("timeoutSeconds", timeout);
            // includeSuccess is false because success and note are written here; WriteResult then
            // writes neither, so neither key appears twice.
            WriteResult(w, r, includeSuccess: false);
            w.Prop("note", note);
            return Finish(w);
        }

        // The .cs files directly in a folder, with their last write times.
        private static Dictionary<string, DateTime> Snapshot(string dir)
        {
            // Keys compare case-insensitively, as Windows paths do.
            Dictionary<string, DateTime> files = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!Directory.Exists(dir))
                    return files;
                // Only the folder's top level is listed, so .cs files written into subfolders are
                // not seen.
                foreach (string f in Directory.EnumerateFiles(dir, "*.cs", SearchOption.TopDirectoryOnly))
                    files[f] = File.GetLastWriteTimeUtc(f);
            }
            catch { }
            return files;
        }

        /// <summary>
        /// Writes the fields shared by both tools onto a JSON object that is still open. Optional
        /// keys appear only when they carry something.
        /// </summary>
        private static void WriteResult(JsonWriter w, PmcResult r, bool includeSuccess)
        {
            if (includeSuccess) w.Prop("success", r.Succeeded);
            w.Prop("command", r.Command)
             .Prop("started", r.Started)
             .Prop("completed", r.Completed)
             .Prop("timedOut", r.TimedOut);
            if (r.Error != null) w.Prop("error", r.Error);
            w.Prop("output", r.Output);
            if (r.Truncated) w.Prop("outputTruncated", true);
            w.Prop("errorsDetected", r.ErrorLines.Count > 0);
            if (r.ErrorLines.Count > 0)
            {
                w.Name("errorLines").BeginArray();
                foreach (string line in r.ErrorLines) w.Value(line);
                w.EndArray();
            }
            if (r.WarningLines.Count > 0)
            {
                w.Name("warningLines").BeginArray();
                foreach (string line in r.WarningLines) w.Value(line);
                w.EndArray();
            }
            // Says whether error lines came from console colours or from text patterns, and is
            // left out when neither ran.
            if (r.ErrorSource != null) w.Prop("errorDetection", r.ErrorSource);
            w.Prop("durationMs", r.DurationMs);
            // A caller that writes success itself writes its own note too, so the key is not doubled.
            if (r.TimedOut && includeSuccess)
                w.Prop("note", "The command has not finished; it is still running in the Package Manager Console. The output so far is above.");
        }

        private sealed class PmcResult
        {
            public string Command;
            public bool Started;
            public bool Completed;
            public bool TimedOut;
            public string Error;
            public bool Truncated;
            public string ErrorSource;
            public int DurationMs;
            /// <summary>
            /// True only when the console accepted the command, it ended before the deadline,
            /// nothing failed and no error lines were found.
            /// </summary>
            public bool Succeeded => Started && Completed && Error == null && ErrorLines.Count == 0;

            /// <summary>
            /// These start non-null, so the JSON always has an output string and callers can use
            /// Count without null checks.
            /// </summary>
            public string Output = "";
            public List<string> ErrorLines = new List<string>();
            public List<string> WarningLines = new List<string>();
        }

        // ---- console-output error detection -----------------------------------

        // Lines a build / migration tool or PowerShell prints when it has
        // failed; used when the console's colours are not available.
        private static readonly Regex[] ErrorPatterns =
        {
            new Regex(@"^\s*\+\s*(CategoryInfo|FullyQualifiedErrorId)\s*:", RegexOptions.Compiled),
            new Regex(@"^At line:\d+ char:\d+", RegexOptions.Compiled),
            new Regex(@"is not recognized as the name of a cmdlet", RegexOptions.Compiled),
            new Regex(@"^Build failed\.", RegexOptions.Compiled),
            new Regex(@"^\S.*? : .*(Exception|error|Error|failed|cannot|could not|not found)", RegexOptions.Compiled),
        };

        /// <summary>
        /// Finds error lines in the output by the patterns above. For example, "+ CategoryInfo :
        /// ..." and "Foo : The term 'Foo' is not recognized as the name of a cmdlet" both match.
        /// Only the first 20 matches are kept.
        /// </summary>
        private static List<string> ErrorLinesIn(string output)
        {
            List<string> found = new List<string>();
            string[] lines = (output ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (ErrorPatterns.Any(p => p.IsMatch(line)))
                    found.Add(line.TrimEnd());
                if (found.Count >= 20)
                    break;
            }
            return found;
        }

        // ================= plumbing =====================================

        private static Type FindInterface(object instance, string fullName)
        {
            // Matches on the exact full name and returns null when the instance does not implement
            // the interface.
            return instance.GetType().GetInterfaces().FirstOrDefault(i => i.FullName == fullName);
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Plain failure response, completed by Finish like every other response.
        /// </summary>
        private static string Failure(string message)
        {
            return Finish(new JsonWriter().BeginObject()
                .Prop("success", false)
                .Prop("error", message));
        }

        /// <summary>
        /// Adds the process id and binding method and closes the outer object, so callers must
        /// leave that object open. Every response from this class ends here.
        /// </summary>
        private static string Finish(JsonWriter w)
        {
            return w.Prop("vsProcessId", CurrentProcessId())
                    .Prop("bindingMethod", "vsix-inproc")
                    .EndObject()
                    .ToString();
        }

        /// <summary>
        /// Only FormatException is turned into an empty argument set; any other exception
        /// propagates.
        /// </summary>
        private static Dictionary<string, string> ReadArgs(string argumentsJson)
        {
            try
            {
                return JsonScanner.ReadObject(argumentsJson ?? "{}");
            }
            catch (FormatException)
            {
                return new Dictionary<string, string>();
            }
        }

        private static string Trimmed(string value)
        {
            // "  'My Proj' " becomes "My Proj". A value made only of quotes, such as "''", becomes
            // an empty string rather than null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('\'', '"');
        }

        // A single-quoted PowerShell string lets names with spaces or dashes
        // through. PowerShell also ends such a string at the typographic
        // single quotes, so those are doubled along with the plain one.
        private static string Quote(string value)
        {
            // Doubling keeps a quote inside a PowerShell single-quoted string: O'Brien becomes
            // 'O''Brien'.
            return "'" + value.Replace("'", "''")
                              .Replace("\u2018", "\u2018\u2018")
                              .Replace("\u2019", "\u2019\u2019")
                              .Replace("\u201A", "\u201A\u201A")
                              .Replace("\u201B", "\u201B\u201B") + "'";
        }

        private static int CurrentProcessId()
        {
            // The Process object is disposed once its id has been read.
            using (Process p = Process.GetCurrentProcess()) return p.Id;
        }
    }
}
