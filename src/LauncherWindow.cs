/*
 * Builds a fixed-size window where the sign-in fields and the signed-in label share one spot, and
 * ShowUser chooses which set is visible. On load it restores the session and hands the latest
 * manifest to the update policy. It then installs if the active release is newer than the running
 * build. Sign-in, the checkbox and the Update button reach the same install step when their call
 * reports an adopted release. Install downloads the package, starts it and closes the window, and
 * Run turns any exception from a job into the status text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The launcher's one window: sign-in and sign-out, the update check and policy, and the install
/// of the active release. Every failure is shown in the status line.
/// </summary>
sealed class LauncherWindow : Form {
  readonly AuthSession auth;
  readonly OnlineUpdates updates;
  readonly Label user, status;
  readonly TextBox name, password;
  readonly Button signIn, signOut, update;
  readonly CheckBox autoUpdate;
  readonly ProgressBar progress;

  public LauncherWindow(AuthSession auth, OnlineUpdates updates) {
    this.auth = auth;
    this.updates = updates;
    Text = "Launcher";
    ClientSize = new Size(380, 180);
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    // The label sits where the name and password boxes do, and only one of them is visible at a
    // time.
    user = Add(new Label { Location = new Point(12, 12), Size = new Size(264, 44) });
    name = Add(new TextBox { Location = new Point(12, 12), Width = 128 });
    password = Add(new TextBox { Location = new Point(148, 12), Width = 128, UseSystemPasswordChar = true });
    signIn = Add(new Button { Text = "Sign in", Location = new Point(284, 10), Width = 84 });
    signOut = Add(new Button { Text = "Sign out", Location = new Point(284, 10), Width = 84 });
    autoUpdate = Add(new CheckBox { Text = "Install updates automatically", Location = new Point(12, 66), Width = 264, Checked = updates.AutoUpdate });
    update = Add(new Button { Text = "Update", Location = new Point(284, 64), Width = 84 });
    progress = Add(new ProgressBar { Location = new Point(12, 100), Width = 356 });
    status = Add(new Label { Location = new Point(12, 132), Size = new Size(356, 40) });
    ShowUser(null);
    ShowUpdates();
    Load += Start;
    signIn.Click += async (s, e) => await Run(SignIn);
    signOut.Click += async (s, e) => await Run(async () => { await auth.Logout(); ShowUser(null); });
    // The bool from SetAutoUpdate or Accept tells Adopt whether to start an install right away.
    autoUpdate.CheckedChanged += async (s, e) => await Adopt(updates.SetAutoUpdate(autoUpdate.Checked));
    update.Click += async (s, e) => await Adopt(updates.Accept());
  }

  T Add<T>(T control) where T : Control { Controls.Add(control); return control; }

  async void Start(object sender, EventArgs e) {
    await Run(async () => ShowUser(await auth.GetUser()));
    // A failed fetch goes to Fail instead of ending Start, so ShowUpdates and the install check
    // below still run.
    try { updates.Offer(await auth.FetchLatestManifest()); }
    catch (Exception error) { updates.Fail(error.Message); }
    ShowUpdates();
    // Covers a release adopted by this check as well as one accepted earlier but not installed.
    if (updates.Active.NewerThan(Program.Running)) await Run(Install);
  }

  async Task SignIn() {
    // If Login throws, Run catches it before the password box is cleared, so the typed password
    // stays.
    ShowUser(await auth.Login(name.Text, password.Text));
    password.Text = "";
    ShowUpdates();
    // Called without Run because SignIn itself runs inside Run, which then reports a download
    // failure.
    if (updates.Active.NewerThan(Program.Running)) await Install();
  }

  async Task Adopt(bool start) {
    ShowUpdates();
    if (start) await Run(Install);
  }

  async Task Install() {
    var release = updates.Active;
    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plum", "Downloads");
    Directory.CreateDirectory(folder);
    // DownloadPackage creates the file new, so every try gets a name of its own.
    var path = Path.Combine(folder, release.Version + "-" + Guid.NewGuid().ToString("N") + ".exe");
    status.Text = "Downloading " + release.Version + "...";
    try {
      // BeginInvoke moves each progress value onto the window's thread, so the callback may run on
      // any thread.
      await auth.DownloadPackage(release.Digest, release.Size, path, percent => BeginInvoke((Action)(() => progress.Value = percent)));
    } catch { File.Delete(path); throw; }
    Process.Start(path);
    Close();
  }

  async Task Run(Func<Task> job) {
    try { await job(); } catch (Exception error) { status.Text = error.Message; }
  }

  void ShowUser(AuthUser signedIn) {
    user.Text = signedIn == null ? "" : "Signed in as " + signedIn.username + (signedIn.notice == null ? "" : "\n" + signedIn.notice);
    user.Visible = signOut.Visible = signedIn != null;
    name.Visible = password.Visible = signIn.Visible = signedIn == null;
  }

  void ShowUpdates() {
    var available = updates.Available;
    update.Enabled = available != null;
    // An available update takes precedence over the last error, and with neither the status is
    // cleared.
    status.Text = available != null ? "Update " + available.Version + " is available." : updates.LastError ?? "";
  }
}
