// Stand-in for ECDsa.ImportFromPem, which .NET Framework 4.8 lacks and Polyfill does not add. It reads
// one "PUBLIC KEY" PEM block (SubjectPublicKeyInfo) of a named NIST curve with an uncompressed point and
// imports it; anything else throws ArgumentException, as the real member does.
namespace System.Security.Cryptography;

internal static class EcdsaPemExtensions
{
    public static void ImportFromPem(this ECDsa key, string input)
    {
        const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
        // Only the first PUBLIC KEY block is read and any later one is ignored, whereas .NET
        // throws ArgumentException when the input holds more than one key it recognizes.
        var start = input.IndexOf(begin, StringComparison.Ordinal);
        var stop = start < 0 ? -1 : input.IndexOf(end, start, StringComparison.Ordinal);
        if (stop < 0)
            throw new ArgumentException("No supported key is found in the input.", nameof(input));
        byte[] der;
        try
        {
            der = Convert.FromBase64String(input.Substring(start + begin.Length, stop - start - begin.Length));
        }
        catch (FormatException error)
        {
            throw new ArgumentException("The key is not valid base64.", nameof(input), error);
        }
        // SEQUENCE { SEQUENCE { OID ecPublicKey, OID curve }, BIT STRING { 04 X Y } }
        var offset = 0;
        Read(der, ref offset, 0x30);
        Read(der, ref offset, 0x30);
        offset += Read(der, ref offset, 0x06);
        var curveLength = Read(der, ref offset, 0x06);
        var curveOid = Oid(der, offset, curveLength);
        offset += curveLength;
        var pointLength = Read(der, ref offset, 0x03) - 2;
        offset++; // unused bits
        if (der[offset++] != 0x04 || pointLength % 2 != 0)
            throw new ArgumentException("Only uncompressed points are supported.", nameof(input));
        var size = pointLength / 2;
        var x = new byte[size];
        var y = new byte[size];
        Buffer.BlockCopy(der, offset, x, 0, size);
        Buffer.BlockCopy(der, offset + size, y, 0, size);
        key.ImportParameters(new ECParameters { Curve = ECCurve.CreateFromValue(curveOid), Q = new ECPoint { X = x, Y = y } });
    }

    private static int Read(byte[] der, ref int offset, byte tag)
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

    private static string Oid(byte[] der, int offset, int length)
    {
        var parts = new Collections.Generic.List<string> { (der[offset] / 40).ToString(), (der[offset] % 40).ToString() };
        long value = 0;
        for (var i = offset + 1; i < offset + length; i++)
        {
            value = (value << 7) | (uint)(der[i] & 0x7F);
            if ((der[i] & 0x80) == 0)
            {
                parts.Add(value.ToString());
                value = 0;
            }
        }
        return string.Join(".", parts);
    }
}
