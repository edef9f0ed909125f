/*
 * Keeps a desktop client's bearer session against one configured HTTPS origin. The constructor
 * validates that origin, builds a redirect-free HttpClient and restores a DPAPI-protected token
 * file named after a hash of the origin. Login, GetUser, Logout and DownloadPackage each hold the
 * one-slot gate, so the in-memory token and the session file change under one call at a time;
 * FetchLatestManifest skips the gate because it sends no credentials. Every session request goes
 * through Send, which adds the client and device headers, caps the body and maps status codes to
 * AuthFailure. The device identity is a hash of the registry machine GUID and a firmware UUID,
 * computed once and reused.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Small typed client for the server-owned login/session contract. Session
/// operations and package downloads are serialized through one gate; every
/// small JSON response is read only up to a strict 16 KiB cap before
/// deserialization.
/// </summary>
public sealed class AuthSession : IDisposable {
    /// <summary>
    /// Null when the constructor rejects the origin; Configured reports this, and Send refuses to
    /// run without it.
    /// </summary>
    readonly HttpClient client;
    /// <summary>
    /// Allows one holder at a time. ReadSavedToken, SaveSession and ForgetSession are only called
    /// from the constructor or by a method that already holds it.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Strings over 16 KiB or nesting deeper than eight levels make Deserialize throw, which Send
    /// turns into a 503.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
    /// <summary>
    /// The Lazy caches the task itself, so the identity is read once on the thread pool and a
    /// failure is cached too: every later request awaits the same faulted task and gets the same
    /// AuthFailure.
    /// </summary>
    readonly Lazy<Task<string>> hardware = new Lazy<Task<string>>(() => Task.Run(() => DeviceIdentity()));
    /// <summary>
    /// When set, this is 43 URL-safe base64 characters; null means signed out. It is only ever set
    /// once client exists, so a non-null token implies Configured.
    /// </summary>
    string token;
    /// <summary>
    /// Null when the origin was rejected; File.Exists(null) is false, so the file helpers then act
    /// as if nothing was saved.
    /// </summary>
    string sessionPath;
    /// <summary>
    /// With a null buffer and size zero this only reports the size needed; otherwise it copies the
    /// table and returns its size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[] buffer, uint size);

    /// <summary>
    /// Deletes the saved file only when it still holds the token being forgotten, so a newer
    /// sign-in saved by another host instance survives. With no token held, an unreadable or
    /// invalid file also matches (both null) and is deleted.
    /// </summary>
    void ForgetSession() {
        var forgotten = token;
        token = null;
        if (sessionPath != null && File.Exists(sessionPath) && ReadSavedToken() == forgotten) File.Delete(sessionPath);
    }

    /// <summary>
    /// Returns null for a missing file, one over 4096 bytes, a DPAPI failure or text that is not
    /// exactly 43 URL-safe base64 characters; the outer catch turns any exception into null as
    /// well.
    /// </summary>
    string ReadSavedToken() {
        try {
            if (!File.Exists(sessionPath) || new FileInfo(sessionPath).Length > 4096) return null;
            var protectedBytes = File.ReadAllBytes(sessionPath);
            // CurrentUser scope: only the same Windows user account can decrypt the file.
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try {
                var value = Encoding.UTF8.GetString(plain);
                // The decrypted bytes are wiped in the finally whether or not the text matches.
                return Regex.IsMatch(value, @"^[A-Za-z0-9_-]{43}$") ? value : null;
            } finally { Array.Clear(plain, 0, plain.Length); }
        } catch { return null; }
    }

    /// <summary>
    /// Called only from the constructor; a bad or missing file simply leaves the host signed out.
    /// </summary>
    void RestoreSession() {
        token = ReadSavedToken();
    }

    /// <summary>
    /// Writes the encrypted token to a uniquely named temporary file beside the target and then
    /// swaps it in, so a failed write leaves the previous file rather than a partial one.
    /// </summary>
    void SaveSession() {
        var bytes = Encoding.UTF8.GetBytes(token);
        var temporary = sessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(sessionPath));
            File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            if (File.Exists(sessionPath)) {
                // Replace is needed when a file exists because Move throws if the destination is
                // already there.
                File.Replace(temporary, sessionPath, null);
            } else {
                File.Move(temporary, sessionPath);
            }
        } catch {
            // Login has already succeeded. Still adopt the token for this host
            // instance so Plum can unlock, but report the actionable persistence
            // failure rather than pretending the next host launch can skip auth.
            throw new AuthFailure(503, "Unable to save your sign-in securely. Check your Windows profile permissions.");
        } finally {
            // Wipes the plain token bytes. After a failure this also removes the leftover
            // temporary file; after a successful swap that file no longer exists.
            Array.Clear(bytes, 0, bytes.Length);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns the 16 bytes at offset 8 of the first record in the kRsmb table whose type byte is 1
    /// and whose length is at least 24. A size mismatch, a bound failure or no such record throws
    /// InvalidDataException.
    /// </summary>
    static Guid FirmwareUuid() {
        const uint kRsmb = 0x52534D42;
        var size = GetSystemFirmwareTable(kRsmb, 0, null, 0);
        // The reported size must cover the 8-byte header and stay within 1 MiB before a buffer is
        // allocated.
        if (size < 8 || size > 1048576) throw new InvalidDataException();
        var table = new byte[size];
        // The copy must return exactly the size first reported.
        if (GetSystemFirmwareTable(kRsmb, 0, table, size) != size) throw new InvalidDataException();
        // Header bytes 4 to 7 declare the record area's length, and the walk stops at the smaller
        // of that and the buffer. checked makes a declared length above int.MaxValue throw instead
        // of wrapping.
        var end = Math.Min(table.Length, 8 + checked((int)BitConverter.ToUInt32(table, 4)));
        // Each record is a formatted part whose second byte is its length, followed by strings
        // ended by two zero bytes; the loop's offset += 2 steps past that pair. Example: a 24-byte
        // record at 8 moves offset to 32, the scan stops on the zero pair, then +2 lands on the
        // next record.
        for (var offset = 8; offset + 4 <= end; offset += 2) {
            var length = table[offset + 1];
            // A length below 4, or one running past end, stops the walk and leads to the throw
            // below.
            if (length < 4 || offset + length > end) break;
            if (table[offset] == 1 && length >= 24) {
                var raw = new byte[16];
                Array.Copy(table, offset + 8, raw, 0, 16);
                return new Guid(raw);
            }
            // Skip the formatted part, then scan forward to the zero pair that ends its strings.
            offset += length;
            while (offset + 1 < end && (table[offset] != 0 || table[offset + 1] != 0)) offset++;
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// SHA-256 over a versioned label, the MachineGuid and the firmware UUID, returned as 64
    /// lowercase hex characters. Any exception along the way, from registry access to parsing,
    /// becomes the same 503 AuthFailure.
    /// </summary>
    internal static string DeviceIdentity() {
        try {
            string machine;
            // Reads the 64-bit registry view whatever the bitness of the process.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                machine = key == null ? "" : Convert.ToString(key.GetValue("MachineGuid"));
            Guid machineId;
            // A missing key or value fails TryParse and ends in the same 503.
            if (!Guid.TryParse(machine, out machineId) || machineId == Guid.Empty) throw new InvalidDataException();
            var firmware = FirmwareUuid();
            // All-zero and all-ones firmware UUIDs are rejected, so a device reporting either gets
            // no identity.
            if (firmware == Guid.Empty || firmware == new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")) throw new InvalidDataException();
            using (var sha = SHA256.Create()) {
                // The label and newline separators are hashed too, so changing either changes
                // every device's ID.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("bradaza-device-v1\n" + machineId.ToString("D") + "\n" + firmware.ToString("D")));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
        catch { throw new AuthFailure(503, "Unable to read this device's HWID. Contact the administrator."); }
    }

    public bool Configured { get { return client != null; } }
    public bool HasSession { get { return token != null; } }

    /// <summary>
    /// A rejected origin leaves client and sessionPath null and returns early, so the instance
    /// reports Configured false instead of throwing.
    /// </summary>
    public AuthSession() {
        // The loopback exception is only for local integration/regression tests. PLUM_AUTH_ORIGIN
        // points the launcher at another server, such as the stand-in in stubs/AuthServer.
        var configuredOrigin = Environment.GetEnvironmentVariable("PLUM_AUTH_ORIGIN") ?? "https://auth.example/";
        if (string.IsNullOrWhiteSpace(configuredOrigin)) return;
        Uri baseUri;
        // The host uses one configured origin and refuses to follow redirects,
        // so a page cannot request an attacker-controlled endpoint or probe
        // same-origin endpoints outside the documented contract.
        if (!Uri.TryCreate(configuredOrigin, UriKind.Absolute, out baseUri)
            || baseUri.UserInfo != "" || baseUri.Query != "" || baseUri.Fragment != "" || baseUri.AbsolutePath != "/") return;
        // Plain http is accepted only for a literal loopback IP and only when
        // PLUM_AUTH_ALLOW_LOOPBACK_HTTP is exactly 1; a host name such as localhost fails
        // IPAddress.TryParse.
        bool loopback = baseUri.Scheme == "http"
            && Environment.GetEnvironmentVariable("PLUM_AUTH_ALLOW_LOOPBACK_HTTP") == "1"
            && IPAddress.TryParse(baseUri.Host, out var loopbackAddress)
            && IPAddress.IsLoopback(loopbackAddress);
        if (baseUri.Scheme != "https" && !loopback) return;
        // This setting is process-wide, so it affects every ServicePoint and not just this client.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Cookies are off and the system proxy is bypassed; the session travels only in the Bearer
        // header.
        client = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
        });
        client.BaseAddress = baseUri;
        // This 10-second timeout is the only bound on Send, which passes no cancellation token.
        client.Timeout = TimeSpan.FromSeconds(10);
        using (var sha = SHA256.Create()) {
            // Each origin gets its own file, named with the uppercase hex SHA-256 of the
            // normalized origin: 64 characters plus .bin.
            var originHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(baseUri.AbsoluteUri))).Replace("-", "");
            sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plum", "Sessions", originHash + ".bin");
        }
        // Existing saved sessions are reusable after restart; explicit
        // sign-out removes the file.
        RestoreSession();
    }

    /// <summary>
    /// The saved file is read again first so this host follows other instances. A readable file
    /// replaces the in-memory token, a deleted file clears it, and a file that exists but cannot be
    /// read keeps the current token.
    /// </summary>
    public async Task<AuthUser> GetUser() {
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            var saved = ReadSavedToken();
            if (saved != null) token = saved;
            else if (!File.Exists(sessionPath)) token = null;
            if (token == null) return null;

            try {
                // A null body makes this a GET; the token goes in the Bearer header.
                var reply = await Send("v1/session", null).ConfigureAwait(false);
                if (reply == null || !ValidUser(reply.user)) throw new AuthFailure(503, "Authentication response is invalid.");
                return reply.user;
            }
            catch (AuthFailure error) {
                // 401 is unambiguously "no session". Do not present an account
                // the portal no longer recognizes.
                if (error.Status == 401) { ForgetSession(); return null; }
                // Other failures, such as an HWID mismatch or a network error, propagate and keep
                // the session.
                throw;
            }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Throws unless the server confirms a valid session for this device.
    /// </summary>
    public async Task RequireUser() {
        // GetUser takes the gate itself, and SemaphoreSlim is not reentrant, so this must not be
        // called while the gate is held.
        var user = await GetUser().ConfigureAwait(false);
        if (user == null) throw new AuthFailure(401, "Sign in before injecting Plum.");
    }

    /// <summary>
    /// Unauthenticated lookup with no token, no device header and no gate. Returns null when
    /// unconfigured or on 404; otherwise returns the raw UTF-8 text, at most 4096 bytes and
    /// unparsed.
    /// </summary>
    public async Task<string> FetchLatestManifest() {
        if (!Configured) return null;
        using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/latest")) {
            request.Headers.Add("X-Bradaza-Client", "desktop");
            // Bound the manifest lookup with a short timeout.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode) throw new IOException("The update service is unavailable.");
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    // Read at most one byte beyond a conservative public
                    // manifest cap. A chunked/misconfigured endpoint cannot
                    // make the launcher allocate an unbounded body.
                    var bytes = new byte[4097]; var used = 0;
                    while (used < bytes.Length) {
                        var current = await stream.ReadAsync(bytes, used, bytes.Length - used).ConfigureAwait(false);
                        if (current <= 0) break; used += current;
                    }
                    // A full buffer means the body reached 4097 bytes, so it is rejected rather
                    // than truncated.
                    if (used == bytes.Length) throw new InvalidDataException("The update manifest is too large.");
                    return Encoding.UTF8.GetString(bytes, 0, used);
                }
            }
        }
    }

    /// <summary>
    /// Stream the client package identified by its SHA-256 digest directly to
    /// caller-owned disk, verifying its length and digest. Signed-out clients
    /// and rejected sessions receive the same unauthorized failure.
    /// </summary>
    public async Task DownloadPackage(string digest, long expectedBytes, string destination, Action<int> progress) {
        // Checked before taking the gate: a lowercase 64-hex digest and a size from 64 bytes to 32
        // MiB.
        if (!Regex.IsMatch(digest ?? "", "^[a-f0-9]{64}$") || expectedBytes < 64 || expectedBytes > 33554432)
            throw new InvalidDataException("Invalid client package identity.");
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            // token is non-null only when client exists, so no Configured check is needed here.
            if (token == null) throw new AuthFailure(401, "Sign in to download Plum.");
            using (var request = new HttpRequestMessage(HttpMethod.Get, "v1/packages/" + digest + ".exe")) {
                request.Headers.Add("X-Bradaza-Client", "desktop");
                request.Headers.Add("X-Bradaza-HWID", await hardware.Value.ConfigureAwait(false));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                // Both 401 and 403 become the same 401 AuthFailure; unlike GetUser, this does not
                // clear the saved session.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    throw new AuthFailure(401, "Your session expired. Sign in again.");
                // The declared length must match the expected size exactly.
                if (!response.IsSuccessStatusCode || !response.Content.Headers.ContentLength.HasValue || response.Content.Headers.ContentLength.Value != expectedBytes)
                    throw new IOException("The client download is unavailable. Try again or download the latest launcher.");
                // CreateNew throws if destination already exists, so an existing file is never
                // overwritten.
                using (var inputStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var sha = SHA256.Create()) {
                    // Reject as soon as the body exceeds the expected length so
                    // an undeclared-length/chunked body cannot become an
                    // unbounded disk write before the digest comparison.
                    var bytes = new byte[65536]; int read; long total = 0;
                    while ((read = await inputStream.ReadAsync(bytes, 0, bytes.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                        // Example: with expectedBytes 100000, reads of 65536 then 34464 report
                        // progress 65 then 100. One byte more throws before it is hashed or
                        // written.
                        total += read; if (total > expectedBytes) throw new InvalidDataException("The client download is larger than expected.");
                        sha.TransformBlock(bytes, 0, read, bytes, 0);
                        await output.WriteAsync(bytes, 0, read, timeout.Token).ConfigureAwait(false);
                        if (progress != null) progress((int)(total * 100 / expectedBytes));
                    }
                    // Finalizes the hash with no further data; both the exact length and the
                    // lowercase digest must match.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (total != expectedBytes || BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != digest)
                        throw new InvalidDataException("Client integrity verification failed. Nothing was started.");
                }
                }
            }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// The body is capped at 16384 bytes and deserialized before the status is checked, so an
    /// unparseable body ends as the generic 503 whatever the status. 401, 429, 403 with
    /// HWID_MISMATCH and 400 with DEVICE_REQUIRED get their own messages; any other non-success
    /// code becomes 503.
    /// </summary>
    async Task<AuthReply> Send(string route, string body) {
        if (!Configured) throw new AuthFailure(503, "Authentication service is not configured.");
        try {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, route)) {
                request.Headers.Add("X-Bradaza-Client", "desktop");
                request.Headers.Add("X-Bradaza-HWID", await hardware.Value.ConfigureAwait(false));
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                        var bytes = new byte[16385]; // one byte over cap => invalid, not partial
                        var used = 0;
                        while (used < bytes.Length) {
                            var read = await stream.ReadAsync(bytes, used, bytes.Length - used).ConfigureAwait(false);
                            if (read <= 0) break;
                            used += read;
                        }
                        if (used == bytes.Length) throw new AuthFailure(503, "Authentication response is invalid.");
                        var reply = json.Deserialize<AuthReply>(Encoding.UTF8.GetString(bytes, 0, used));
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                            throw new AuthFailure(401, route == "v1/login" ? "Invalid username or password." : "Your session expired. Sign in again.");
                        if (response.StatusCode == (HttpStatusCode)429)
                            throw new AuthFailure(429, "Too many sign-in attempts. Try again later.");
                        if (response.StatusCode == HttpStatusCode.Forbidden && reply != null && reply.code == "HWID_MISMATCH")
                            throw new AuthFailure(403, "HWID mismatch. This account is registered to another device. Contact the administrator.");
                        if (response.StatusCode == HttpStatusCode.BadRequest && reply != null && reply.code == "DEVICE_REQUIRED")
                            throw new AuthFailure(400, "Device identity is missing or invalid. Update Plum and try again.");
                        if (!response.IsSuccessStatusCode) throw new AuthFailure(503, "Authentication service is unavailable.");
                        return reply;
                    }
                }
            }
        } catch (AuthFailure) { throw; }
        catch { throw new AuthFailure(503, "Could not reach the authentication service."); }
    }

    /// <summary>
    /// Accepts only a GUID id and a username of 3 to 32 characters: lowercase letters, digits,
    /// underscore, dot or hyphen, starting with a letter or digit.
    /// </summary>
    static bool ValidUser(AuthUser user) {
        return user != null && Guid.TryParse(user.id, out _) && user.username != null
            && Regex.IsMatch(user.username, @"^[a-z0-9][a-z0-9_.-]{2,31}$");
    }

    /// <summary>
    /// The previous session is revoked and forgotten before the new credentials are checked, so
    /// even a rejected attempt ends signed out. Inputs over the limits are refused locally with the
    /// same message as a wrong password.
    /// </summary>
    public async Task<AuthUser> Login(string username, string password) {
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            // Revoke any previous session first so a rejected password also
            // drops the previous account's access.
            if (token != null) {
                // Logout errors are ignored; the local session is dropped either way.
                try { await Send("v1/logout", "{}").ConfigureAwait(false); } catch { }
                ForgetSession();
            }
            // The 512-byte check catches passwords within 256 characters whose UTF-8 form is
            // longer, such as multi-byte text.
            if (username == null || password == null || username.Length > 32 || password.Length > 256 || Encoding.UTF8.GetByteCount(password) > 512)
                throw new AuthFailure(401, "Invalid username or password.");
            var reply = await Send("v1/login", json.Serialize(new { username = username, password = password, rememberMe = true })).ConfigureAwait(false);
            if (reply == null || !ValidUser(reply.user) || reply.token == null || !Regex.IsMatch(reply.token, @"^[A-Za-z0-9_-]{43}$"))
                throw new AuthFailure(503, "Authentication response is invalid.");
            // The token is assigned before SaveSession, so if saving throws the caller sees the
            // 503 while this instance stays signed in.
            token = reply.token; SaveSession(); return reply.user;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Asks the server to end the session if a token is held, ignoring any failure, then forgets
    /// the session locally.
    /// </summary>
    public async Task Logout() {
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            if (token != null) {
                try { await Send("v1/logout", "{}").ConfigureAwait(false); }
                catch { }
            }
        } finally {
            // Always remove the host-owned persistence so a crash cannot
            // resurrect the same bearer during the next startup.
            try { ForgetSession(); } finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Drops the token and disposes the client and gate without waiting on the gate; the session
    /// file stays on disk.
    /// </summary>
    public void Dispose() {
        token = null;
        if (client != null) client.Dispose();
        gate.Dispose();
    }
}
