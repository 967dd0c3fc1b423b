/*
 * Supplies the crypto helpers for a signed-lease session protocol: nonces, SHA-256 and HMAC-SHA256
 * encodings, constant-time comparison and lease checks. VerifyLease decodes a three-part token,
 * checks its RSA signature, deserializes the payload with the shared web JSON options and then
 * enforces field rules. The two message builders join four values with one separator, and the auth
 * form also adds a hash of a secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IntegratedManagement.Shared;

internal sealed record SessionRenewReply(
    string Nonce,
    string Proof,
    string Secret,
    string Lease);

internal static class SecurityProtocol
{
    internal const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApmA2NEzIqAYscordGBnJ\n" +
        "ImV2vQ02rYlxEtL715GKlVy64Ep7DvF0Ubj3QBEJXn07KtuBz68dusu21rlKNqZ6\n" +
        "Zjb+PKWmPAUsSNkO3bB6rB0W224SCpmBMaEzfGpYrsWgqBvFqvUgp6E/XIc4v4cn\n" +
        "gj1bJu9A+fyjDw5NZ5Bte7GnisugK0iXtExEZW/qksuxGrT7/vZV76Z4QGp5wW+Y\n" +
        "t081CA8jTp5o8/Q7aEvXYnlKYW3bB8ZihDg6S7E5igwcIDviCoHgGhLjCM9PAk0X\n" +
        "M1G/R48sRXaAb+7to/MlRFYHml1Jhvqbu+G9mXfODN8PpaOih0Wn8E3sLl4AyF4a\n" +
        "zvq6oDP2yBFwl2jdz4ciV3p15QDRyr/E5LSP4/YN7iXpDC1YGi3d/7h+LsX0vdn4\n" +
        "O7yKAorbIbhKnUetqiaK1bDu54ajqA6HHn6AN26E3JEAo1QXfWt5ta0W4tZQMyJn\n" +
        "kJRA9tXpXArRrdTvHdSrg6VJ/DB7qphrqknxXVHyiiPHAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; VerifyLease reads
    /// leases with these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    internal static string CreateNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Restores the standard Base64 alphabet and padding, so a 10-character input pads to 12 with
    /// two '='.
    /// </summary>
    internal static byte[] Base64UrlDecode(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));

    internal static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    internal static string HmacSha256Base64(byte[] key, string message)
    {
        using var hmac = new HMACSHA256(key);
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
    }

    /// <summary>
    /// Unequal UTF-8 lengths fail at once, while equal lengths go to a comparison whose time
    /// doesn't depend on where the bytes differ.
    /// </summary>
    internal static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    internal static RuntimeLease VerifyLease(string token)
    {
        // Oversized tokens are refused before any decoding or RSA work.
        if (token.Length > 24_000)
            throw new CryptographicException(baa.dvb.ea());
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != baa.dvb.eB())
            throw new CryptographicException(baa.dvb.eb());
        var payload = Base64UrlDecode(parts[1]);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(baa.dvb.eC());
        // The signature covers only the decoded payload bytes and is checked with PKCS#1 v1.5 and
        // SHA-256.
        if (!rsa.VerifyData(payload, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException(baa.dvb.ec());
        var lease = JsonSerializer.Deserialize<RuntimeLease>(payload, Json) ?? throw new CryptographicException(baa.dvb.eD());
        // Every rule must hold: version 3, a customer number of at least 10,000, a known tier,
        // some menu paths, a 64-character TLS hash, a lifetime above zero and at most 300,000 that
        // ends by the license expiry, and login flags that match the tier.
        if (lease.Version != 3 || lease.Purpose != baa.dvb.ed() || lease.CustomerNo < 10_000 || lease.OwnerUserId < 1 ||
            !(lease.Tier == baa.dvb.eE() || lease.Tier == baa.dvb.ee() || lease.Tier == baa.dvb.eF() || lease.Tier == baa.dvb.ef()) || lease.MenuPaths.Length == 0 ||
            lease.TlsSha256.Length != 64 || lease.ExpiresAt <= lease.IssuedAt || lease.ExpiresAt - lease.IssuedAt > 300_000 ||
            lease.ExpiresAt > lease.LicenseExpiresAt || lease.EmployeeLogin != (lease.Tier != baa.dvb.eE()) ||
            lease.MiniProgramLogin != (lease.Tier == baa.dvb.eF() || lease.Tier == baa.dvb.ef()))
            throw new CryptographicException(baa.dvb.eG());
        return lease;
    }

    /// <summary>
    /// The secret enters only as its SHA-256 hex, placed after the four values joined by one
    /// separator.
    /// </summary>
    internal static string BuildAuthMessage(string first, string second, string third, string fourth, string secret) =>
        $"{baa.dvb.eg()}{first}{baa.dvb.eH()}{second}{baa.dvb.eH()}{third}{baa.dvb.eH()}{fourth}{baa.dvb.eH()}{Sha256Hex(secret)}";

    /// <summary>
    /// Same layout without a secret, under its own prefix.
    /// </summary>
    internal static string BuildRenewMessage(string first, string second, string third, string fourth) =>
        $"{baa.dvb.eh()}{first}{baa.dvb.eH()}{second}{baa.dvb.eH()}{third}{baa.dvb.eH()}{fourth}";
}
