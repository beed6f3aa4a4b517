using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix {
  /// <summary>
  /// The show_diff tool: open the IDE's diff viewer over a file Claude is about to change,
  /// and, when asked to wait, hand back the file as the user left it when they close the window.
  ///
  /// The proposal is written to a file under the temp directory so the diff runs over two
  /// real files. The file being reviewed is never written by this tool.
  /// </summary>
  internal sealed class DiffTools {

    readonly JoinableTaskFactory _jtf;
    readonly IServiceProvider _services;
    readonly ReviewSettings _settings;
    readonly Func<CancellationToken, Task> _showWindow;

    public DiffTools(
        JoinableTaskFactory jtf, IServiceProvider services, ReviewSettings settings,
        Func<CancellationToken, Task> showWindow) {
      _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
      _services = services ?? throw new ArgumentNullException(nameof(services));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _showWindow = showWindow ?? throw new ArgumentNullException(nameof(showWindow));
    }

    public async Task<string> ShowDiffAsync(string argumentsJson, CancellationToken ct) {
      var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
      var filePath = JsonScanner.Get(args, "file_path");
      var proposed = JsonScanner.Get(args, "proposed_content");
      var title = JsonScanner.Get(args, "title");
      var raw = JsonScanner.GetRaw(args, "wait_for_review");
      // An explicit wait_for_review wins over the setting; only the literal true (after trimming)
      // counts, so "false", "1" or a quoted string all mean do not wait.
      var wait = raw != null ? raw.Trim() == "true" : _settings.RequireReview;

      if (string.IsNullOrEmpty(filePath)) return Failure("file_path is required.");
      // Null and empty differ here: an empty proposal is a valid request to empty the file, only a
      // missing one is rejected.
      if (proposed == null) {
        return Failure("proposed_content is required (pass the full proposed text of the file).");
      }

      var stopwatch = Stopwatch.StartNew();
      string current;
      try {
        // A file that does not exist compares as empty, so proposing content for a new file shows
        // every line as added.
        current = File.Exists(filePath) ? File.ReadAllText(filePath) : "";
      } catch (Exception e) {
        return Failure("Could not read '" + filePath + "': " + e.Message);
      }
      // Ordinal comparison, so a change of case or line endings alone still opens the diff.
      if (string.Equals(current, proposed, StringComparison.Ordinal)) {
        return new JsonWriter()
          .BeginObject()
            .Prop("success", true).Prop("shown", false).Prop("identical", true)
            .Prop("note", "The proposed content is identical to the file; nothing to show.")
            .Prop("filePath", filePath).Prop("bindingMethod", DteTools.BindingMethod)
          .EndObject().ToString();
      }

      // The proposal has to exist as a file to review: the diff viewer wants two real ones.
      // Writing it under the system temp directory leaves the project untouched.
      string proposedPath;
      try {
        var dir = Path.Combine(Path.GetTempPath(), "vs-claude-mcp-diff");
        Directory.CreateDirectory(dir);
        // A fresh name per call, so two reviews of files that share a name never share a staged
        // file; the extension stays last for the viewer.
        proposedPath = Path.Combine(
          dir, Path.GetFileNameWithoutExtension(filePath) + "." + Guid.NewGuid().ToString("N") + ".proposed" + Path.GetExtension(filePath));
        File.WriteAllText(proposedPath, proposed);
      } catch (Exception e) {
        return Failure("Could not stage the proposed content: " + e.Message);
      }

      // Opening the window is UI work; anything after that is not, so the main thread is
      // only asked for while it is actually needed.
      await _jtf.SwitchToMainThreadAsync(ct);

      // Stays null when not waiting; the wait below checks it as well as the flag, so an open that
      // fails to attach it never blocks.
      CloseWatcher watcher = null;
      try {
        var diff = _services.GetService(typeof(SVsDifferenceService)) as IVsDifferenceService;
        if (diff == null) {
          // Each early return leaves the main thread first so the JSON work and caller
          // continuation do not run on the UI thread.
          await TaskScheduler.Default;
          return Failure("The VS difference service is unavailable.");
        }
        var name = Path.GetFileName(filePath);
        // The right side is marked temporary so the viewer treats it as scratch; the user's edits
        // go to proposedPath, which is read back after close.
        var frame = diff.OpenComparisonWindow2(
          filePath, proposedPath,
          string.IsNullOrEmpty(title) ? name + " (proposed)" : title,
          "Claude's proposed change to " + filePath,
          name + " (current)", name + " (proposed - editable)",
          "{0} => {1}", null, (uint)__VSDIFFSERVICEOPTIONS.VSDIFFOPT_RightFileIsTemporary);
        if (frame == null) {
          await TaskScheduler.Default;
          return Failure("The comparison window could not be opened.");
        }
        if (wait) {
          watcher = new CloseWatcher();
          // The watcher is attached before control leaves the main thread, so a close right after
          // opening is still seen.
          frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, watcher);
        }
      } catch (Exception e) {
        await TaskScheduler.Default;
        return Failure("Opening the comparison failed: " + e.Message);
      }

      await TaskScheduler.Default;

      bool closed = false;
      string reviewed = null;
      var edited = false;
      if (wait && watcher != null) {
        // Closing is the end of the review whether or not anything was saved.
        closed = await watcher.WaitAsync(ct).ConfigureAwait(false);
        try {
          if (File.Exists(proposedPath)) {
            reviewed = File.ReadAllText(proposedPath);
            // Edits count only if saved to proposedPath before close; unsaved changes in the
            // window are not seen here.
            edited = !string.Equals(reviewed, proposed, StringComparison.Ordinal);
          }
        } catch (Exception e) {
          // A failed read is logged, not returned: the response still succeeds with
          // reviewedContent null and editedDuringReview false.
          BridgeLog.Write("diff: could not read reviewed content: " + e.Message);
        }
      }

      var writer = new JsonWriter();
      writer.BeginObject()
        .Prop("success", true).Prop("shown", true).Prop("identical", false)
        .Prop("filePath", filePath).Prop("proposedPath", proposedPath)
        .Prop("waited", wait).Prop("closed", closed)
        .Prop("requireReviewSetting", _settings.RequireReview)
        .Prop("durationMs", (int)stopwatch.ElapsedMilliseconds)
        .Prop("bindingMethod", DteTools.BindingMethod);
      if (wait) {
        writer
          .Prop("editedDuringReview", edited)
          .Prop("reviewedContent", reviewed)
          .Prop("note", edited
            ? "The reviewed content differs from what was proposed: the user edited it. " +
              "Apply reviewedContent, not your original proposal."
            : !closed
            ? "The wait was cancelled while the window was still open; the review has not ended. " +
              "Confirm with the user before applying."
            : "The window was closed with the proposal unchanged. Closing is not approval " +
              "on its own -- confirm with the user before applying.");
      } else {
        writer.Prop("note",
          "Shown without waiting. This tool does not change the file; apply the change " +
          "separately once the user has agreed.");
      }
      return writer.EndObject().ToString();
    }

    /// <summary>
    /// Open the Wheelhouse tool window without a diff.
    /// </summary>
    public async Task<string> ShowStatusWindowAsync(string argumentsJson, CancellationToken ct) {
      try {
        await _showWindow(ct).ConfigureAwait(false);
        return new JsonWriter()
          .BeginObject()
            .Prop("success", true).Prop("shown", true)
            .Prop("note",
              "The Wheelhouse window is open in Visual Studio. It shows the Claude Code " +
              "session and recent activity; the 'require review before edits' setting is " +
              "behind the panel's gear button.")
            .Prop("requireReviewSetting", _settings.RequireReview)
            .Prop("bindingMethod", DteTools.BindingMethod)
          .EndObject().ToString();
      } catch (Exception e) {
        return Failure("Could not open the status window: " + e.Message);
      }
    }

    static string Failure(string message) =>
      new JsonWriter()
        .BeginObject().Prop("success", false).Prop("error", message)
        .Prop("bindingMethod", DteTools.BindingMethod)
      .EndObject().ToString();

    /// <summary>
    /// Completes when the diff window is closed.
    /// </summary>
    sealed class CloseWatcher : IVsWindowFrameNotify3 {
      readonly TaskCompletionSource<bool> _closed =
        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

      public async Task<bool> WaitAsync(CancellationToken ct) {
        // Cancellation ends the wait as "not closed" rather than throwing.
        using (ct.Register(() => _closed.TrySetResult(false))) {
          return await _closed.Task.ConfigureAwait(false);
        }
      }

      public int OnClose(ref uint pgrfSaveOptions) {
        _closed.TrySetResult(true);
        return VSConstants.S_OK;
      }

      public int OnShow(int fShow) => VSConstants.S_OK;
      public int OnMove(int x, int y, int w, int h) => VSConstants.S_OK;
      public int OnSize(int x, int y, int w, int h) => VSConstants.S_OK;
      public int OnDockableChange(int fDockable, int x, int y, int w, int h) => VSConstants.S_OK;
    }
  }
}
