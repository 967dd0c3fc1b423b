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

    /// <summary>Writes one sheet (the shared workbook writer's): the header row, then a row per record; an existing file is replaced.</summary>
    internal static void Write(string fileName, IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        File.Delete(fileName);
        ReferenceExcel.Save(fileName, ("Sheet1", new[] { header }.Concat(rows).Select(row => row.ToArray()).ToArray()));
    }
}
