/*
 * Tracks which signed release manifest the launcher has adopted, keeps that choice and an
 * auto-update setting in a small JSON file, and starts the launcher window. OnlineUpdates loads
 * saved state when constructed. Offer takes fetched manifest text, checks it with
 * ReleaseManifest.Parse against the public key, rejects any issued earlier than the highest seen,
 * then adopts it, holds it as available, or drops it. Accept and SetAutoUpdate promote a held
 * release, changes are written through TrySave, and one lock guards all state.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class OnlineUpdates {
  const string DefaultKey = "Lm2eoWoY1/KnySZ06P31SO2Ssnc7B9XmSmq7E9pqfZlUD+NJsQK7UoAqo9zl933mZ6Ri6l+l41O6wWEDg7la3w==";
  /// <summary>
  /// Shape of the state file; the lowercase property names are the JSON keys written and read.
  /// </summary>
  sealed class State { public bool autoUpdate { get; set; } public long highestIssued { get; set; } public string manifest { get; set; } }

  readonly object sync = new object();
  readonly string statePath;
  readonly string publicKey;
  readonly ReleaseIdentity pinned;
  ReleaseIdentity accepted;
  ReleaseIdentity available;
  /// <summary>
  /// Largest Issued value seen from the file, the saved manifest or offers; Offer never lowers it,
  /// and it blocks replayed older manifests.
  /// </summary>
  long highestIssued;
  public bool AutoUpdate { get; private set; }
  public string LastError { get; private set; }
  public bool Checked { get; private set; }

  public OnlineUpdates(ReleaseIdentity pinned, string statePath = null, string publicKey = DefaultKey) {
    this.pinned = pinned;
    this.publicKey = publicKey;
    this.statePath = statePath ?? Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plum", "update.json");
    AutoUpdate = true;
    Load();
  }

  /// <summary>
  /// A saved manifest wins only when newer than the pinned build, so a newer installed build
  /// outranks a stale saved choice.
  /// </summary>
  public ReleaseIdentity Active { get { lock (sync) return accepted != null && accepted.NewerThan(pinned) ? accepted : pinned; } }
  public ReleaseIdentity Available { get { lock (sync) return available; } }

  void Load() {
    try {
      // A missing file or one over 16384 bytes leaves the defaults: auto-update on, nothing
      // accepted.
      if (!File.Exists(statePath) || new FileInfo(statePath).Length > 16384) return;
      var stored = new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(statePath, Encoding.UTF8));
      if (stored == null) return;
      AutoUpdate = stored.autoUpdate;
      // A negative stored counter is clamped to 0.
      highestIssued = Math.Max(0, stored.highestIssued);
      if (stored.manifest != null) {
        try {
          accepted = ReleaseManifest.Parse(stored.manifest, publicKey);
          // The saved manifest's own issue time raises the floor, so a lowered counter in the file
          // cannot let an older manifest back in.
          highestIssued = Math.Max(highestIssued, accepted.Issued);
        } catch (InvalidDataException) { accepted = null; }
      }
    } catch (Exception) { accepted = null; }
  }

  void Save() {
    var text = new JavaScriptSerializer().Serialize(new State {
      autoUpdate = AutoUpdate, highestIssued = highestIssued,
      manifest = accepted == null ? null : accepted.Manifest
    });
    Directory.CreateDirectory(Path.GetDirectoryName(statePath));
    // Writing to a unique temp file and then replacing keeps the old state intact if writing
    // fails; finally removes the temp if it was not consumed.
    var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllText(temp, text, new UTF8Encoding(false));
      if (File.Exists(statePath)) File.Replace(temp, statePath, null); else File.Move(temp, statePath);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }

  /// <summary>
  /// I/O and permission failures are ignored, so the decision stands in memory even when the file
  /// cannot be written.
  /// </summary>
  void TrySave() { try { Save(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

  // Returns true when the change itself should start an update now.
  public bool SetAutoUpdate(bool enabled) {
    lock (sync) {
      AutoUpdate = enabled;
      bool start = false;
      // Turning auto-update on adopts a release that was waiting for confirmation.
      if (enabled && available != null) { accepted = available; available = null; start = true; }
      TrySave();
      return start;
    }
  }
  public bool Accept() {
    lock (sync) {
      if (available == null) return false;
      accepted = available; available = null; TrySave(); return true;
    }
  }

  // Returns true when automatic policy adopted the offered release.
  public bool Offer(string text) {
    lock (sync) {
      Checked = true;
      if (text == null) { LastError = null; return false; }
      ReleaseIdentity candidate;
      try { candidate = ReleaseManifest.Parse(text, publicKey); }
      catch (InvalidDataException e) { LastError = e.Message; return false; }
      // An authentic but older manifest is a replay or a mirror serving stale
      // content. Keep cycling proof against the newest identity we have seen.
      if (candidate.Issued < highestIssued) { LastError = "The server offered an older update manifest. It was ignored."; return false; }
      LastError = null;
      // With highestIssued 5, a candidate issued at 5 gives changed false and no save when it is
      // not newer; one issued at 6 is saved to record the new mark.
      var changed = candidate.Issued > highestIssued;
      highestIssued = candidate.Issued;
      // The same effective release that Active reports.
      var installed = accepted != null && accepted.NewerThan(pinned) ? accepted : pinned;
      if (!candidate.NewerThan(installed)) { available = null; if (changed) TrySave(); return false; }
      if (AutoUpdate) { accepted = candidate; available = null; TrySave(); return true; }
      available = candidate; TrySave(); return false;
    }
  }

  public void Fail(string message) { lock (sync) { Checked = true; LastError = message; } }
}

public class AuthUser { public string id { get; set; } public string username { get; set; } public string role { get; set; } public string notice { get; set; } }
public class AuthReply { public string token { get; set; } public AuthUser user { get; set; } public string code { get; set; } }
public class AuthFailure : Exception {
  public int Status { get; private set; }
  public AuthFailure(int status, string message) : base(message) { Status = status; }
}

static class Program {
  /// <summary>The running build: its assembly version, with no manifest and no package.</summary>
  internal static readonly ReleaseIdentity Running = new ReleaseIdentity(typeof(Program).Assembly.GetName().Version);

  /// <summary>
  /// Windows Forms needs a single-threaded apartment on the UI thread.
  /// </summary>
  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    // The auth session is disposed once the window's message loop ends.
    using (var auth = new AuthSession())
      Application.Run(new LauncherWindow(auth, new OnlineUpdates(Running)));
  }
}
