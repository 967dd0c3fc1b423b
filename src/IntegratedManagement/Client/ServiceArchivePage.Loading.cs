/*
 * Loads and shows the page's service archives. InitializeAsync fetches permissions, categories and
 * manager options, then either opens the detail named in the route or loads the list.
 * LoadArchivesAsync builds a query from the filter controls and drops the response if the category
 * changed during the request. Otherwise it refreshes the list, pager, stat cards and tab count.
 * Calls made while a load runs set a pending flag, so one more load follows. LoadPictureAsync
 * downloads a preview image under size limits and cancels when the target box is disposed.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using SkiaSharp;

namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    private async Task LoadArchivesAsync()
    {
        if (IsDisposed)
        {
            return;
        }

        // While a load is running, further calls only set the flag, so any number of them collapse
        // into one reload with the current filters once the finally block runs.
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        _error.Text = string.Empty;
        // The category is captured before the await so a response for a category switched away
        // from meanwhile is discarded below.
        var requestedCategoryId = _categoryId;
        try
        {
            try
            {
                var managerId = _manager.SelectedItem is not Option managerOption ? null : managerOption.Id;
                var label = _status.SelectedItem?.ToString();
                // The selected label is matched against the localized texts. Any other label falls
                // back to the current stat card value.
                var statusKey = label == TextFor("archive.status.abnormal") ? ArchiveStatus.Abnormal
                    : label == TextFor("archive.status.stopped") ? ArchiveStatus.Stopped
                    : label == TextFor("archive.status.scrapped") ? ArchiveStatus.Scrapped
                    : _stat;
                // Index 0 and the three reserved values all give no serial filter.
                var serialText = _status.SelectedIndex <= 0 ? null : Convert.ToString(_status.SelectedItem);
                if (serialText is ArchiveSerialUnknown or ArchiveSerialSoftware or ArchiveSerialDoNotModify)
                {
                    serialText = null;
                }

                // Without a positive category id no request is sent and an empty page is shown.
                // Dates are sent only when their checkbox is ticked, and sort index 1 means
                // descending.
                var response = requestedCategoryId is > 0
                    ? await _api.GetArchivesAsync(requestedCategoryId, _customer.Text, _name.Text, serialText, managerId, _start.Checked ? _start.Value.ToString(ServiceNowDateMinuteFormat) : null, _end.Checked ? _end.Value.ToString(ServiceNowDateMinuteFormat) : null, _sort.SelectedIndex == 1 ? ArchiveSortDesc : ArchiveSortAsc, statusKey, _page, _limit).ConfigureAwait(true)
                    : new ArchivePage();

                if (IsDisposed || requestedCategoryId != _categoryId)
                {
                    return;
                }

                _rows = response.List;
                _total = response.Total;
                // List columns keep fields marked ShowInList, except the serial and management
                // number fields of archive kind.
                _listFieldDefinitions = [.. response.Fields.Where(field => field.ShowInList && (field.Kind != ArchiveKind || field.Key is not (ArchiveFieldSerialNumber or ArchiveFieldManagementNumber)))];
                BuildList();
                _pager.Update(_total, _page, _limit);
                _fitArchiveList?.Invoke();

                // The order here must match _statButtons, whose Tag holds each card panel: All,
                // Normal, Expiring, Expired, Stopped.
                long[] counts =
                [
                    response.Stats.All,
                    response.Stats.Normal,
                    response.Stats.Expiring,
                    response.Stats.Expired,
                    response.Stats.Stopped
                ];
                for (var i = 0; i < counts.Length; i++)
                {
                    var panel = (Panel)_statButtons[i].Tag!;
                    panel.Controls.Find(StatCountControlName, false).OfType<Label>().First().Text = counts[i].ToString(CultureInfo.CurrentCulture);
                    // The active card gets top padding 10 instead of 12; if _stat sits at index 2
                    // of ArchiveStatCards, the third card gets 10.
                    panel.Padding = new Padding(16, i == Array.IndexOf(ArchiveStatCards, _stat) ? 10 : 12, 8, 8);
                }
                if (_list.Controls.Find(ArchiveTabCountControlName, true).OfType<Label>().FirstOrDefault() is { } tabCount)
                {
                    tabCount.Text = response.Stats.All.ToString(CultureInfo.CurrentCulture);
                }
            }
            catch (Exception error)
            {
                _error.Text = error.Message;
            }
        }
        finally
        {
            _loading = false;
            if (_reloadPending && !IsDisposed)
            {
                _reloadPending = false;
                // The follow-up load has its own catch, so its errors go to _error rather than out
                // of this finally.
                await LoadArchivesAsync();
            }
        }
    }

    private async Task InitializeAsync(Func<Task>? detailOpened)
    {
        try
        {
            // Permissions are read first so the create buttons are hidden or shown before the list
            // appears.
            var permissions = await _api.GetArchivePermissionsAsync().ConfigureAwait(true);
            _canEdit = permissions.CanEdit;
            foreach (var button in _createButtons)
            {
                button.Visible = _canEdit;
            }

            _categories = await _api.GetArchiveCategoriesAsync().ConfigureAwait(true);
            _managers = await _api.GetArchiveManagerOptionsAsync().ConfigureAwait(true);
            _manager.Items.Clear();
            // The leading option has a null id, which LoadArchivesAsync turns into no manager
            // filter.
            _manager.Items.Add(new Option(null, TextFor("archive.filter.manager.all")));
            foreach (var manager in _managers)
            {
                _manager.Items.Add(new Option(manager.Id, manager.Name));
            }
            _manager.SelectedIndex = 0;
            RenderCats();
            if (QueryId(_route) is { } detail)
            {
                await DoDetail(detail, detailOpened).ConfigureAwait(true);
            }
            else
            {
                await LoadArchivesAsync().ConfigureAwait(true);
            }
        }
        catch (Exception error)
        {
            _error.Text = error.Message;
        }
    }

    private async Task LoadPictureAsync(PictureBox target, string? source)
    {
        // Disposing the target cancels this token, stopping a download the box can no longer show.
        using var cancellation = new CancellationTokenSource();

        void DisposePictureRequest(object? sender, EventArgs e)
        {
            cancellation.Cancel();
        }

        void DisposePicture(object? sender, EventArgs e)
        {
            target.Image?.Dispose();
        }

        target.Disposed += DisposePictureRequest;
        try
        {
            var bytes = await _api.DownloadArchiveFileAsync(source!, cancellation.Token).ConfigureAwait(true);
            // Files over 12 MiB (12,582,912 bytes) or images over 20,000,000 pixels are skipped.
            // For example, 5000×4000 passes. The long cast keeps the product from overflowing int.
            if (bytes.Length <= 12 * 1024 * 1024)
            {
                using var stream = new MemoryStream(bytes);
                using var image = Image.FromStream(stream);
                if ((long)image.Width * image.Height <= 20_000_000L &&
                    !target.IsDisposed)
                {
                    // The decoded image and its stream are disposed at the end of this block, so a
                    // Bitmap copy is shown, and DisposePicture frees it with the box.
                    target.Image = new Bitmap(image);
                    target.Disposed += DisposePicture;
                }
            }
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException or OperationCanceledException or ArgumentException or OutOfMemoryException)
        {
            // Failures only set an accessible description; the box stays empty.
            if (!target.IsDisposed)
            {
                target.AccessibleDescription = TextFor("archive.image.preview.failed");
            }
        }
        finally
        {
            // The handler is removed because the token source is disposed when this method
            // returns.
            target.Disposed -= DisposePictureRequest;
        }
    }

    private async Task ShowRepairDialogAsync(ArchiveRow row)
    {
        using var form = new Form { Text = TextFor("archive.repair.title"), Size = new Size(440, 255), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        var note = new TextBox { Location = new Point(24, 25), Width = 370, Height = 135, Multiline = true, ScrollBars = ScrollBars.Vertical };
        var noteGroup = ArchiveBorder.Wrap(note);
        noteGroup.Dock = DockStyle.None;
        noteGroup.SetBounds(24, 25, 370, 135);
        var save = ReferenceUi.Button(TextFor("common.save"), true, 86);
        save.Location = new Point(308, 172);
        save.Click += (_, _) => form.DialogResult = DialogResult.OK;
        form.Controls.AddRange([noteGroup, save]);
        // Only Save sets OK. Then the archive's detail is reopened; closing the dialog any other
        // way does nothing.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            await DoDetail(row.Id, null).ConfigureAwait(true);
        }
    }
}
