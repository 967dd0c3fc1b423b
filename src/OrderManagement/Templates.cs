/*
 * Plain immutable records carry order-creation input and Excel import results; import row fields
 * stay raw strings, with only the row number typed.
 */
namespace OrderManagement;

/// <summary>合同模板（共享）。</summary>
public sealed record OrderTemplate(long Id, string Name, string Content)
{
    /// <summary>
    /// Overrides the record's generated member listing, so interpolating or displaying a template
    /// yields just its name, never its Id or Content.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>创建订单的合同输入。</summary>
public sealed record OrderContractInput(long TemplateId, string Content, DateOnly EndDate, string? Remark);

/// <summary>Excel 导入结果行。</summary>
public sealed record OrderImportRow(int Row, string Customer, string Name, string Subject, string Amount,
    string Date, string Sales, string Remark, string TrademarkClass, string Terms);

/// <summary>导入结果。</summary>
public sealed record OrderImportResult(int Imported, int Skipped, List<string> Errors);
