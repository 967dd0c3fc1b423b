namespace IntegratedManagement.Client;

// Text holders of the customer pages. Each text is its own name; the few that a binding or a format
// needs hold the plainest value of that form, said beside them.

internal static class CS74
{
    internal static string s34() => "Status"; // DataPropertyName: a CustomerRow member (int status column)
    internal static string s35() => nameof(s35);
    internal static string s36() => nameof(s36);
    internal static string s4f() => "CreatedAt"; // DataPropertyName: a CustomerRow member
    internal static string s51() => nameof(s51);
    internal static string s52() => nameof(s52);
    internal static string s5d() => nameof(s5d);
    internal static string s5e() => "Name"; // DataPropertyName: a CustomerRow member (name column)
    internal static string s65() => "Level"; // DataPropertyName: a CustomerRow member (level code column)
    internal static string s67() => "ContactName"; // DataPropertyName: a CustomerRow member
    internal static string s77() => nameof(s77);
    internal static string s7c() => nameof(s7c);
    internal static string s7d() => nameof(s7d);
    internal static string s7e() => "Contact"; // DataPropertyName: a CustomerRow member
    internal static string s7f() => nameof(s7f);
    internal static string s80() => "ManagerName"; // DataPropertyName: a CustomerRow member
    internal static string s81() => nameof(s81);
    internal static string s82() => "FollowStatus"; // DataPropertyName: a CustomerRow member (customer type badge)
    internal static string s83() => nameof(s83);
    internal static string s84() => "LastContactAt"; // DataPropertyName: a CustomerRow member
    internal static string s85() => nameof(s85);
    internal static string s86() => nameof(s86);
    internal static string s87() => nameof(s87);
    internal static string s88() => nameof(s88);
    internal static string s89() => nameof(s89);
    internal static string s8a() => nameof(s8a);
    internal static string s8b() => nameof(s8b);
    internal static string s8c() => nameof(s8c);
    internal static string s8d() => nameof(s8d);
    internal static string s8e() => nameof(s8e);
    internal static string s8f() => nameof(s8f);
    internal static string s90() => nameof(s90);
    internal static string s91() => nameof(s91);
    internal static string s92() => nameof(s92);
    internal static string s93() => nameof(s93);
    internal static string s94() => nameof(s94);
    internal static string s95() => nameof(s95);
    internal static string s96() => nameof(s96);
    internal static string s97() => nameof(s97);
    internal static string s98() => nameof(s98);
    internal static string s99() => nameof(s99);
    internal static string s9b() => nameof(s9b);
    internal static string s9d() => nameof(s9d);
    internal static string s9e() => nameof(s9e);
    internal static string s9f() => nameof(s9f);
    internal static string sa0() => nameof(sa0);
    internal static string sa1() => nameof(sa1);
    internal static string sa2() => nameof(sa2);
    internal static string sb8() => nameof(sb8);
}

internal static class AppUi
{
    internal static string FontName => nameof(FontName);
    internal static string IconFontName => nameof(IconFontName);

    internal static class Contract
    {
        internal static string A01 => nameof(A01);
        internal static string A02 => nameof(A02);
        internal static string A03 => nameof(A03);
        internal static string A04 => nameof(A04);
    }
}

internal static class ColumnKeys
{
    internal static string More => nameof(More);
    internal static string Edit => nameof(Edit);
    internal static string Detail => nameof(Detail);
}

internal static partial class ClientText
{
    /// <summary>The text shown for a message: the message itself.</summary>
    internal static string T(string text) => text;
}

internal static partial class UiText
{
    internal static string ActiveCustomers => nameof(ActiveCustomers);
    internal static string InactiveCustomers => nameof(InactiveCustomers);
    internal static string NewDealCustomers => nameof(NewDealCustomers);
    internal static string OtherCustomers => nameof(OtherCustomers);
    internal static string InvariantIntegerFormat => "0"; // numeric format string: whole number
    internal static string TotalRecords => nameof(TotalRecords);
    internal static string Previous => nameof(Previous);
    internal static string Next => nameof(Next);
    internal static string SearchResults => nameof(SearchResults);
    internal static string Percent(double value) => nameof(Percent) + value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    internal static string Text(int key) => nameof(Text) + key.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

internal static partial class AppTheme
{
    internal static string FontFamily => nameof(FontFamily);
    internal static object MainTag { get; } = nameof(MainTag);
    internal static Label FormLabel(string text) => new() { Text = text, AutoSize = true };
}
