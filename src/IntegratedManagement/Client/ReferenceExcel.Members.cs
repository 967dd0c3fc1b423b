namespace IntegratedManagement.Client;

internal static partial class ReferenceExcel
{
    /// <summary>The file extension of the workbooks Save writes.</summary>
    public const string Ext = ".xlsx";

    /// <summary>A workbook of one sheet.</summary>
    public static void Save(string path, (string Name, string[][] Rows) sheet) => Save(path, [sheet]);
}
