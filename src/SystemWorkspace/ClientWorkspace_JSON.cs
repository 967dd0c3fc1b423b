#nullable enable
using System.Collections.Generic;
using System.Text.Json;

namespace SystemWorkspace;

/// <summary>
/// 业务员工作台等级
/// </summary>
public sealed record AgentLevel(long Id, string Name, bool Active, List<AgentPrice> Prices)
{
    /// <summary>
    /// 等级状态
    /// </summary>
    public string Status => Active ? "启用" : "停用";

    /// <summary>
    /// 价格策略数量
    /// </summary>
    public int Count => Prices.Count;
}

/// <summary>
/// 业务员工作台数据
/// </summary>
public sealed record AgentWorkspace(
    List<AgentAccount> Accounts,
    List<AgentLevel> Levels,
    List<WorkspaceOption> Owners,
    List<AgentPrice> Products,
    string RoleName);
