namespace IntegratedManagement.Client;

/// <summary>Text holder of the finance remarks page; each text is its own name.</summary>
internal static class Strings
{
    /// <summary>
    /// Each text is the member's own name, so renaming a member changes the text it gives and every
    /// lookup keyed on that text.
    /// </summary>
    internal static string AddRemark => nameof(AddRemark);
    internal static string AppType1 => nameof(AppType1);
    /// <summary>
    /// Unlike its neighbours this is a const, so it can stand in a case label or an attribute
    /// argument. The text it gives is the same as a property's would be.
    /// </summary>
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
    /// <summary>
    /// Id gives the text "Id" for this holder. IdProp below names the row's member instead, and the
    /// two only agree while FinanceRemarkRow keeps that member name.
    /// </summary>
    internal static string Id => nameof(Id);
    // The grid's first column binds to this member of FinanceRemarkRow.
    internal static string IdProp => nameof(FinanceRemarkRow.Id);
    internal static string In => nameof(In);
    internal static string Keyword => nameof(Keyword);
    internal static string KeywordHint => nameof(KeywordHint);
    internal static string MobileColumn => nameof(MobileColumn);
    /// <summary>
    /// The digit is part of the text: this gives "Next2", not "Next".
    /// </summary>
    internal static string Next2 => nameof(Next2);
    internal static string Notice => nameof(Notice);
    internal static string OtherLegacy => nameof(OtherLegacy);
    internal static string Out => nameof(Out);
    /// <summary>
    /// The text is exactly the member name, digits and all.
    /// </summary>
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
    /// <summary>
    /// The groups may hold members of the same name, such as Delete here and in Strings. Each gives
    /// the same bare text, because nameof takes no group prefix.
    /// </summary>
    internal static class Commands
    {
        internal static string Delete => nameof(Delete);
        internal static string Edit => nameof(Edit);
        internal static string Save => nameof(Save);
    }

    internal static class Common
    {
        /// <summary>
        /// This gives the text "Empty", not an empty string.
        /// </summary>
        internal static string Empty => nameof(Empty);
    }

    internal static class Fields
    {
        /// <summary>
        /// The group does not enter the text: this gives "Type", like Strings.Type and
        /// FinanceRecordTexts.Type.
        /// </summary>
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

/// <summary>Text holder of the finance records page and its reconciliation; each text is its own name.</summary>
internal static class FinanceRecordTexts
{
    /// <summary>
    /// These share many names with the other holders and so give the same texts. Changing one
    /// holder's member leaves the others as they are.
    /// </summary>
    internal static string Account => nameof(Account);
    internal static string AdjustedPeriodEndBalance => nameof(AdjustedPeriodEndBalance);
    internal static string AllAccounts => nameof(AllAccounts);
    internal static string AllOperators => nameof(AllOperators);
    internal static string AllSubjects => nameof(AllSubjects);
    internal static string AllTypes => nameof(AllTypes);
    internal static string Amount => nameof(Amount);
    internal static string AmountRequired => nameof(AmountRequired);
    internal static string Balance => nameof(Balance);
    internal static string BankSheet => nameof(BankSheet);
    internal static string Browse => nameof(Browse);
    internal static string Clear => nameof(Clear);
    internal static string CurrentBalance => nameof(CurrentBalance);
    internal static string Customer => nameof(Customer);
    internal static string Date => nameof(Date);
    internal static string DelayDays => nameof(DelayDays);
    internal static string Delete => nameof(Delete);
    internal static string DeleteDraft => nameof(DeleteDraft);
    internal static string DeleteDraftQuestion => nameof(DeleteDraftQuestion);
    internal static string DeleteFailed => nameof(DeleteFailed);
    internal static string DeleteQuestion => nameof(DeleteQuestion);
    internal static string DeleteTitle => nameof(DeleteTitle);
    internal static string Difference => nameof(Difference);
    internal static string DraftFailed => nameof(DraftFailed);
    internal static string DraftSaved => nameof(DraftSaved);
    internal static string Edit => nameof(Edit);
    internal static string EditRecord => nameof(EditRecord);
    internal static string Expense => nameof(Expense);
    internal static string FeeRate => nameof(FeeRate);
    internal static string Fees => nameof(Fees);
    internal static string ImportCsv => nameof(ImportCsv);
    internal static string Income => nameof(Income);
    internal static string KeywordHint => nameof(KeywordHint);
    internal static string Level2Subject => nameof(Level2Subject);
    internal static string ListTitle => nameof(ListTitle);
    internal static string LoadFailed => nameof(LoadFailed);
    internal static string Matched => nameof(Matched);
    internal static string NewRecord => nameof(NewRecord);
    internal static string NextPage => nameof(NextPage);
    internal static string None => nameof(None);
    internal static string Notice => nameof(Notice);
    internal static string Operator => nameof(Operator);
    internal static string OptionsLoadFailed => nameof(OptionsLoadFailed);
    internal static string PageExpense => nameof(PageExpense);
    internal static string PageIncome => nameof(PageIncome);
    internal static string PageNet => nameof(PageNet);
    internal static string Period => nameof(Period);
    internal static string PeriodEndBalance => nameof(PeriodEndBalance);
    internal static string PreviousPage => nameof(PreviousPage);
    internal static string QrSettlement => nameof(QrSettlement);
    internal static string Reconciliation => nameof(Reconciliation);
    internal static string RecordCount => nameof(RecordCount);
    internal static string Refresh => nameof(Refresh);
    internal static string Remark => nameof(Remark);
    internal static string Save => nameof(Save);
    internal static string SaveDraft => nameof(SaveDraft);
    internal static string SaveFailed => nameof(SaveFailed);
    internal static string Search => nameof(Search);
    internal static string SetAside => nameof(SetAside);
    internal static string SheetBalance => nameof(SheetBalance);
    internal static string SheetOnly => nameof(SheetOnly);
    internal static string SheetRows => nameof(SheetRows);
    internal static string Subject => nameof(Subject);
    internal static string Subtitle => nameof(Subtitle);
    internal static string SystemOnly => nameof(SystemOnly);
    internal static string SystemRows => nameof(SystemRows);
    internal static string Title => nameof(Title);
    internal static string Type => nameof(Type);
    internal static string Verify => nameof(Verify);
    internal static string VerifyFailed => nameof(VerifyFailed);
    internal static string VerifyFirst => nameof(VerifyFirst);
}
