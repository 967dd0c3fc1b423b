/*
 * Immutable records describe salary setup per role: base pay, four subsidies and a list of
 * commission rules, and a page payload that pairs those rows with a flag saying whether they may
 * be managed.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SalaryWorkspace;

/// <summary>
/// Only this record sets JSON names: Minimum and Maximum map to min_profit and max_profit, and
/// Maximum may be null.
/// </summary>
public sealed record SalaryRule(
    [property: JsonPropertyName("rule_index")] int Index,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("min_profit")] decimal Minimum,
    [property: JsonPropertyName("max_profit")] decimal? Maximum,
    [property: JsonPropertyName("commission_rate")] decimal Rate);

public sealed record SalaryRoleConfig(
    long Id,
    long RoleId,
    string RoleName,
    string RoleCode,
    decimal BaseSalary,
    decimal PositionSubsidy,
    decimal TransportSubsidy,
    decimal HighTemperatureSubsidy,
    decimal SocialSecuritySubsidy,
    List<SalaryRule> Rules,
    int RoleStatus = 1);

public sealed record SalaryConfigPageData(bool CanManage, List<SalaryRoleConfig> Rows);
