// Part of the stand-in server (stubs/AuthServer): the publisher's side of the update manifest.
using System;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

/// <summary>Signs update manifests in the README's format with a P-256 key made at creation.</summary>
public sealed class ManifestSigner {
  readonly ECPrivateKeyParameters key;
  /// <summary>Base64 of the raw public key, X then Y.</summary>
  public string PublicKey { get; private set; }

  public ManifestSigner() {
    var generator = new ECKeyPairGenerator();
    generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
    var pair = generator.GenerateKeyPair();
    key = (ECPrivateKeyParameters)pair.Private;
    PublicKey = Convert.ToBase64String(((ECPublicKeyParameters)pair.Public).Q.Normalize().GetEncoded(false), 1, 64);
  }

  public string Sign(string version, long issued, string sha256, long size) {
    var json = new JavaScriptSerializer();
    var payload = Encoding.UTF8.GetBytes(json.Serialize(new { version, issued, sha256, size }));
    var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
    signer.Init(true, key);
    signer.BlockUpdate(payload, 0, payload.Length);
    return json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.GenerateSignature()) });
  }
}
