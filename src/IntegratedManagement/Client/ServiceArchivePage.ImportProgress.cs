/*
 * Runs an archive spreadsheet import from a dialog and reports how it went. ImportSpreadsheetAsync
 * starts the import and hands its id to WaitForImportAsync, which polls the status, mirrors each
 * message into the dialog's status label, and then shows a read-only summary window. The archive
 * list reloads only after the import dialog closes with OK.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    private async Task<bool> WaitForImportAsync(Guid id, Label status, bool syncing, Form owner)
    {
        ArchiveImportStatus result;
        // Polls every 1.2 seconds while the state equals one fixed value; there is no timeout, so
        // only a state change or a throwing call ends the loop.
        while (true)
        {
            result = await _api.GetArchiveImportStatusAsync(id);
            status.Text = result.Message;
            if (result.State != ei.eO)
                break;
            await Task.Delay(1200);
        }
        using var dialog = new Form { Tag = ei.HM, Text = syncing ? ei.vI : ei.vh, ClientSize = new Size(580, 320), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var lines = new List<string> { result.Message, syncing ? $"{ei.vK}{result.Processed}{ei.vk}{result.Imported}{ei.vL}{result.Skipped}{ei.eY}{result.Failed}{ei.eX}" : $"{ei.vi}{result.Processed}{ei.vJ}{result.Imported}{ei.vj}{result.Skipped}{ei.eY}{result.Failed}{ei.eX}" };
        lines.AddRange(result.Errors);
        // When more records failed than error lines came back, a note with the listed error count
        // follows them.
        if (result.Failed > result.Errors.Count)
            lines.Add($"{ei.vl}{result.Errors.Count}{ei.vM}");
        dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = ReferenceUi.Font(10), Text = string.Join(Environment.NewLine, lines) });
        dialog.ShowDialog(owner);
        // Any imported record counts as success, so a partly failed run still returns true.
        return result.State == ei.dO || result.Imported > 0;
    }

    private async Task ImportSpreadsheetAsync()
    {
        using var dialog = new OrderActionDialog(ei.zJ, ei.vm, 590);
        var message = ReferenceUi.Text(ei.vN, 10);
        message.MaximumSize = new Size(420, 0);
        dialog.Field(ei.vn, message);
        var status = ReferenceUi.Text(ei.S, 9, color: ReferenceUi.Muted);
        status.MaximumSize = new Size(420, 0);
        dialog.Field(ei.vO, status);
        dialog.Submit = async () =>
        {
            // The import starts with a null argument; Submit returns true once waiting ends,
            // whatever WaitForImportAsync reports.
            await WaitForImportAsync(await _api.ImportArchiveSpreadsheetAsync(null), status, false, dialog);
            return true;
        };
        // A cancelled dialog leaves the list as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await DoList(true);
    }
}
