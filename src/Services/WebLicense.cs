using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tempo.Services;

/// <summary>
/// Offline license verification for the build sold outside a store API that could
/// confirm ownership. The key is issued by the web shop at checkout and is an ECDSA signature
/// over a small JSON payload — we verify it here against the embedded public key, with no network call.
///
/// KEY FORMAT:  BPL1-<base64url(json)>.<base64url(sig)>
/// PAYLOAD:     {"p":"tempo","k":"pro","e":"<email>","v":1}
/// SIGNATURE:   ECDSA P-256, SHA-256, IEEE-P1363 (raw r||s) over the exact payload bytes above.
/// </summary>
public static class WebLicense
{
    /// <summary>
    /// This must equal the "p" field in the signed payload or the key is rejected.
    /// </summary>
    public const string Product = "tempo";
    public const string BuyUrl = "https://shop.example/windows/tempo-interval-timer/";
    public const string Price = "$9.99";

    /// <summary>
    /// This is a base64 SubjectPublicKeyInfo. Replacing it invalidates every key already issued.
    /// </summary>
    const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUZMVltTKs0PibxuQNuAgqy/hzU7BTxFIsiokBnbZhdwK/zUbFD795C13xCu64c7oy5k/Mi1lGsutz/Vt95iiTA==";
    const string PrefKey = "bp_license_key";

    public static string SavedKey => Preferences.Default.Get<string>(PrefKey, "");

    public static bool HasValidKey => IsValid(SavedKey);

    /// <summary>
    /// Whitespace is removed anywhere in the key, so pasted keys with line breaks still verify.
    /// </summary>
    static string Clean(string key) => new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Verifies format, signature and product. No network, never throws.</summary>
    public static bool IsValid(string key)
    {
        try
        {
            var k = Clean(key);
            if (!k.StartsWith("BPL1-", StringComparison.Ordinal)) return false;
            // Substring(5) skips the "BPL1-" prefix; a key with extra dots yields more than two
            // parts and fails.
            var parts = k.Substring(5).Split('.');
            if (parts.Length != 2) return false;
            var payload = B64(parts[0]);
            var sig = B64(parts[1]);
            // P-256 raw r||s is 32 + 32 bytes.
            if (sig.Length != 64) return false; // anything else isn't a valid raw P-256 signature

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature is checked over the raw payload bytes before any JSON parsing; the
            // email field is never inspected.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return false;

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            return root.TryGetProperty("p", out var pr) && pr.GetString() == Product
                && root.TryGetProperty("k", out var kd) && kd.GetString() == "pro";
        }
        catch { return false; }
    }

    /// <summary>Verify, then persist. On success the user can immediately check via HasValidKey.</summary>
    public static bool Activate(string key)
    {
        // The cleaned form is what gets stored, so SavedKey never contains whitespace.
        var k = Clean(key);
        if (!IsValid(k)) return false;
        Preferences.Default.Set(PrefKey, k);
        return true;
    }

    /// <summary>Base64url without padding.</summary>
    static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding, for example a length of 22 needs two '=' characters.
        int pad = (4 - s.Length % 4) % 4;
        return Convert.FromBase64String(s + new string('=', pad));
    }
}
