/*
 * Checks SecurityProtocol from the client side. VerifyLease must refuse a well-formed token signed
 * by the wrong key, and it must refuse tokens of the wrong shape. FixedTimeEquals must match only
 * identical texts.
 */
using System.Security.Cryptography;
using System.Text;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

public class SecurityProtocolTests
{
    [Fact]
    public void VerifyLease_refuses_a_lease_that_the_maker_did_not_sign()
    {
        var payload = Encoding.UTF8.GetBytes("""{"version":3,"customerNo":10001,"ownerUserId":1,"menuPaths":["/"],"issuedAt":1,"expiresAt":2,"licenseExpiresAt":3}""");
        using var other = RSA.Create();
        // A key made on the spot signs the payload, so the signature is sound in form but belongs
        // to another key.
        var signature = other.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var token = $"{baa.dvb.eB()}.{Base64Url(payload)}.{Base64Url(signature)}";

        var refusal = Assert.Throws<CryptographicException>(() => SecurityProtocol.VerifyLease(token));

        Assert.Equal(baa.dvb.ec(), refusal.Message);
    }

    [Fact]
    public void VerifyLease_refuses_a_token_of_the_wrong_form_before_any_key_work()
    {
        // A token with two dot-separated parts instead of three, and a 24,001-character token,
        // each bring their own message.
        Assert.Equal(baa.dvb.eb(), Assert.Throws<CryptographicException>(() => SecurityProtocol.VerifyLease("a.b")).Message);
        Assert.Equal(baa.dvb.ea(), Assert.Throws<CryptographicException>(() => SecurityProtocol.VerifyLease(new string('x', 24_001))).Message);
    }

    [Fact]
    public void FixedTimeEquals_compares_whole_texts()
    {
        Assert.True(SecurityProtocol.FixedTimeEquals("abc", "abc"));
        Assert.False(SecurityProtocol.FixedTimeEquals("abc", "abd"));
        Assert.False(SecurityProtocol.FixedTimeEquals("abc", "abcd"));
    }

    /// <summary>
    /// Base64url without padding, where '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
