// Stand-in for RSA.ImportFromPem, which .NET Framework 4.8 lacks and Polyfill does not add. It reads
// one PEM block holding a SubjectPublicKeyInfo ("PUBLIC KEY") or an RSAPublicKey ("RSA PUBLIC KEY")
// and imports its modulus and exponent; anything else throws ArgumentException, as the real member does.
using System.Security.Cryptography;

namespace System.Security.Cryptography;

internal static class RsaPemExtensions
{
    public static void ImportFromPem(this RSA rsa, string input)
    {
        var begin = input.IndexOf("-----BEGIN ", StringComparison.Ordinal);
        var bodyStart = begin < 0 ? -1 : input.IndexOf("-----", begin + 11, StringComparison.Ordinal);
        // The END line's label is never compared with the BEGIN label, though .NET requires the
        // two to match; only the first block is read, where .NET throws when more than one
        // recognized key is present.
        var end = bodyStart < 0 ? -1 : input.IndexOf("-----END ", bodyStart + 5, StringComparison.Ordinal);
        if (end < 0)
            throw new ArgumentException("No supported key is found in the input.", nameof(input));
        var label = input.Substring(begin + 11, bodyStart - begin - 11);
        byte[] der;
        try
        {
            der = Convert.FromBase64String(input.Substring(bodyStart + 5, end - bodyStart - 5));
        }
        catch (FormatException error)
        {
            throw new ArgumentException("The key is not valid base64.", nameof(input), error);
        }
        var offset = 0;
        if (label == "PUBLIC KEY")
        {
            // SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm, parameters }, BIT STRING { RSAPublicKey } }
            Enter(der, ref offset, 0x30);
            Skip(der, ref offset, 0x30);
            Enter(der, ref offset, 0x03);
            offset++; // unused bits
        }
        else if (label != "RSA PUBLIC KEY")
            throw new ArgumentException("No supported key is found in the input.", nameof(input));
        Enter(der, ref offset, 0x30);
        var modulus = Integer(der, ref offset);
        var exponent = Integer(der, ref offset);
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
    }

    private static int Enter(byte[] der, ref int offset, byte tag)
    {
        if (offset >= der.Length || der[offset] != tag)
            throw new ArgumentException("The key is not valid DER.");
        offset++;
        int length = der[offset++];
        if (length > 0x80)
        {
            var count = length & 0x7F;
            length = 0;
            for (var i = 0; i < count; i++)
                length = (length << 8) | der[offset++];
        }
        if (offset + length > der.Length)
            throw new ArgumentException("The key is not valid DER.");
        return length;
    }

    private static void Skip(byte[] der, ref int offset, byte tag)
    {
        var length = Enter(der, ref offset, tag);
        offset += length;
    }

    private static byte[] Integer(byte[] der, ref int offset)
    {
        var length = Enter(der, ref offset, 0x02);
        var start = offset;
        offset += length;
        while (length > 1 && der[start] == 0)
        {
            start++;
            length--;
        }
        var value = new byte[length];
        Array.Copy(der, start, value, 0, length);
        return value;
    }
}
