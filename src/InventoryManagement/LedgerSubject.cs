namespace InventoryManagement;

// 库存表字典的单条记录。
// parent_id 指向父节点（NULL=顶级），并可绑定收支统计报表科目
// (income_subject_id / expense_subject_id)。
public sealed record InventoryLookup(
    /// <summary>记录 ID</summary>
    long Id,
    /// <summary>kind</summary>
    string Kind,
    /// <summary>名称（产品 / 科目）</summary>
    string Name,
    /// <summary>父记录 ID（顶级=NULL）</summary>
    long? ParentId,
    /// <summary>排序（同父下）</summary>
    int Sort,
    /// <summary>是否允许小数</summary>
    bool Fractional,
    /// <summary>绑定的「收入支出报表」收入科目 ID（NULL=未绑定）</summary>
    long? IncomeSubjectId = null,
    /// <summary>绑定的「收入支出报表」支出科目 ID（NULL=未绑定）</summary>
    long? ExpenseSubjectId = null);

/// <summary>
/// 供「财务科目绑定」用的科目项。
/// </summary>
public sealed record InventorySubject(
    /// <summary>科目 ID</summary>
    long Id,
    /// <summary>名称(不加层级前缀)</summary>
    string Name,
    /// <summary>层级</summary>
    int Level,
    /// <summary>父记录 ID（顶级=NULL）</summary>
    long? ParentId,
    /// <summary>所属顶级科目的名称</summary>
    string Category);
