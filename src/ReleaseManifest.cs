/*
 * Turns a signed manifest string into a ReleaseIdentity. It checks the size, decodes the envelope
 * and verifies the P-256 signature over the raw payload bytes, and only then reads and validates
 * the payload's fields. Any failure leaves as InvalidDataException: a bad signature carries its
 * own message, and everything else carries the malformed message. ReleaseIdentity also stands for
 * the running build, which has only a version.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

public sealed class ReleaseIdentity {
  public Version Version { get; private set; }
  public long Issued { get; private set; }
  public string Digest { get; private set; }
  public long Size { get; private set; }
  /// <summary>The signed text this identity was parsed from; null for the running build.</summary>
  public string Manifest { get; private set; }

  public ReleaseIdentity(Version version, long issued = 0, string digest = null, long size = 0, string manifest = null) {
    Version = version; Issued = issued; Digest = digest; Size = size; Manifest = manifest;
  }

  /// <summary>
  /// Compares versions only, and Issued plays no part. An undefined component counts as -1, so
  /// 1.0.0 is older than 1.0.0.0.
  /// </summary>
  public bool NewerThan(ReleaseIdentity other) { return Version > other.Version; }
}

/// <summary>
/// A signed update manifest is JSON {"payload": base64 of the UTF-8 JSON {version, issued, sha256,
/// size}, "signature": base64 of the 64-byte r‖s ECDSA P-256 signature over the payload's bytes}.
/// </summary>
public static class ReleaseManifest {
  const string Malformed = "The update manifest is malformed.";
  sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
  sealed class Payload { public string version { get; set; } public long issued { get; set; } public string sha256 { get; set; } public long size { get; set; } }

  public static ReleaseIdentity Parse(string text, string publicKey) {
    try {
      // The size cap is checked on the UTF-8 byte count before any parsing.
      if (text == null || Encoding.UTF8.GetByteCount(text) > 4096) throw new InvalidDataException(Malformed);
      var serializer = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
      var envelope = serializer.Deserialize<Envelope>(text);
      var payload = Convert.FromBase64String(envelope.payload);
      var signature = Convert.FromBase64String(envelope.signature);
      var key = Convert.FromBase64String(publicKey);
      if (key.Length != 64 || signature.Length != 64) throw new InvalidDataException(Malformed);
      // Mono has no ECDsa, so BouncyCastle verifies on every platform alike.
      var curve = NistNamedCurves.GetByName("P-256");
      // Prefixing 0x04 turns the 64-byte X‖Y key into the uncompressed point encoding that
      // DecodePoint accepts.
      var point = new byte[65];
      point[0] = 4;
      Array.Copy(key, 0, point, 1, 64);
      // PLAIN-ECDSA takes the raw 64-byte r‖s form of the signature, not DER.
      var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
      verifier.Init(false, new ECPublicKeyParameters(curve.Curve.DecodePoint(point), new ECDomainParameters(curve)));
      verifier.BlockUpdate(payload, 0, payload.Length);
      if (!verifier.VerifySignature(signature)) throw new InvalidDataException("The update manifest is not signed by the publisher.");
      var fields = serializer.Deserialize<Payload>(Encoding.UTF8.GetString(payload));
      Version version;
      // The hash must be exactly 64 lowercase hex digits, so upper case is rejected.
      if (!Version.TryParse(fields.version, out version) || fields.issued < 0 || fields.size <= 0
          || !Regex.IsMatch(fields.sha256 ?? "", "^[a-f0-9]{64}$"))
        throw new InvalidDataException(Malformed);
      return new ReleaseIdentity(version, fields.issued, fields.sha256, fields.size, text);
    } catch (InvalidDataException) { throw; }
    catch (Exception) { throw new InvalidDataException(Malformed); }
  }
}
