using System;
using System.IO;
using System.Text;
using Xunit;

public class UpdateTests {
  /// <summary>
  /// Fits the manifest's 64-lowercase-hex rule, and nothing is downloaded.
  /// </summary>
  static readonly string Digest = new string('a', 64);
  readonly ManifestSigner signer = new ManifestSigner();
  readonly ReleaseIdentity running = new ReleaseIdentity(new Version(1, 0, 0, 0));
  readonly string statePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "update.json");

  OnlineUpdates Updates(bool auto) {
    var updates = new OnlineUpdates(running, statePath, signer.PublicKey);
    updates.SetAutoUpdate(auto);
    return updates;
  }

  [Fact]
  public void OfferAcceptAndRestore() {
    var updates = Updates(false);
    Assert.False(updates.Offer(signer.Sign("1.1.0", 1, Digest, 100)));
    Assert.Equal(new Version(1, 1, 0), updates.Available.Version);
    Assert.True(updates.Accept());
    Assert.Null(updates.Available);
    Assert.Equal(Digest, updates.Active.Digest);
    Assert.Equal(100, updates.Active.Size);
    // A second instance on the same state file restores the accepted release.
    Assert.Equal(new Version(1, 1, 0), new OnlineUpdates(running, statePath, signer.PublicKey).Active.Version);
  }

  [Fact]
  public void AutomaticUpdatesAdoptTheOffer() {
    var updates = Updates(true);
    Assert.True(updates.Offer(signer.Sign("1.1.0", 1, Digest, 100)));
    Assert.Equal(new Version(1, 1, 0), updates.Active.Version);
    // A pending offer is adopted when automatic updates are switched on.
    updates = Updates(false);
    updates.Offer(signer.Sign("1.2.0", 2, Digest, 100));
    // Switching automatic updates on returns true when it adopts the pending offer.
    Assert.True(updates.SetAutoUpdate(true));
    Assert.Null(updates.Available);
    Assert.Equal(new Version(1, 2, 0), updates.Active.Version);
  }

  [Fact]
  public void AnOlderIssuedManifestIsIgnored() {
    var updates = Updates(false);
    updates.Offer(signer.Sign("1.1.0", 5, Digest, 100));
    // Issue 4 comes after issue 5 was seen, so 1.2.0 is ignored despite its higher version.
    Assert.False(updates.Offer(signer.Sign("1.2.0", 4, Digest, 100)));
    Assert.Equal("The server offered an older update manifest. It was ignored.", updates.LastError);
    Assert.Equal(new Version(1, 1, 0), updates.Available.Version);
  }

  [Fact]
  public void ChangedOrForeignManifestsAreRefused() {
    var updates = Updates(true);
    var signed = signer.Sign("1.1.0", 1, Digest, 100);
    var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"issued\":1,\"sha256\":\"" + Digest + "\",\"size\":100}"));
    // Splices a payload claiming 9.0.0 onto the signature made for the 1.1.0 payload.
    var changed = "{\"payload\":\"" + payload + "\"," + signed.Substring(signed.IndexOf("\"signature\""));
    Assert.False(updates.Offer(changed));
    Assert.Equal("The update manifest is not signed by the publisher.", updates.LastError);
    Assert.False(updates.Offer(new ManifestSigner().Sign("1.1.0", 1, Digest, 100)));
    Assert.Equal("The update manifest is not signed by the publisher.", updates.LastError);
    Assert.False(updates.Offer("{\"payload\":\"not base64\"}"));
    Assert.Equal("The update manifest is malformed.", updates.LastError);
    // No refused manifest was adopted, even with automatic updates on.
    Assert.Equal(running, updates.Active);
  }

  [Fact]
  public void AReleaseNoNewerWithdrawsThePendingOffer() {
    var updates = Updates(false);
    updates.Offer(signer.Sign("1.1.0", 1, Digest, 100));
    Assert.False(updates.Offer(signer.Sign("1.0.0", 2, Digest, 100)));
    Assert.Null(updates.Available);
    Assert.Null(updates.LastError);
  }
}
