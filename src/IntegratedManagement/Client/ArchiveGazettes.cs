using System.Diagnostics;

namespace IntegratedManagement.Client;

/// <summary>
/// A workbook read for the trademark gazette exchange: its sheets, each with its rows below the
/// header (cells as text).
/// </summary>
internal sealed class WmSpreadsheet
{
    public List<WmSheet> Sheets { get; } = [];

    /// <summary>A gazette upload needs at least one row, and every row an application or registration number.</summary>
    public void ValidateForGazetteExchange()
    {
        var rows = Sheets.SelectMany(sheet => sheet.Rows).ToList();
        if (rows.Count == 0) throw new InvalidDataException("表格中没有公告数据。");
        var index = rows.FindIndex(row => row.Count <= 2 || (string.IsNullOrWhiteSpace(row[1]) && string.IsNullOrWhiteSpace(row[2])));
        if (index >= 0) throw new InvalidDataException($"第 {index + 2} 行缺少申请号或注册号。");
    }
}

internal sealed class WmSheet
{
    public string Name { get; set; } = "";

    public List<List<string>> Rows { get; set; } = [];
}

/// <summary>The outcome of a gazette upload: the notices filed, the rows refused and the first refusal.</summary>
internal sealed record GazetteUploadResult(int Updated, int Errors, string FirstError);

/// <summary>The gazette workbook template: its columns are the facts of a trademark notice.</summary>
internal static class TrademarkGazetteRegistry
{
    internal static readonly string[] Columns = ["IssueNo", "ApplicationNumber", "RegistrationNumber", "TrademarkName", "ApplicantName", "NoticeName", "NoticeDate"];

    /// <summary>Writes the template to the temp folder and opens it with the program that handles workbooks.</summary>
    internal static void OpenTemplate()
    {
        var path = Path.Combine(Path.GetTempPath(), "TrademarkGazettes" + ReferenceExcel.Ext);
        ReferenceExcel.Save(path, [("Gazettes", new[] { Columns })]);
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception error) { MainForm.Error("TrademarkGazettes", error.Message); }
    }
}

/// <summary>The busy state and the outcome of an action dialog whose submit runs its own checks.</summary>
internal static class OrderActionDialogExtensions
{
    public static void Error(this OrderActionDialog dialog, string message) => MessageBox.Show(dialog, message, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void SetBusy(this OrderActionDialog dialog, bool busy)
    {
        dialog.UseWaitCursor = busy;
        foreach (Control control in dialog.Controls) control.Enabled = !busy;
    }

    public static void CloseAccepted(this OrderActionDialog dialog) => dialog.DialogResult = DialogResult.OK;
}

/// <summary>The route of the archive category page, which the archive list's catalog button opens.</summary>
internal static class AdminCatalogPage
{
    internal const string CategoryRoute = nameof(CategoryRoute);
}
