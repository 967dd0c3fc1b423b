/*
 * Builds short lowercase keys from a category name and a field label by reducing each text to
 * initials. InitialsOf keeps ASCII letters (lowercased) and digits, and turns any other character
 * into a letter through its two-byte code page 936 form and the Initials threshold table. Generate
 * joins the two initial strings and rejects input where either one comes out empty.
 */
using System;
using System.Text;

namespace IntegratedManagement.Shared;

public static class ArchiveFieldKey
{
    public static string Generate(
        string categoryName,
        string fieldLabel)
    {
        var prefix = InitialsOf(categoryName);
        var field = InitialsOf(fieldLabel);
        // Throws when either text yields no initials, for example punctuation only, or only
        // characters that don't encode to two bytes.
        if (prefix.Length == 0 || field.Length == 0)
            throw new ArgumentException(baa.dvb.fI());

        return prefix + baa.dvb.fi() + field;
    }

    public static string InitialsOf(string text)
    {
        // Registers the code-page provider on every call, since code page 936 is not available on
        // .NET Core without it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var gb = Encoding.GetEncoding(936);
        var builder = new StringBuilder();
        var source = text.Trim();
        foreach (var ch in source)
        {
            if ((ch >= 'a' && ch <= 'z') ||
                (ch >= 'A' && ch <= 'Z'))
                builder.Append(char.ToLowerInvariant(ch));
            else if (ch >= '0' && ch <= '9')
                builder.Append(ch);
            else
            {
                var bytes = gb.GetBytes(new[] { ch });
                if (bytes.Length != 2)
                    continue;

                // Combines the two bytes into a negative number. For example, bytes 200 and 10
                // give 51210 - 65536 = -14326. Scanning from the end of the table, the first entry
                // not above that value is (-14631, 'q'). A code below the first entry appends
                // nothing.
                var code = bytes[0] * 256 + bytes[1] - 65536;
                for (var i = Initials.Length - 1; i >= 0; i--)
                {
                    if (code >= Initials[i].Code)
                    {
                        builder.Append(Initials[i].Ch);
                        break;
                    }
                }
            }
        }

        return builder.ToString();
    }

    private static readonly (int Code, char Ch)[] Initials =
    {
        (-20319, 'a'), (-20284, 'b'), (-19776, 'c'),
        (-19219, 'd'), (-18711, 'e'), (-18527, 'f'),
        (-18240, 'g'), (-17923, 'h'), (-17418, 'j'),
        (-16475, 'k'), (-16213, 'l'), (-15641, 'm'),
        (-15166, 'n'), (-14923, 'o'), (-14915, 'p'),
        (-14631, 'q'), (-14150, 'r'), (-14091, 's'),
        (-13319, 't'), (-12839, 'w'), (-12557, 'x'),
        (-11848, 'y'), (-11056, 'z')
    };
}
