using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Nordaren;

/// <summary>
/// Verifies a Nordaren licence key of the form LIC1.&lt;base64url payload&gt;.&lt;base64url signature&gt;
/// against a public key embedded in the app. Pure and local: there's no server to ask, so a key
/// still works without the internet and only the holder of the private key can mint one.
/// The payload is plain JSON: {"email":"...","id":"...","issued":1719000000}.
/// </summary>
internal sealed record LicenseKey(string Email, string Id, long Issued)
{
    public const string Prefix = "LIC1";

    // Raw 32-byte Ed25519 public key, base64-encoded so the app binary doesn't contain a PEM block.
    // Verifying needs only this.
    internal static readonly byte[] PublicKey = Convert.FromBase64String(
        "Jwc0mU574dVjT1OD1aIGcxKQ/8HQeVGilwbSJpJ0Uxg=");

    public enum Problem
    {
        None,
        Malformed,
        BadSignature,
    }

    /// <summary>
    /// Returns Malformed for a key that can't be split into prefix, payload and signature or whose
    /// JSON lacks a field, and BadSignature when the pieces parse but don't verify; Key is non-null
    /// only with Problem.None.
    /// </summary>
    public static (LicenseKey? Key, Problem Problem) Verify(string raw, byte[]? publicKey = null)
    {
        // Drop whitespace, e.g. to rejoin one pasted across lines.
        var key = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = key.Split('.');
        byte[]? payload;
        byte[]? signature;
        // The assignments inside the condition run only when the earlier checks pass, so payload
        // and signature are both set once this falls through.
        if (parts.Length != 3 || parts[0] != Prefix ||
            (payload = Base64Url(parts[1])) == null || (signature = Base64Url(parts[2])) == null)
        {
            return (null, Problem.Malformed);
        }

        LicenseKey inner;
        try
        {
            // The payload is parsed before the signature is checked, so a key whose JSON is broken
            // reports Malformed even if it was never signed.
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            inner = new LicenseKey(
                root.GetProperty("email").GetString() ?? "",
                root.GetProperty("id").GetString() ?? "",
                root.GetProperty("issued").GetInt64());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return (null, Problem.Malformed);
        }

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey ?? PublicKey, 0));
            // The signature covers the base64url text of the payload, not the decoded JSON, so
            // re-encoding the payload would break verification.
            var message = Encoding.UTF8.GetBytes(parts[1]); // verify against the exact bytes that were signed
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature) ? (inner, Problem.None) : (null, Problem.BadSignature);
        }
        catch (Exception)
        {
            return (null, Problem.BadSignature);
        }
    }

    public static byte[]? Base64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, e.g. "abcdef" (6 chars) becomes "abcdef==".
        while (b.Length % 4 != 0)
        {
            b += "=";
        }

        try
        {
            return Convert.FromBase64String(b);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Base64url encoding without padding.</summary>
    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
