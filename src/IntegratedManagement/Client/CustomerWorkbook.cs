using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace IntegratedManagement.Client;

/// <summary>The customer Excel files: the export of the list and the empty import template.</summary>
internal static class CustomerWorkbook
{
    /// <summary>The import columns: the fields of a new customer, as the server reads them.</summary>
    internal static readonly string[] ImportColumns =
        ["name", "contact", "contactName", "level", "taxLevel", "address", "source", "legalPerson", "creditCode", "wechatQq", "email", "registrationStatus", "registeredCapital", "establishmentDate"];

    internal static readonly string[] ExportColumns =
        ["id", "name", "level", "contactName", "contact", "managerName", "agentCompanyName", "createdAt", "isBookkeeping", "status", "taxLevel", "followStatus", "lastContactAt", "nextFollowAt"];

    internal static IEnumerable<string> ExportValues(CustomerRow row) =>
    [
        row.Id.ToString(), row.Name, row.Level, row.ContactName, row.Contact, row.ManagerName, row.AgentCompanyName, row.CreatedAt,
        row.IsBookkeeping ? "1" : "0", row.Status.ToString(), row.TaxLevel, row.FollowStatus, row.LastContactAt, row.NextFollowAt
    ];

    /// <summary>Writes one sheet: the header row, then a row per record, every cell as text.</summary>
    internal static void Write(string fileName, IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        using var document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        var sheetPart = workbook.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        foreach (var values in new[] { header }.Concat(rows))
            data.Append(new Row(values.Select(value => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(value ?? string.Empty)) })));
        sheetPart.Worksheet = new Worksheet(data);
        workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheetPart), SheetId = 1U, Name = "Sheet1" }));
        workbook.Workbook.Save();
    }
}
