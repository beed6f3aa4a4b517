using System;
using System.IO;

namespace VsClaudeMcp.Vsix {

  /// <summary>
  /// One flag: whether Claude must show the review diff and wait before a file change
  /// goes to disk. It is persisted under the local application data folder.
  /// </summary>
  internal sealed class ReviewSettings {

    static readonly string StatePath = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VsClaudeMcp", "review.state");

    int _requireReview;

    public bool RequireReview {
      get => System.Threading.Volatile.Read(ref _requireReview) != 0;
      set => System.Threading.Volatile.Write(ref _requireReview, value ? 1 : 0);
    }

    public event EventHandler Changed;

    public void Set(bool value) {
      // No write and no Changed event when the value is unchanged, so repeated sets are cheap and
      // listeners fire only on real changes.
      if (RequireReview == value) return;
      RequireReview = value;
      Save(value);
      // The event fires even if Save failed, so the in-memory value can differ from the persisted
      // one until the next successful save.
      Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Load() {
      try {
        if (!File.Exists(StatePath)) return;
        // Only a stored "1" turns the flag on; any other content, including corrupt text, reads as
        // off.
        RequireReview = File.ReadAllText(StatePath).Trim() == "1";
        BridgeLog.Write("review: restored 'require review' = " + RequireReview);
      } catch (Exception e) {
        BridgeLog.Write("review: could not restore the setting: " + e.Message);
      }
    }

    static void Save(bool value) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        File.WriteAllText(StatePath, value ? "1" : "0");
      } catch (Exception e) {
        BridgeLog.Write("review: could not persist the setting: " + e.Message);
      }
    }
  }
}
