/*
 * Each test gets a fresh temp folder holding a random 200000-byte release named 1.1.0.exe. It also
 * gets a free loopback port, process environment variables naming that port, and a running server
 * whose state file lives in the folder. Dispose stops the server and deletes the folder. The tests
 * cover session persistence across AuthSession instances, refused sign-ins, offer and download of
 * the served release, a server restart that forgot its tokens, and refused downloads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Runs AuthSession and OnlineUpdates against the stand-in server on a free port; the device
// stand-in comes from stubs/setup.sh.
public class AuthTests : IDisposable {
  readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  readonly string release;
  readonly int port;
  AuthServer server;

  public AuthTests() {
    Directory.CreateDirectory(folder);
    release = Path.Combine(folder, "1.1.0.exe");
    var bytes = new byte[200000];
    new Random().NextBytes(bytes);
    File.WriteAllBytes(release, bytes);
    // Port 0 lets the system pick a free port, and the probe is stopped so the server can bind it.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    Environment.SetEnvironmentVariable("PLUM_AUTH_ORIGIN", "http://127.0.0.1:" + port + "/");
    Environment.SetEnvironmentVariable("PLUM_AUTH_ALLOW_LOOPBACK_HTTP", "1");
    Start("server.json");
  }

  // The second account is bound to a device that is not this one.
  void Start(string state) { server = new AuthServer(port, folder, Path.Combine(folder, state), "alice:secret::Welcome", "bob:secret:" + new string('0', 64)); }

  public void Dispose() { server.Dispose(); Directory.Delete(folder, true); }

  [Fact]
  public async Task SignInRestoreAndSignOut() {
    using (var auth = new AuthSession()) {
      var user = await auth.Login("alice", "secret");
      Assert.Equal("Welcome", user.notice);
      Assert.Equal(user.id, (await auth.GetUser()).id);
    }
    // A new AuthSession still finds alice, so the session outlives the instance that signed in.
    using (var auth = new AuthSession()) {
      Assert.Equal("alice", (await auth.GetUser()).username);
      await auth.Logout();
      Assert.Null(await auth.GetUser());
    }
    using (var auth = new AuthSession()) Assert.False(auth.HasSession);
  }

  [Fact]
  public async Task OfferAcceptAndDownload() {
    // The public key comes from this server's signer, so the manifest it serves verifies.
    var updates = new OnlineUpdates(new ReleaseIdentity(new Version(1, 0, 0, 0)), Path.Combine(folder, "update.json"), server.Signer.PublicKey);
    // With automatic updates off, Offer leaves the release available and Accept adopts it.
    updates.SetAutoUpdate(false);
    using (var auth = new AuthSession()) {
      await auth.Login("alice", "secret");
      updates.Offer(await auth.FetchLatestManifest());
      Assert.True(updates.Accept());
      var active = updates.Active;
      var target = Path.Combine(folder, "download.exe");
      var percent = 0;
      await auth.DownloadPackage(active.Digest, active.Size, target, value => percent = value);
      Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(target));
      Assert.Equal(100, percent);
      await auth.Logout();
    }
  }

  [Fact]
  public async Task WrongPasswordAndAnotherDeviceAreRefused() {
    using (var auth = new AuthSession()) {
      var wrong = await Assert.ThrowsAsync<AuthFailure>(() => auth.Login("alice", "wrong"));
      Assert.Equal("Invalid username or password.", wrong.Message);
      // bob is bound to a device id of 64 zeros, so the server answers 403.
      var device = await Assert.ThrowsAsync<AuthFailure>(() => auth.Login("bob", "secret"));
      Assert.Equal(403, device.Status);
      Assert.False(auth.HasSession);
    }
  }

  [Fact]
  public async Task ASessionTheServerForgotReadsAsSignedOut() {
    using (var auth = new AuthSession()) await auth.Login("alice", "secret");
    server.Dispose();
    // A new state file gives the restarted server no tokens, so the stored one is unknown.
    Start("restarted.json");
    using (var auth = new AuthSession()) {
      Assert.True(auth.HasSession);
      Assert.Null(await auth.GetUser());
    }
    // After GetUser returned null, no stored session remains.
    using (var auth = new AuthSession()) Assert.False(auth.HasSession);
  }

  [Fact]
  public async Task SignedOutOrUnknownPackagesAreRefused() {
    using (var auth = new AuthSession()) {
      Assert.Equal(401, (await Assert.ThrowsAsync<AuthFailure>(() => auth.RequireUser())).Status);
      var digest = new string('a', 64);
      // Without a session the server answers 401 before looking up the digest.
      Assert.Equal(401, (await Assert.ThrowsAsync<AuthFailure>(() => auth.DownloadPackage(digest, 100, Path.Combine(folder, "a.exe"), null))).Status);
      await auth.Login("alice", "secret");
      // Signed in, the unknown digest gets a 404, which the test expects as an IOException.
      await Assert.ThrowsAsync<IOException>(() => auth.DownloadPackage(digest, 100, Path.Combine(folder, "b.exe"), null));
      await auth.Logout();
    }
  }
}
