using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// 收款申请分页结果。
/// </summary>
/// <param name="List">收款申请列表。</param>
/// <param name="Total">筛选后的收款申请总数。</param>
/// <param name="TotalAmount">筛选后的申请金额合计。</param>
/// <param name="PendingAmount">筛选后的待审核金额合计。</param>
/// <param name="PendingCount">筛选后的待审核数量。</param>
/// <param name="ApprovedCount">筛选后的已审核数量。</param>
/// <param name="RejectedCount">筛选后的已驳回数量。</param>
/// <param name="CancelledCount">筛选后的已撤销数量。</param>
/// <param name="Page">当前页码。</param>
/// <param name="Limit">每页数量。</param>
internal sealed record PaymentApplicationPage(
    List<PaymentApplicationRow> List,
    long Total,
    decimal TotalAmount,
    decimal PendingAmount,
    long PendingCount,
    long ApprovedCount,
    long RejectedCount,
    long CancelledCount,
    int Page,
    int Limit)
{
    /// <summary>
    /// 当前服务器月份申请金额。
    /// </summary>
    public decimal CurrentMonthAmount { get; init; }

    /// <summary>
    /// 上个月申请金额。
    /// </summary>
    public decimal PreviousMonthAmount { get; init; }

    /// <summary>
    /// 当前月份进入收款申请的订单数量。
    /// </summary>
    public long CurrentMonthOrderCount { get; init; }

    /// <summary>
    /// 上个月进入收款申请的订单数量。
    /// </summary>
    public long PreviousMonthOrderCount { get; init; }

    /// <summary>
    /// 当前服务器日期进入收款申请的订单数量。
    /// </summary>
    public long TodayOrderCount { get; init; }

    /// <summary>
    /// 初始化空的收款申请分页结果。
    /// </summary>
    public PaymentApplicationPage() : this(new List<PaymentApplicationRow>(), 0, 0m, 0m, 0, 0, 0, 0, 1, 20)
    {
    }
}

/// <summary>
/// 收款申请列表行。
/// </summary>
/// <param name="Id">申请编号。</param>
/// <param name="OrderId">订单编号。</param>
/// <param name="OrderName">订单名称。</param>
/// <param name="CustomerId">客户编号。</param>
/// <param name="CustomerName">客户名称。</param>
/// <param name="OrderAmount">订单金额。</param>
/// <param name="Amount">申请金额。</param>
/// <param name="PaymentTerm">付款次数。</param>
/// <param name="AccountId">账户编号。</param>
/// <param name="AccountName">账户名称。</param>
/// <param name="Status">状态。</param>
/// <param name="PayDate">申请日期。</param>
/// <param name="Remark">备注。</param>
/// <param name="ApplicantId">申请人编号。</param>
/// <param name="ApplicantName">申请人名称。</param>
/// <param name="CreatedAt">创建时间。</param>
/// <param name="ApprovedAt">审核时间。</param>
/// <param name="PaidAt">到账时间。</param>
/// <param name="CanApprove">当前界面是否可审核通过。</param>
/// <param name="CanEdit">当前界面是否可编辑。</param>
/// <param name="CanDelete">当前界面是否可删除。</param>
/// <param name="CanPay">当前界面是否可登记到账。</param>
/// <param name="CanCancel">当前界面是否可撤销。</param>
internal sealed record PaymentApplicationRow(
    long Id,
    long OrderId,
    string OrderName,
    long? CustomerId,
    string CustomerName,
    decimal OrderAmount,
    decimal Amount,
    int PaymentTerm,
    long AccountId,
    string AccountName,
    string Status,
    string PayDate,
    string Remark,
    long ApplicantId,
    string ApplicantName,
    string CreatedAt,
    string ApprovedAt,
    string PaidAt,
    bool CanApprove,
    bool CanEdit,
    bool CanDelete,
    bool CanPay,
    bool CanCancel);
