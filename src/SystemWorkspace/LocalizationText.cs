using System.Globalization;

namespace SystemWorkspace;

/// <summary>Picks the Chinese or the English text of a pair by the user's interface language.</summary>
public static class LocalizationText
{
    public static string T(string zh, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? en : zh;
}
