/*
 * Immutable records carry an API key's billing account, its paged bill rows and recharge order
 * state, with each row formatting cent amounts as yuan strings.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record AiBillRow(
    long AmountCents,
    long BalanceAfterCents,
    string EntryType,
    string Note,
    string CreatedAt)
{
    /// <summary>
    /// Dividing by decimal 100 keeps cents exact, so 12345 becomes ¥123.45.
    /// </summary>
    public string Amount => $"¥{AmountCents / 100m:0.00}";
    public string Balance => $"¥{BalanceAfterCents / 100m:0.00}";
    /// <summary>
    /// Any other entry type, null included, falls to the gift label.
    /// </summary>
    public string Category => EntryType switch
    {
        "consume" => "消费",
        "refund" => "退款",
        "recharge" => "充值",
        _ => "赠送",
    };
}

internal sealed record AiBillingAccount(
    string ApiKey,
    string Status,
    long BalanceCents,
    long TodayCents,
    long TodayRequests,
    bool RechargeAvailable,
    long Total,
    int Page,
    int Limit,
    IReadOnlyList<AiBillRow> Bills);

internal sealed record AiRechargeOrder(string OrderNo, int AmountCents, long ExpiresAt, string QrImage);
internal sealed record AiRechargeState(string Status);
