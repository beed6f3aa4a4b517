/*
 * Runs the bridge inside Visual Studio: it loads in the background, gathers DTE, the MEF component
 * model, the Roslyn workspace and the error list, and builds each tool group in its own try/catch,
 * so a failure leaves that group null and is logged instead of stopping startup. All groups go
 * into one ToolRegistry. The BridgeServer serves that registry, and the status window reads it
 * through StatusWindowState together with the event journal and the review settings. The window
 * state is created before the tools exist, so a window opened early reports a bridge with no
 * tools. A window opened before that state exists waits in _pendingWindow and is bound once the
 * server has started. The View menu command and the background server setup come last, and Dispose
 * stops the server, releases the journal and unsubscribes from events.
 */
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VsClaudeMcp.Contracts;
using Task = System.Threading.Tasks.Task;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Auto-loading in both the NoSolution and the SolutionExists UI contexts, with background
    /// loading allowed, makes InitializeAsync run at IDE startup whether or not a solution is open.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(PackageGuidString)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.NoSolution_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(BridgeStatusWindow),
        Style = VsDockStyle.Tabbed,
        Window = "3ae79031-e1bc-11d0-8f78-00a0c9110057")]
    public sealed class VsClaudeMcpPackage : AsyncPackage
    {
        /// <summary>VsClaudeMcpPackage GUID.</summary>
        public const string PackageGuidString = "E6EE01E6-4FEF-435B-8887-59593F456E58";

        /// <summary>The command set under which the View menu command is registered
        /// in the VSCT.</summary>
        public const string CommandSetGuidString = "6B22373A-257A-4391-A551-ADE94C244F31";

        /// <summary>View &gt; Claude. It opens the bridge panel.</summary>
        private const int ShowClaudePanelCommandId = 0x0100;

        /// <summary>
        /// Null until InitializeAsync reaches its end, and null again after Dispose;
        /// DescribeBridgeForWindow reports "Bridge listening" only while it is set.
        /// </summary>
        private BridgeServer _server;
        /// <summary>
        /// Loaded once in InitializeAsync and shared by reference with DiffTools and the status
        /// window, so all of them see the same instance.
        /// </summary>
        private ReviewSettings _reviewSettings;

        /// <summary>What the status window needs to report. Created with the settings at
        /// startup, then completed once the bridge is up, because until it is the tool set
        /// does not exist.</summary>
        private StatusWindowState _windowState;

        /// <summary>The workspace-level event journal (solution / documents / build /
        /// debug). Created once at package startup and kept for the package lifetime.</summary>
        private EventJournal _journal;

        /// <summary>
        /// Subscribed to DTE events during startup and feeding _journal; it is disposed in Dispose.
        /// </summary>
        private VsEventSource _eventSource;

        /// <summary>A status window shown before the bridge was up; it is bound once
        /// the bridge is running.</summary>
        private BridgeStatusWindow _pendingWindow;

        /// <summary>The running package.</summary>
        internal static VsClaudeMcpPackage Current { get; private set; }

        /// <summary>
        /// Everything after the base call sits in one try, so any exception that escapes the
        /// per-group catches is logged as FATAL instead of failing package load.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Set before the first await, so Current is assigned even when initialisation later
            // returns early or throws.
            Current = this;
            await base.InitializeAsync(cancellationToken, progress);
            try
            {
                // From here until StartServerSetup the code stays on the UI thread;
                // StartServerSetup asserts this with ThrowIfNotOnUIThread.
                await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                object dteService = await GetServiceAsync(typeof(SDTE));
                DTE2 dte = dteService as DTE2;
                if (dte == null)
                {
                    // Without DTE in-process the entire VSX path is unavailable. Say so
                    // rather than dying as a bare TypeLoadException.
                    BridgeLog.Write("FATAL: could not acquire DTE; bridge not started.");
                    // An early return leaves _windowState null, so any window opened later is only
                    // parked in _pendingWindow, and no menu command or server is set up.
                    return;
                }

                // Stays null if the service is missing or throws. A null component model rules out
                // the Roslyn, edit, console, view and test groups below.
                IComponentModel componentModel = null;
                try
                {
                    object cm = await GetServiceAsync(typeof(SComponentModel));
                    componentModel = cm as IComponentModel;
                }
                catch (Exception e) { BridgeLog.Write("SComponentModel unavailable: " + e.Message); }

                RoslynTools roslyn = null;
                VisualStudioWorkspace workspace = null;
                try
                {
                    // Without a component model the workspace stays null and the else branch logs
                    // that Roslyn tools are disabled.
                    workspace = componentModel?.GetService<VisualStudioWorkspace>();
                    if (workspace != null) {
                        roslyn = new RoslynTools(workspace, JoinableTaskFactory, dte, componentModel);
                    } else {
                        BridgeLog.Write("VisualStudioWorkspace unavailable; Roslyn tools disabled.");
                    }
                }
                catch (Exception e) { BridgeLog.Write("Roslyn init failed, continuing without it: " + e.Message); }

                ShellTools shell = null;
                try
                {
                    // A null error list is still passed to ShellTools; the log notes that the
                    // error list then goes through DTE.
                    IErrorList errorList = (await GetServiceAsync(typeof(SVsErrorList))) as IErrorList;
                    if (errorList == null)
                        BridgeLog.Write("SVsErrorList unavailable; error list will use DTE.");
                    shell = new ShellTools(dte, componentModel, errorList, JoinableTaskFactory);
                }
                catch (Exception e) { BridgeLog.Write("ShellTools init failed: " + e.Message); }

                EventTools events = null;
                try
                {
                    // The journal is assigned before the event source is created. If VsEventSource
                    // or Start throws, _journal can exist while events stays null, and DebugTools
                    // then receives no journal.
                    _journal = new EventJournal();
                    _eventSource = new VsEventSource(_journal, dte);
                    // Start is given shell, which is null when ShellTools failed above.
                    _eventSource.Start(shell);
                    events = new EventTools(_journal, JoinableTaskFactory, dte);
                }
                catch (Exception e) { BridgeLog.Write("Event subscription failed, continuing without it: " + e.Message); }

                // Load persisted settings once at startup.
                _reviewSettings = new ReviewSettings();
                // Loaded before DiffTools and the window state take a reference to the settings
                // object.
                _reviewSettings.Load();
                PanelFont.Load();
                PanelSettings.Load();

                // DiffTools needs the status-window opener, but the window needs the tool
                // registry - which needs DiffTools. Pass a delegate that calls back into
                // the package at call time.
                DiffTools diff = null;
                try
                {
                    // The method group is resolved when DiffTools invokes it, so it can open the
                    // window even though the registry is built later.
                    diff = new DiffTools(JoinableTaskFactory, this, _reviewSettings, ShowStatusWindowAsync);
                }
                catch (Exception e) { BridgeLog.Write("DiffTools init failed: " + e.Message); }

                // The fields ShowStatusWindowAsync reads are filled in at the end of
                // initialisation; until then the window reports on the state without tools.
                _windowState = new StatusWindowState
                {
                    Journal = _journal,
                    Settings = _reviewSettings,
                    DescribeBridge = () => DescribeBridgeForWindow(null),
                };

                // Unlike the other groups, this constructor has no guard of its own; if it throws,
                // the outer catch logs FATAL and no server starts.
                DteTools dteTools = new DteTools(dte);
                // A null project also leaves PackageTools and SolutionTools null, and it blocks
                // PmcTools.
                ProjectTools project = null;
                try {
                    project = new ProjectTools(dte, dteTools, JoinableTaskFactory, this);
                }
                catch (Exception e) { BridgeLog.Write("ProjectTools init failed, overview only: " + e.Message); }
                // PackageTools builds on ProjectTools, so it needs one.
                PackageTools packages = project == null ? null : new PackageTools(project, JoinableTaskFactory, this);
                // The journal is handed over only when EventTools was built, meaning event
                // subscription succeeded.
                DebugTools debug = null;
                try {
                    // Only attach an event subscriber when the event journal initialised.
                    debug = new DebugTools(dte, JoinableTaskFactory, events != null ? _journal : null, project);
                }
                catch (Exception e) { BridgeLog.Write("DebugTools init failed, debug tools stay on PowerShell: " + e.Message); }
                // Built only when a component model is present; otherwise edit stays null and is
                // passed to the registry as null.
                EditTools edit = null;
                if (componentModel != null)
                    try {
                        edit = new EditTools(dte, this, componentModel);
                    }
                    catch (Exception e) { BridgeLog.Write("EditTools init failed, edit_file stays on PowerShell: " + e.Message); }
                // SolutionTools depends on ProjectTools, so it is skipped when the project group
                // failed.
                SolutionTools solution = project == null ? null : new SolutionTools(dte, JoinableTaskFactory, project);
                PmcTools pmc = null;
                // PmcTools needs both the project group and the component model.
                if (project != null && componentModel != null)
                    try {
                        pmc = new PmcTools(dte, JoinableTaskFactory, this, componentModel, project);
                    }
                    catch (Exception e) { BridgeLog.Write("PmcTools init failed, the console tools stay on PowerShell: " + e.Message); }
                // When this fails, ideState is null and the log says vs_ping keeps its short
                // answer.
                IdeState ideState = null;
                try {
                    ideState = new IdeState(dte, JoinableTaskFactory, this);
                }
                catch (Exception e) { BridgeLog.Write("IdeState init failed, vs_ping keeps its short answer: " + e.Message); }
                ViewTools views = null;
                // Both the workspace and the component model are required here; the project group
                // may still be null.
                if (workspace != null && componentModel != null)
                    try {
                        // Project is optional here.
                        views = new ViewTools(workspace, this, componentModel, JoinableTaskFactory, dte, project);
                    }
                    catch (Exception e) { BridgeLog.Write("ViewTools init failed, views stay unchecked: " + e.Message); }
                // Assigned after construction because ViewTools is built later than RoslynTools.
                // Views may be null.
                if (roslyn != null) roslyn.Views = views;
                TestTools tests = null;
                if (componentModel != null)
                    try {
                        tests = new TestTools(dte, JoinableTaskFactory, componentModel, this);
                    }
                    catch (Exception e) { BridgeLog.Write("TestTools init failed, run_test stays on vstest.console: " + e.Message); }
                // Receives project even when it is null.
                ProfileTools profile = null;
                try {
                    profile = new ProfileTools(dte, JoinableTaskFactory, project);
                }
                catch (Exception e) { BridgeLog.Write("ProfileTools init failed, run_profile unavailable: " + e.Message); }
                ScreenshotTools screenshot = null;
                try {
                    screenshot = new ScreenshotTools(JoinableTaskFactory, this, dte);
                }
                catch (Exception e) { BridgeLog.Write("ScreenshotTools init failed, capture_screenshot unavailable: " + e.Message); }
                // Every argument except dteTools may be null here, depending on which groups
                // failed above.
                ToolRegistry tools = new ToolRegistry(dteTools, roslyn, shell, events, diff, project, packages, debug, edit, solution, pmc, ideState, views, tests, profile, screenshot);
                // Replaces the earlier delegate, which passed null, so the window's description
                // now counts the registered tools.
                _windowState.DescribeBridge = () => DescribeBridgeForWindow(tools);
                _windowState.Tools = tools;
                _windowState.Diff = diff;
                BridgeLog.Write("Serving in process: " + string.Join(", ", tools.ToolNames));

                // Started only after the registry is complete, so every served tool exists from
                // the first request.
                _server = new BridgeServer(JoinableTaskFactory, tools);
                _server.Start();

                // By this point _windowState is set, so a window parked earlier is now bound.
                if (_pendingWindow != null) BindWindow(_pendingWindow);

                // Registered after the server starts, so View > Claude opens a window that can
                // bind at once.
                await RegisterViewMenuCommandAsync(cancellationToken);

                // Called while still on the UI thread, which StartServerSetup requires for its
                // assertion and for GetService.
                StartServerSetup(cancellationToken);
            }
            catch (Exception e)
            {
                BridgeLog.Write("FATAL during InitializeAsync: " + e);
            }
        }

        /// <summary>Starts the licence service, then runs the server setup off the UI
        /// thread and shows its notice. Failures are logged and never stop the bridge.</summary>
        private void StartServerSetup(CancellationToken ct)
        {
            string registryRoot = null;
            try
            {
                // registryRoot stays null when the shell service is missing, the property call
                // does not return S_OK, or anything throws. Null is then passed on to
                // LicenceService and ServerSetup.
                ThreadHelper.ThrowIfNotOnUIThread("StartServerSetup");
                var shell = GetService(typeof(SVsShell)) as IVsShell;
                if (shell != null && shell.GetProperty((int)__VSSPROPID.VSSPROPID_VirtualRegistryRoot, out var root) == VSConstants.S_OK)
                    registryRoot = root as string;
            }
            catch (Exception e)
            {
                BridgeLog.Write("setup: could not read the registry root: " + e.Message);
            }

            // When the licence service cannot start, the bridge runs unlicensed rather
            // than taking startup with it.
            try
            {
                LicenceService.Start(registryRoot);
            }
            catch (Exception e)
            {
                BridgeLog.Write("licence: could not start, running unlicensed: " + e);
            }

            // Started through JoinableTaskFactory and not awaited, so initialisation finishes
            // without waiting for the setup.
            _ = JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // The setup runs on a background thread.
                    await TaskScheduler.Default;
                    // This runs on a thread-pool thread because of the switch to
                    // TaskScheduler.Default just above.
                    var result = ServerSetup.Run(registryRoot);

                    // The token is checked only after ServerSetup.Run returns, so cancellation
                    // does not interrupt the setup; it only skips the notice.
                    if (ct.IsCancellationRequested) return;

                    await SetupNotice.ShowAsync(this, result);
                }
                catch (Exception e)
                {
                    BridgeLog.Write("setup: failed: " + e);
                }
            });
        }

        private async Task RegisterViewMenuCommandAsync(CancellationToken ct)
        {
            try
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync(ct);
                // The command service is read on the UI thread; a missing service means no menu
                // entry, but the bridge keeps running.
                var menu = await GetServiceAsync(typeof(System.ComponentModel.Design.IMenuCommandService)) as OleMenuCommandService;
                if (menu == null)
                {
                    BridgeLog.Write("menu: IMenuCommandService unavailable; View > Claude will not appear.");
                    return;
                }

                // The GUID and id 0x0100 must match the command set and command id declared in the
                // VSCT.
                var id = new System.ComponentModel.Design.CommandID(new Guid(CommandSetGuidString), ShowClaudePanelCommandId);
                var cmd = new System.ComponentModel.Design.MenuCommand(
                    (s, e) => { _ = JoinableTaskFactory.RunAsync(async () =>
                    {
                        // The menu callback is synchronous, so it starts a joinable task instead
                        // of blocking. It uses CancellationToken.None because a click is not tied
                        // to the initialisation token.
                        try { await ShowStatusWindowAsync(CancellationToken.None); }
                        catch (Exception ex) { BridgeLog.Write("menu: opening the panel failed: " + ex); }
                    }); },
                    id);
                menu.AddCommand(cmd);
                BridgeLog.Write("menu: View > Claude registered.");
            }
            catch (Exception e)
            {
                BridgeLog.Write("menu: registration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the status line, for example "Bridge listening  |  pipe &lt;name&gt;  |  protocol
        /// v&lt;n&gt;  |  0 tools in process" when tools is null. Both lookups swallow errors so
        /// the window always receives a string.
        /// </summary>
        private string DescribeBridgeForWindow(ToolRegistry tools)
        {
            string pipe = "(not started)";
            // The pipe name comes from the current process id; if that throws, the text stays
            // "(not started)".
            try { pipe = BridgeProtocol.PipeName(System.Diagnostics.Process.GetCurrentProcess().Id); } catch { }

            int count = 0;
            try { if (tools != null) count = System.Linq.Enumerable.Count(tools.ToolNames); } catch { }

            return (_server != null ? "Bridge listening" : "Bridge not started")
                + "  |  pipe " + pipe + "  |  protocol v" + BridgeProtocol.Version + "  |  " + count + " tools in process";
        }

        /// <summary>Opens the status window and binds it to the bridge.</summary>
        internal async Task ShowStatusWindowAsync(CancellationToken ct)
        {
            // ShowToolWindowAsync and BindWindow both need the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(ct);
            // Instance id 0 with create set to true returns the single panel, creating it on first
            // use.
            var window = (await ShowToolWindowAsync(typeof(BridgeStatusWindow), 0, create: true, cancellationToken: ct)) as BridgeStatusWindow;
            if (window == null) throw new InvalidOperationException("The status window could not be created.");

            // Binding runs on every show, so an existing panel is rebound to the current state
            // each time.
            BindWindow(window);
            (window.Frame as IVsWindowFrame)?.Show();
        }

        /// <summary>Hands the window the live journal, the tools and the diff tooling.
        /// If the window state does not exist yet the window is remembered and bound later.</summary>
        internal void BindWindow(BridgeStatusWindow window)
        {
            ThreadHelper.ThrowIfNotOnUIThread("BindWindow");
            if (window == null) return;

            // State is null while InitializeAsync has not yet reached the window-state setup, or
            // after it returned early. Only the last window shown before that point is remembered.
            if (_windowState == null)
            {
                _pendingWindow = window;
                BridgeLog.Write("panel: bridge not up yet; the window will be bound when it is.");
                return;
            }

            // Clearing the parked window first means the binding at the end of InitializeAsync
            // does not repeat for this window.
            _pendingWindow = null;
            window.Bind(_windowState.Journal, _windowState.DescribeBridge);
            window.SetTools(_windowState.Tools);
            window.SetReview(_windowState.Settings, _windowState.Diff);
            // Delegates are passed, so the window reads the solution at the time it needs it and
            // picks up a solution opened after binding.
            window.SetSolutionDirectory(() => SolutionDirectory());
            window.SetSolutionName(() => SolutionNameWithoutExtension());
            BridgeLog.Write("panel: bound to the bridge (" + (_windowState.Tools == null ? "no tools" : System.Linq.Enumerable.Count(_windowState.Tools.ToolNames) + " tools") + ").");
        }

        /// <summary>
        /// Gives the folder of the open solution, for example "C:\src\App\App.sln" becomes
        /// "C:\src\App". Returns null when no solution is open or anything throws.
        /// </summary>
        private string SolutionDirectory()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SolutionDirectory");
            try
            {
                var dte = GetService(typeof(SDTE)) as DTE2;
                string full = dte?.Solution?.FullName;
                if (string.IsNullOrEmpty(full)) return null;
                return System.IO.Path.GetDirectoryName(full);
            }
            catch { return null; }
        }

        /// <summary>
        /// For "C:\src\App\App.sln" this returns "App"; it returns null under the same conditions
        /// as SolutionDirectory.
        /// </summary>
        private string SolutionNameWithoutExtension()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SolutionNameWithoutExtension");
            try
            {
                var dte = GetService(typeof(SDTE)) as DTE2;
                string full = dte?.Solution?.FullName;
                if (string.IsNullOrEmpty(full)) return null;
                return System.IO.Path.GetFileNameWithoutExtension(full);
            }
            catch { return null; }
        }

        /// <summary>
        /// Each teardown step has its own try, so a failure in one does not skip the rest. The
        /// server is disposed before the journal is released and events are unsubscribed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _server?.Dispose(); } catch (Exception e) { BridgeLog.Write("Dispose failed: " + e.Message); }
                _server = null;
                // Errors from ReleaseAll are discarded without logging.
                try { _journal?.ReleaseAll(); } catch { }
                try { _eventSource?.Dispose(); } catch (Exception e) { BridgeLog.Write("Event unsubscribe failed: " + e.Message); }
                _eventSource = null;
                _journal = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A mutable holder filled in two phases: the journal, settings and a tool-less description
        /// at startup, then the tools, diff tooling and a counting description once the registry
        /// exists.
        /// </summary>
        private sealed class StatusWindowState
        {
            public EventJournal Journal;
            public ReviewSettings Settings;
            public Func<string> DescribeBridge;
            public ToolRegistry Tools;
            public DiffTools Diff;
        }
    }
}
