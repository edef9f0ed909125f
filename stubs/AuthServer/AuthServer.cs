// Stand-in for the sign-in and update server that AuthSession talks to, for runs and tests on this
// machine; not the real service. Usage:
//   AuthServer PORT RELEASE-FOLDER STATE-FILE USERNAME:PASSWORD[:DEVICE-ID[:NOTICE]]...
// It listens on http://127.0.0.1:PORT/, prints the base64 X‖Y of the P-256 key it signs manifests
// with, and publishes the folder's files, each named by its version (1.1.0.exe). Account ids,
// device bindings and tokens are kept in STATE-FILE, so sessions outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AuthServer : IDisposable {
  sealed class Account { public string Id, Username, Password, Device, Notice; }
  sealed class Release { public string Path, Sha256; public long Size; }
  sealed class Saved { public Dictionary<string, string> ids { get; set; } public Dictionary<string, string> devices { get; set; } public Dictionary<string, string> tokens { get; set; } }

  readonly HttpListener listener = new HttpListener();
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
  readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
  readonly List<Release> releases = new List<Release>();
  readonly string latest, statePath;
  public readonly ManifestSigner Signer = new ManifestSigner();

  public AuthServer(int port, string releaseFolder, string statePath, params string[] accountArgs) {
    this.statePath = statePath;
    var saved = File.Exists(statePath) ? json.Deserialize<Saved>(File.ReadAllText(statePath))
      : new Saved { ids = new Dictionary<string, string>(), devices = new Dictionary<string, string>(), tokens = new Dictionary<string, string>() };
    foreach (var arg in accountArgs) {
      var parts = arg.Split(new[] { ':' }, 4);
      string id, device;
      saved.ids.TryGetValue(parts[0], out id);
      saved.devices.TryGetValue(parts[0], out device);
      accounts[parts[0]] = new Account {
        Id = id ?? Guid.NewGuid().ToString(), Username = parts[0], Password = parts[1],
        Device = parts.Length > 2 && parts[2] != "" ? parts[2] : device, Notice = parts.Length > 3 ? parts[3] : null
      };
    }
    foreach (var pair in saved.tokens)
      if (accounts.ContainsKey(pair.Value)) tokens[pair.Key] = accounts[pair.Value];
    // Issued grows with the version: the oldest release is issue 1.
    var versions = Directory.GetFiles(releaseFolder, "*.exe").OrderBy(path => Version.Parse(Path.GetFileNameWithoutExtension(path))).ToList();
    using (var sha = SHA256.Create())
      foreach (var path in versions)
        releases.Add(new Release { Path = path, Size = new FileInfo(path).Length,
          Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant() });
    if (releases.Count > 0) {
      var newest = releases[releases.Count - 1];
      latest = Signer.Sign(Path.GetFileNameWithoutExtension(newest.Path), releases.Count, newest.Sha256, newest.Size);
    }
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    new Thread(Serve) { IsBackground = true }.Start();
  }

  public static void Main(string[] args) {
    using (var server = new AuthServer(int.Parse(args[0]), args[1], args[2], args.Skip(3).ToArray())) {
      Console.WriteLine("key " + server.Signer.PublicKey);
      Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
      Thread.Sleep(Timeout.Infinite);
    }
  }

  // One request at a time, so the dictionaries need no lock.
  void Serve() {
    while (true) {
      HttpListenerContext context;
      try { context = listener.GetContext(); } catch (Exception) { return; }
      try { Handle(context.Request, context.Response); } catch (Exception) { context.Response.Abort(); }
    }
  }

  void Handle(HttpListenerRequest request, HttpListenerResponse response) {
    var route = request.HttpMethod + " " + request.Url.AbsolutePath;
    var device = request.Headers["X-Bradaza-HWID"];
    var bearer = request.Headers["Authorization"] ?? "";
    var presented = bearer.StartsWith("Bearer ") ? bearer.Substring(7) : "";
    Account account;
    tokens.TryGetValue(presented, out account);
    var package = Regex.Match(route, "^GET /v1/packages/([a-f0-9]{64})[.]exe$");
    if (route == "POST /v1/login") {
      var body = json.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
      if (!accounts.TryGetValue(body["username"] as string ?? "", out account) || account.Password != body["password"] as string) {
        Reply(response, 401, new { code = "INVALID_CREDENTIALS" });
        return;
      }
      // The first device that signs in owns the account.
      if (account.Device == null) account.Device = device;
      if (account.Device != device) { Reply(response, 403, new { code = "HWID_MISMATCH" }); return; }
      var bytes = new byte[32];
      using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
      var token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
      tokens[token] = account;
      Save();
      Reply(response, 200, new { token, user = User(account) });
    } else if (route == "GET /v1/session") {
      if (account == null) Reply(response, 401, new { code = "UNAUTHORIZED" });
      else if (account.Device != device) Reply(response, 403, new { code = "HWID_MISMATCH" });
      else Reply(response, 200, new { user = User(account) });
    } else if (route == "POST /v1/logout") {
      tokens.Remove(presented);
      Save();
      Reply(response, 200, new { });
    } else if (route == "GET /v1/latest") {
      if (latest == null) Reply(response, 404, new { code = "NOT_FOUND" });
      else Reply(response, 200, latest);
    } else if (package.Success) {
      var release = releases.FirstOrDefault(r => r.Sha256 == package.Groups[1].Value);
      if (account == null || account.Device != device) Reply(response, 401, new { code = "UNAUTHORIZED" });
      else if (release == null) Reply(response, 404, new { code = "NOT_FOUND" });
      else {
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = release.Size;
        using (var file = File.OpenRead(release.Path)) file.CopyTo(response.OutputStream);
        response.Close();
      }
    } else Reply(response, 404, new { code = "NOT_FOUND" });
  }

  static object User(Account account) {
    return new { id = account.Id, username = account.Username, role = "member", notice = account.Notice };
  }

  // A string body is sent as it is; anything else as JSON.
  void Reply(HttpListenerResponse response, int status, object body) {
    var bytes = Encoding.UTF8.GetBytes(body as string ?? json.Serialize(body));
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.Close();
  }

  void Save() {
    File.WriteAllText(statePath, json.Serialize(new Saved {
      ids = accounts.Values.ToDictionary(a => a.Username, a => a.Id),
      devices = accounts.Values.Where(a => a.Device != null).ToDictionary(a => a.Username, a => a.Device),
      tokens = tokens.ToDictionary(t => t.Key, t => t.Value.Username)
    }));
  }

  public void Dispose() { listener.Close(); }
}
