/*
 * Declares immutable positional records for customer follow-ups, follow-up plans, contract
 * monitoring rows and system settings; dates, amounts and statuses stay strings, so any parsing
 * falls to their readers.
 */
namespace IntegratedManagement.Client
{
    internal sealed record CustomerFollow(
        long Id,
        string Content,
        string OperatorName,
        string FollowTime);

    internal sealed record CustomerFollowPlan(
        long Id,
        long CustomerId,
        string CustomerName,
        string Title,
        string Note,
        string FollowAt,
        string Status);

    /// <summary>
    /// Holds only a plan's editable fields, without the ids, customer and status of the full plan
    /// record.
    /// </summary>
    internal sealed record CustomerFollowPlanInput(
        string Title,
        string Note,
        string FollowAt);

    internal sealed record CustomerContractMonitorItem(
        long Id,
        string ContractNumber,
        string ContractName,
        string CustomerName,
        string CategoryName,
        string ContractAmount,
        string StartDate,
        string EndDate,
        string Status,
        long OrderId,
        string OrderNumber,
        string SalesName);

    internal sealed record SystemConfigItem(
        string Name,
        string Value,
        string Remark);
}
