/*
 * Turns Visual Studio debugger, build, solution, document and Error List notifications into
 * entries in an EventJournal, each with a category, a type, a readable sentence and a string
 * dictionary of details. The owner constructs the source, calls Start on the UI thread to attach
 * handlers, and later calls Dispose to detach them. Start stores each EnvDTE event object it
 * subscribes to in a field, and Dispose detaches from those same stored objects. Error List
 * changes are forwarded to the shared accessor before they are journaled, so the accessor's cache
 * is updated first.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.TableControl;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Subscribes to the few Visual Studio events Claude needs to see and records each one as a semantic
    /// entry in <see cref="EventJournal"/> that the MCP server replays to Claude.
    ///
    /// Anything that is not one of the events named here is simply never observed.
    ///
    /// All VS event delegates fire on the main thread, so <see cref="Start"/> and its handlers assume the UI
    /// thread and assert it. The journal itself is thread-safe, so only this file carries that requirement.
    ///
    /// EnvDTE event interfaces are COM interfaces. Subscribing/unsubscribing through the property path
    /// (e.g. DTE.Events.DebuggerEvents) is unreliable because each read can hand back a different Events
    /// wrapper, so we capture each *Events object once and keep it for the matching unsubscribe.
    /// </summary>
    internal sealed class VsEventSource : IDisposable
    {
        /// <summary>
        /// Destination for every entry; each handler writes to it synchronously from the event
        /// thread.
        /// </summary>
        private readonly EventJournal _journal;
        /// <summary>
        /// Root automation object; used during Start to reach the event objects, and later by the
        /// build and solution handlers to read current state.
        /// </summary>
        private readonly DTE2 _dte;

        // Captured concrete event objects, kept for a symmetric unsubscribe (see the note above).
        private EnvDTE.DebuggerEvents _debuggerEvents;
        private EnvDTE.BuildEvents _buildEvents;
        private EnvDTE.SolutionEvents _solutionEvents;
        private EnvDTE.DocumentEvents _documentEvents;

        // Error List live updates: the table control the Error-List accessor reads from.
        private IWpfTableControl _errorTable;
        /// <summary>
        /// Set by Start even when the accessor has no table control; OnErrorEntriesChanged forwards
        /// to it, and it is cleared in Dispose.
        /// </summary>
        private IErrorListAccessor _errorListAccessor;

        /// <summary>
        /// Only validates and stores dependencies; nothing is observed until Start runs.
        /// </summary>
        public VsEventSource(EventJournal journal, DTE2 dte)
        {
            _journal = journal ?? throw new ArgumentNullException(nameof(journal));
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
        }

        /// <summary>
        /// Subscribes to every event the source covers. Each category is registered on its own guard so
        /// that a missing event surface degrades to "that event is unobserved" rather than disabling the
        /// rest or throwing into the host.
        /// </summary>
        /// <param name="errorList">
        /// The shared Error-List accessor. It is notified of each live update before the journal entry is written.
        /// </param>
        public void Start(IErrorListAccessor errorList)
        {
            // Start should be called once per instance: a second call would add every handler
            // again and overwrite the stored event objects that Dispose relies on.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));

            TrySubscribe("debugger", () =>
            {
                // The lambda runs synchronously inside TrySubscribe, so this check sees the same
                // thread as the one at the top of Start.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));
                // Assigned before any handler is attached, so if attaching throws partway through,
                // the field still lets Dispose detach from this object.
                _debuggerEvents = _dte.Events.DebuggerEvents;
                _debuggerEvents.OnEnterBreakMode += OnEnterBreakMode;
                _debuggerEvents.OnEnterRunMode += OnEnterRunMode;
                _debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
                _debuggerEvents.OnExceptionThrown += OnExceptionThrown;
                _debuggerEvents.OnExceptionNotHandled += OnExceptionNotHandled;
            });

            TrySubscribe("build", () =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));
                _buildEvents = _dte.Events.BuildEvents;
                _buildEvents.OnBuildBegin += OnBuildBegin;
                _buildEvents.OnBuildDone += OnBuildDone;
                _buildEvents.OnBuildProjConfigDone += OnBuildProjConfigDone;
            });

            TrySubscribe("solution", () =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));
                _solutionEvents = _dte.Events.SolutionEvents;
                _solutionEvents.Opened += OnSolutionOpened;
                _solutionEvents.BeforeClosing += OnSolutionClosing;
                _solutionEvents.ProjectAdded += OnProjectAdded;
                _solutionEvents.ProjectRemoved += OnProjectRemoved;
            });

            TrySubscribe("document", () =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));
                // Passing null to get_DocumentEvents gives events for every document, not for one
                // specific document.
                _documentEvents = _dte.Events.get_DocumentEvents(null);
                _documentEvents.DocumentSaved += OnDocumentSaved;
                _documentEvents.DocumentOpened += OnDocumentOpened;
                _documentEvents.DocumentClosing += OnDocumentClosing;
            });

            TrySubscribe("errorlist", () =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Start));

                // Stored before the table check, so a null accessor or a missing table simply
                // means no Error List handler is attached.
                _errorListAccessor = errorList;

                // The same underlying table control the Error-List accessor reads from. Held so the event can
                // be unsubscribed symmetrically in Dispose.
                _errorTable = errorList?.TableControl;
                if (_errorTable != null)
                {
                    _errorTable.EntriesChanged += OnErrorEntriesChanged;
                }
            });
        }

        /// <summary>
        /// Runs one subscription block and catches any exception from it. The failure is logged
        /// with its label, and Start moves on to the next category. Handlers attached before the
        /// exception remain attached.
        /// </summary>
        private void TrySubscribe(string what, Action subscribe)
        {
            try
            {
                subscribe();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("events: could not subscribe to " + what + ": " + ex.Message);
            }
        }

        // ----- Handlers ------------------------------------------------------------------------

        private void OnEnterBreakMode(dbgEventReason reason, ref EnvDTE.dbgExecutionAction action)
        {
            // The action argument is never assigned, so the debugger receives it back with the
            // value it passed in. The reason enum is written as its name, for example "Debugger
            // entered break mode (dbgEventReasonBreakpoint)."
            _journal.Append("debugger", "break", "Debugger entered break mode (" + reason + ").",
                new Dictionary<string, string> { { "reason", reason.ToString() } });
        }

        private void OnEnterRunMode(dbgEventReason reason)
        {
            _journal.Append("debugger", "run", "Debugger entered run mode (" + reason + ").",
                new Dictionary<string, string> { { "reason", reason.ToString() } });
        }

        private void OnEnterDesignMode(dbgEventReason reason)
        {
            _journal.Append("debugger", "design", "Debug session ended; back in design mode (" + reason + ").",
                new Dictionary<string, string> { { "reason", reason.ToString() } });
        }

        /// <summary>
        /// The numeric code and the action are not recorded. Name and description can be null, and
        /// a Dictionary accepts null values.
        /// </summary>
        private void OnExceptionThrown(string exceptionType, string name, int code, string description,
            ref EnvDTE.dbgExceptionAction action)
        {
            _journal.Append("debugger", "exceptionThrown",
                "Exception thrown: " + exceptionType + " -- " + description,
                new Dictionary<string, string>
                {
                    { "exceptionType", exceptionType },
                    { "name", name },
                    { "description", description },
                    { "handled", "true" }
                });
        }

        /// <summary>
        /// Builds the same entry shape as OnExceptionThrown but with type exceptionUnhandled and
        /// handled "false", so the two can be told apart by either field.
        /// </summary>
        private void OnExceptionNotHandled(string exceptionType, string name, int code, string description,
            ref EnvDTE.dbgExceptionAction action)
        {
            _journal.Append("debugger", "exceptionUnhandled",
                "Unhandled exception: " + exceptionType + " -- " + description,
                new Dictionary<string, string>
                {
                    { "exceptionType", exceptionType },
                    { "name", name },
                    { "description", description },
                    { "handled", "false" }
                });
        }

        private void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            // Both enums print by name, for example "Build started (vsBuildActionBuild,
            // vsBuildScopeSolution)."
            _journal.Append("build", "buildBegin", "Build started (" + action + ", " + scope + ").",
                new Dictionary<string, string> { { "scope", scope.ToString() }, { "action", action.ToString() } });
        }

        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnBuildDone));

            // LastBuildInfo is the number of failed projects from the last build; -1 if it is unavailable.
            int failed = -1;
            // If this property read throws, failed stays -1. The message then reads "Build
            // finished with -1 failed project(s).", and succeeded is "false".
            try { failed = _dte.Solution.SolutionBuild.LastBuildInfo; } catch { }

            // Only a count of exactly 0 produces "Build succeeded." For example, 2 failed projects
            // give "Build finished with 2 failed project(s)." and succeeded "false".
            _journal.Append("build", "buildDone",
                failed == 0 ? "Build succeeded." : "Build finished with " + failed + " failed project(s).",
                new Dictionary<string, string>
                {
                    { "scope", scope.ToString() },
                    { "action", action.ToString() },
                    { "failedProjects", failed.ToString() },
                    { "succeeded", (failed == 0).ToString().ToLowerInvariant() }
                });
        }

        private void OnBuildProjConfigDone(string project, string projectConfig, string platform,
            string solutionConfig, bool success)
        {
            // Example: a failed build gives "FAILED building App (Debug|x64).", with the solution
            // configuration before the bar and the platform after it.
            _journal.Append("build", "projectBuildDone",
                (success ? "Built " : "FAILED building ") + project + " (" + solutionConfig + "|" + platform + ").",
                new Dictionary<string, string>
                {
                    { "project", project },
                    { "platform", platform },
                    { "solutionConfig", solutionConfig },
                    { "succeeded", success ? "true" : "false" }
                });
        }

        private void OnSolutionOpened()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSolutionOpened));

            string path = null;
            // If the read throws, the message shows "(unknown)", but the details dictionary stores
            // null under "solution".
            try { path = _dte.Solution.FullName; } catch { }

            _journal.Append("solution", "solutionOpened", "Solution opened: " + (path ?? "(unknown)"),
                new Dictionary<string, string> { { "solution", path } });
        }

        private void OnSolutionClosing()
        {
            // The entry carries no details dictionary, and it is written with false as the final
            // argument.
            _journal.Append("solution", "solutionClosing", "Solution is closing.", null, false);
        }

        private void OnProjectAdded(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnProjectAdded));

            string name = null;
            // Each property read is wrapped on its own so that an exception from the project
            // object cannot escape into the event source; a null project or a failed read both
            // give "(unknown)".
            try { name = project?.Name; } catch { }

            _journal.Append("solution", "projectAdded", "Project added: " + (name ?? "(unknown)"),
                new Dictionary<string, string> { { "project", name } });
        }

        private void OnProjectRemoved(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnProjectRemoved));

            string name = null;
            try { name = project?.Name; } catch { }

            _journal.Append("solution", "projectRemoved", "Project removed: " + (name ?? "(unknown)"),
                new Dictionary<string, string> { { "project", name } });
        }

        private void OnDocumentSaved(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnDocumentSaved));
            // The three document handlers differ only in the type and verb they pass to
            // DocumentEvent.
            DocumentEvent("documentSaved", "saved", document);
        }

        private void OnDocumentOpened(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnDocumentOpened));
            DocumentEvent("documentOpened", "opened", document);
        }

        private void OnDocumentClosing(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnDocumentClosing));
            DocumentEvent("documentClosing", "closing", document);
        }

        private void DocumentEvent(string type, string verb, Document document)
        {
            // Shared builder for document entries; the message uses the short name, and the
            // dictionary keeps both the full path and the name.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DocumentEvent));

            string path = null;
            string name = null;
            // Path and name are read in separate try blocks, so a failed full-path read still
            // leaves the name available for the message.
            try { path = document?.FullName; } catch { }
            try { name = document?.Name; } catch { }

            _journal.Append("document", type, "Document " + verb + ": " + (name ?? "(unknown)"),
                new Dictionary<string, string> { { "filePath", path }, { "name", name } });
        }

        private void OnErrorEntriesChanged(object sender, EntriesChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnErrorEntriesChanged));

            // Update the Error-List snapshot cache before the journal entry goes out, so anything resolved
            // while replaying it reads a store that already reflects this update.
            _errorListAccessor?.OnEntriesChanged(e);

            // -1 marks a count that could not be read and is recorded in the details as "-1".
            int total = -1;
            int visible = -1;
            try { total = e.AllEntries.Count; } catch { }
            try { visible = e.FilteredAndSortedEntries.Count; } catch { }

            // Singular only for exactly one entry. For example, 1 gives "1 entry" and 5 gives "5
            // entries".
            string count = total + (total == 1 ? " entry" : " entries");
            string message;
            // Three message forms: no counts when the total is unknown; the total alone when
            // visible is unknown or matches it; otherwise both, for example "Error List changed (5
            // entries, 3 visible)."
            if (total < 0)
            {
                message = "Error List changed.";
            }
            else if (visible < 0 || visible == total)
            {
                message = "Error List changed (" + count + ").";
            }
            else
            {
                message = "Error List changed (" + count + ", " + visible + " visible).";
            }

            // This is the only entry written here with coalesce set to true.
            _journal.Append("errorlist", "errorsChanged", message,
                new Dictionary<string, string>
                {
                    { "entryCount", total.ToString() },
                    { "visibleCount", visible.ToString() }
                },
                coalesce: true);
        }

        // ----- Teardown ------------------------------------------------------------------------

        public void Dispose()
        {
            // Detaches from the stored event objects rather than reading them again from DTE. All
            // removals share one try block, so an exception from one removal skips every removal
            // after it; the failure is logged and not rethrown. Dispose does not check the calling
            // thread.
            try
            {
                if (_debuggerEvents != null)
                {
                    _debuggerEvents.OnEnterBreakMode -= OnEnterBreakMode;
                    _debuggerEvents.OnEnterRunMode -= OnEnterRunMode;
                    _debuggerEvents.OnEnterDesignMode -= OnEnterDesignMode;
                    _debuggerEvents.OnExceptionThrown -= OnExceptionThrown;
                    _debuggerEvents.OnExceptionNotHandled -= OnExceptionNotHandled;
                }

                if (_buildEvents != null)
                {
                    _buildEvents.OnBuildBegin -= OnBuildBegin;
                    _buildEvents.OnBuildDone -= OnBuildDone;
                    _buildEvents.OnBuildProjConfigDone -= OnBuildProjConfigDone;
                }

                if (_solutionEvents != null)
                {
                    _solutionEvents.Opened -= OnSolutionOpened;
                    _solutionEvents.BeforeClosing -= OnSolutionClosing;
                    _solutionEvents.ProjectAdded -= OnProjectAdded;
                    _solutionEvents.ProjectRemoved -= OnProjectRemoved;
                }

                if (_documentEvents != null)
                {
                    _documentEvents.DocumentSaved -= OnDocumentSaved;
                    _documentEvents.DocumentOpened -= OnDocumentOpened;
                    _documentEvents.DocumentClosing -= OnDocumentClosing;
                }

                if (_errorTable != null)
                {
                    _errorTable.EntriesChanged -= OnErrorEntriesChanged;
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("events: unsubscribe failed: " + ex.Message);
            }

            // The fields are cleared whether or not the removals succeeded. A second Dispose then
            // finds every field null and detaches nothing, and OnErrorEntriesChanged stops
            // forwarding to the accessor.
            _debuggerEvents = null;
            _buildEvents = null;
            _solutionEvents = null;
            _documentEvents = null;
            _errorTable = null;
            _errorListAccessor = null;
        }
    }
}
