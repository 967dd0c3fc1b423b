/*
 * Immutable order records: one row per order with amounts, dates, contacts and per-row permission
 * flags, plus a paged search result and a batch of order ids.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Xml.Serialization;

namespace OrderManagement;

public sealed record OrderItem(
    long Id,
    long CustomerId,
    long SubjectId,
    long SalesId,
    string Name,
    string Customer,
    string Sales,
    string Subject,
    string Agent,
    decimal Amount,
    decimal Paid,
    string Status,
    string ReviewStatus,
    string OrderDate,
    string CreatedAt,
    int PaymentTerms,
    string Remark,
    int? TrademarkClass,
    string ProjectPeriod,
    string ContactName,
    string Contact,
    string Source,
    bool CanEdit,
    bool CanApprove,
    bool CanDelete)
{
    /// <summary>
    /// Maps the stored Status to a display label; five known values get fixed labels, one of them
    /// unchanged, and any other value is returned as is.
    /// </summary>
    public string StatusText => Status switch
    {
        "已提交" => "已结算",
        "已创建" => "未结算",
        "已付款" => "部分结算",
        "已过期" => "已过期",
        "已拒绝" => "结算拒绝",
        _ => Status
    };
}

public sealed record OrderSearchResult(List<OrderItem> Rows, long Total, int Page, OrderMetrics Metrics);
public sealed record OrderBatchInput(List<long> Ids);
