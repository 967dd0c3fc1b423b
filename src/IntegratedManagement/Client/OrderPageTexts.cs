namespace IntegratedManagement.Client;

/// <summary>
/// The order page's text holders (strings.md A.2): each text returns its own name. Where a value
/// is read against a baa.dvb value of the same page (the "no tab"/"no batch" key, the approval
/// batch key, the all-status key) it hands on to that getter; formats and addresses are technical.
/// </summary>
internal static class ApexText
{
    internal static string BatchApprove() => baa.dvb.aeX();
    internal static string Unset() => baa.dvb.fH();
    internal static string Cancelled() => nameof(Cancelled);
    internal static string Completed() => nameof(Completed);
    internal static string Pending() => nameof(Pending);
    internal static string InProgress() => nameof(InProgress);
    // A date format (technical): the order date as the stepper shows it, 10 characters.
    internal static string DateFormat() => "yyyy-MM-dd";
    internal static string DateLineBreak() => "\n";
    internal static string FinishedStatus() => nameof(FinishedStatus);
    internal static string ShippedStatus() => nameof(ShippedStatus);
    // The kind the order page opens the inventory dialog with: an order's goods leave as a sale.
    internal static string InventoryOperationTitle() => ClientApi.Sale;
    internal static string OrderStatusPrefix() => nameof(OrderStatusPrefix);
    internal static string OrderStep1() => nameof(OrderStep1);
    internal static string OrderStep2() => nameof(OrderStep2);
    internal static string OrderStep3() => nameof(OrderStep3);
    internal static string OrderStep4() => nameof(OrderStep4);
    internal static string OrderStep5() => nameof(OrderStep5);
    internal static string RingCountSeparator() => nameof(RingCountSeparator);
    // A number format (technical): the share of a status as a percentage.
    internal static string RingPercentFormat() => "P0";
    internal static string RingSuffix() => nameof(RingSuffix);
    internal static string RingTotalCaption() => nameof(RingTotalCaption);
    internal static string SelectedTab() => nameof(SelectedTab);
    internal static string StepDoneMark() => nameof(StepDoneMark);
}

internal sealed partial class OrderManagementPage
{
    /// <summary>The contract editor's and the filters' texts (strings.md A.2, lower-case holder).</summary>
    private static class texts
    {
        /// <summary>The all-status key: the first status tab's key, which the page keeps as baa.dvb.fH().</summary>
        internal static string All => baa.dvb.fH();
        internal static string AllAgents => nameof(AllAgents);
        internal static string AllSales => nameof(AllSales);
        internal static string BrandMark => nameof(BrandMark);
        internal static string ContractIncomplete => nameof(ContractIncomplete);
        internal static string InvalidDateRange => nameof(InvalidDateRange);
        internal static string SubjectCategory => nameof(SubjectCategory);
        // Addresses (technical): NavigateToString loads a data: address; the empty view is about:blank.
        internal static string PreviewAddress => "data:";
        internal static string PreviewBlankAddress => "about:blank";
    }
}
