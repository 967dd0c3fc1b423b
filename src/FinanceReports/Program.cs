using System.Collections.Generic;

namespace FinanceReports;

// 收支统计报表：事业收入 / 经营支出两块，各自由财务科目树组成。

/// <summary>
/// 报表树的一行（单个财务科目）。
/// </summary>
public sealed record LedgerSubject(
    /// <summary>科目代码</summary>
    string Key,
    /// <summary>科目原始名称（不加层级前缀）</summary>
    string Name,
    /// <summary>各月数值</summary>
    decimal[] Amounts,
    /// <summary>
    /// 本科目下一级的报表行。叶子科目为空。
    /// </summary>
    IReadOnlyList<LedgerSubject> Children);

/// <summary>
/// 某一类别（收入或支出）下所有科目的金额。
/// </summary>
public sealed record LedgerCategory(
    /// <summary>该类别下的科目行</summary>
    IReadOnlyList<LedgerSubject> Rows,
    /// <summary>每月总计</summary>
    decimal[] Totals);

/// <summary>
/// 一张完整的收支统计报表。
/// </summary>
public sealed record LedgerReport(int Year, LedgerCategory Income, LedgerCategory Expense);
