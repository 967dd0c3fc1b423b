namespace IntegratedManagement.Client;

// Text holders of the dashboard page (strings.md A.1 and A.2). Each member returns its own name,
// except the date formats, which must be formats (one line says why at each).

/// <summary>Hidden texts of the dashboard calendar, read by number.</summary>
internal static class Wt
{
    internal static class Cp
    {
        internal static string cs(int index) => index switch
        {
            // The key of a day in the calendar's counts and the date a new schedule is saved under.
            90 => "yyyy-MM-dd",
            // The selected day and the shown month, as labels.
            1264 => "yyyy-MM-dd",
            1301 => "yyyy-MM",
            // The month the calendar asks for.
            1302 => "yyyy-MM",
            _ => nameof(cs) + index
        };
    }
}

/// <summary>The dashboard's font family.</summary>
internal static class Thm
{
    internal const string FontBold = nameof(FontBold);
}

/// <summary>Separators and marks of the dashboard's lists.</summary>
internal static class UiLabels
{
    internal const string ReadCheckmark = nameof(ReadCheckmark);
    internal const string Middot = nameof(Middot);
}

/// <summary>Picks the font family the dashboard chart draws with.</summary>
internal static class UiFontPicker
{
    /// <summary>The family of the system's message font, which every machine has.</summary>
    internal static FontFamily GetDashboardUiFontFamily() => SystemFonts.MessageBoxFont.FontFamily;
}
