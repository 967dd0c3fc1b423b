namespace IntegratedManagement.Client;

/// <summary>Text holder of the finance remarks page; each text is its own name.</summary>
internal static class Strings
{
    internal static string AddRemark => nameof(AddRemark);
    internal static string AppType1 => nameof(AppType1);
    internal const string AppType2 = nameof(AppType2);
    internal const string AppType3 = nameof(AppType3);
    internal static string Cancel => nameof(Cancel);
    internal static string Confirm => nameof(Confirm);
    internal static string CreatedAt => nameof(CreatedAt);
    internal static string Delete => nameof(Delete);
    internal static string DeleteFailedMessage => nameof(DeleteFailedMessage);
    internal static string Edit => nameof(Edit);
    internal static string EditDelete => nameof(EditDelete);
    internal static string EnterRemark => nameof(EnterRemark);
    internal static string FinanceRemarksHero => nameof(FinanceRemarksHero);
    internal static string FinanceRemarksList => nameof(FinanceRemarksList);
    internal static string FinanceRemarksLoadFailed => nameof(FinanceRemarksLoadFailed);
    internal static string FinanceRemarksTitle => nameof(FinanceRemarksTitle);
    internal static string Fonts => nameof(Fonts);
    internal static string Id => nameof(Id);
    // The grid's first column binds to this member of FinanceRemarkRow.
    internal static string IdProp => nameof(FinanceRemarkRow.Id);
    internal static string In => nameof(In);
    internal static string Keyword => nameof(Keyword);
    internal static string KeywordHint => nameof(KeywordHint);
    internal static string MobileColumn => nameof(MobileColumn);
    internal static string Next2 => nameof(Next2);
    internal static string Notice => nameof(Notice);
    internal static string OtherLegacy => nameof(OtherLegacy);
    internal static string Out => nameof(Out);
    internal static string Perm1415 => nameof(Perm1415);
    internal static string Perm1418 => nameof(Perm1418);
    internal static string Previous2 => nameof(Previous2);
    internal static string Query => nameof(Query);
    internal static string ReasonAddCategory => nameof(ReasonAddCategory);
    internal static string ReasonEditCategory => nameof(ReasonEditCategory);
    internal static string Remark => nameof(Remark);
    internal static string RemarkRequired => nameof(RemarkRequired);
    internal static string Reset => nameof(Reset);
    internal static string Save => nameof(Save);
    internal static string SaveFailedMessage => nameof(SaveFailedMessage);
    internal static string Type => nameof(Type);
    internal static string UpdatedAt => nameof(UpdatedAt);
}

/// <summary>Text holder of the finance accounts page, by group; each text is its own name.</summary>
internal static class AppStrings
{
    internal static class Commands
    {
        internal static string Delete => nameof(Delete);
        internal static string Edit => nameof(Edit);
        internal static string Save => nameof(Save);
    }

    internal static class Common
    {
        internal static string Empty => nameof(Empty);
    }

    internal static class Fields
    {
        internal static string Type => nameof(Type);
    }

    internal static class Finance
    {
        internal static string Active => nameof(Active);
        internal static string Balance => nameof(Balance);
        internal static string CurrentBalance => nameof(CurrentBalance);
        internal static string Description => nameof(Description);
        internal static string Inactive => nameof(Inactive);
        internal static string InitialBalance => nameof(InitialBalance);
    }

    internal static class Labels
    {
        internal static string Toman => nameof(Toman);
    }

    internal static class Messages
    {
        internal static string FinanceAccountDelete => nameof(FinanceAccountDelete);
        internal static string FinanceAccountSave => nameof(FinanceAccountSave);
        internal static string FinanceAccountsLoad => nameof(FinanceAccountsLoad);
    }

    internal static class Table
    {
        internal static string Code => nameof(Code);
        internal static string Status => nameof(Status);
    }

    internal static class Tabs
    {
        internal static string FinanceAccount => nameof(FinanceAccount);
    }
}

/// <summary>The shared theme's font family, as the finance accounts page names it.</summary>
internal static partial class AppTheme
{
    internal static string FontFamily => nameof(FontFamily);
}
