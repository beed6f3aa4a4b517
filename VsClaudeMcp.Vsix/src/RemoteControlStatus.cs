using System;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
  // The Claude app's Remote Control listing, offered from inside the panel.
  //
  // These classes are deliberately UI-free: the offer, the frames and the status transitions
  // need no panel to be exercised.

  /// <summary>
  /// What the panel advertises about Remote Control, read from the relay's initialize result.
  /// An explicit `false` on remote_control_available withdraws the offer; anything else leaves
  /// it available.
  /// </summary>
  internal sealed class RemoteControlOffer
  {
    public bool Available { get; private set; }
    public bool AutoEnable { get; private set; }
    public bool AutoOnByDefault { get; private set; }

    public static RemoteControlOffer Parse(JObject initializeResponse)
    {
      // A null response means "no flags": the offer is available, and both auto settings are off.
      JObject result = initializeResponse ?? new JObject();
      return new RemoteControlOffer
      {
        Available = !((bool?)result["remote_control_available"] == false),
        AutoEnable = (bool?)result["remote_control_auto_enable"] == true,
        AutoOnByDefault = (bool?)result["remote_control_auto_on_by_default"] == true
      };
    }
  }

  /// <summary>
  /// One Remote Control state event reported by the relay, with the transport epoch it came
  /// from, so a late frame from an earlier attempt can be told apart.
  /// </summary>
  internal sealed class RemoteControlFrame
  {
    public string State { get; set; }
    public string Detail { get; set; }
    public long Epoch { get; set; }
  }

  /// <summary>
  /// Where the panel's Remote Control got to. Immutable: every transition answers with a new
  /// value, so a reader always sees one coherent snapshot.
  /// </summary>
  internal sealed class RemoteControlStatus
  {
    public string State { get; private set; }            // attaching | connected | ready | failed | policy_disabled
    public string Detail { get; private set; }
    public string SessionUrl { get; private set; }
    public string BridgeSessionId { get; private set; }
    public long Epoch { get; private set; }

    /// <summary>Why Remote Control was not available at all.</summary>
    public string Error { get; private set; }

    /// <summary>
    /// The shared default with no state and no error: On and Failed are false and Indicator returns
    /// null.
    /// </summary>
    public static readonly RemoteControlStatus Off = new RemoteControlStatus();

    public bool On
    {
      // Attaching already counts as on; failure states and any error do not.
      get { return Error == null && State != null && !Failed; }
    }

    public bool Failed
    {
      get { return State == "failed" || State == "policy_disabled" || Error != null; }
    }

    public static RemoteControlStatus Attaching()
    {
      return new RemoteControlStatus { State = "attaching" };
    }

    public RemoteControlStatus Accepted(JObject response)
    {
      JObject result = response ?? new JObject();
      return new RemoteControlStatus
      {
        State = "connected",
        SessionUrl = (string)result["session_url"],
        BridgeSessionId = (string)result["bridge_session_id"],
        Epoch = (long?)result["bridge_epoch"] ?? 0
      };
    }

    public RemoteControlStatus Reports(string state, string detail, long epoch)
    {
      // A frame from an earlier transport epoch is stale and ignored.
      if (epoch < Epoch) return this;
      return new RemoteControlStatus
      {
        State = state,
        Detail = detail,
        Epoch = epoch,
        SessionUrl = SessionUrl,
        BridgeSessionId = BridgeSessionId
      };
    }

    public static RemoteControlStatus Refused(string error)
    {
      // A null reason gets a default, so Error is never null here and the status always reads as
      // failed.
      return new RemoteControlStatus { Error = error ?? "the session refused it" };
    }

    /// <summary>
    /// The toolbar text for this status: connected or ready -> "remote control: on", the
    /// policy state -> "remote control: blocked", failed -> "remote control: failed". null
    /// when RC was never asked for.
    /// </summary>
    public string Indicator()
    {
      if (Error != null) return "remote control: unavailable";
      switch (State)
      {
        case "attaching": return "remote control: connecting";
        case "connected":
        case "ready": return "remote control: on";
        case "failed": return "remote control: failed";
        case "policy_disabled": return "remote control: blocked";
        default: return State == null ? (string)null : "remote control: " + State;
      }
    }

    /// <summary>A line explaining the status: a listed session, or what refused / went wrong,
    /// with the detail and the url when there is one.</summary>
    public string Explain()
    {
      if (Error != null) return "Remote Control is not available: " + Error;

      string line;
      if (State == "ready" || State == "connected")
      {
        line = "This session is listed in Remote Control in the Claude app.";
      }
      else if (State == "failed" || State == "policy_disabled")
      {
        line = "This session could not be offered to the Claude app.";
      }
      else
      {
        line = "Offering this session to the Claude app.";
      }

      if (!string.IsNullOrEmpty(Detail)) line = line + "\n" + Detail;
      if (!string.IsNullOrEmpty(SessionUrl)) line = line + "\n" + SessionUrl;
      return line;
    }

    /// <summary>What the Claude app will call this session: the project's name, suffixed the way
    /// Visual Studio titles its own window.</summary>
    public static string NameFor(string solutionOrFolder)
    {
      if (string.IsNullOrWhiteSpace(solutionOrFolder)) return "Visual Studio";
      // Trailing separators are removed so that "C:\src\App\" yields "App".
      string open = solutionOrFolder.Trim().TrimEnd('\\', '/');
      string slash = open.Length == 0 ? null : System.IO.Path.GetFileName(open);
      // GetFileName gives "" for a path like "C:", so the whole trimmed text is used.
      if (string.IsNullOrEmpty(slash)) slash = open; // a bare drive, UNC share or drive-relative path
      return string.IsNullOrEmpty(slash) ? "Visual Studio" : slash + " — Visual Studio";
    }
  }
}
