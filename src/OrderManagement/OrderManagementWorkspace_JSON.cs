#nullable enable
using System.Collections.Generic;
using System.Text.Json;

namespace OrderManagement;

/// <summary>
/// 订单选项
/// </summary>
public sealed record OrderOption(long Id, string Name, long? ParentId = null)
{
    /// <summary>What the option stands for (a sales option's user), when the page sets it.</summary>
    public object? Target { get; init; }
    /// <summary>
    /// 格式化显示
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// 订单管理配置选项
/// </summary>
public sealed record OrderOptions(
    List<OrderOption> Subjects,
    List<OrderOption> Sales,
    List<OrderOption> Agents,
    bool CanManage,
    bool CanApprove,
    bool IsAdministrator);

/// <summary>
/// 订单统计指标
/// </summary>
public sealed record OrderMetrics(
    long Total,
    long Pending,
    long InProgress,
    long Completed,
    long Cancelled,
    decimal MonthlyAmount,
    long TodayCount,
    decimal TodayAmount,
    long TodayCompleted,
    decimal TodayCompletedAmount);
