/*
 * Loads the dashboard snapshot for the selected period from `_api` and fills the page's counters,
 * trend markers, activity and announcement lists, schedules and chart. It also creates, edits and
 * deletes announcements and deletes schedules. Each of those steps asks the user first, calls the
 * API, then reloads through `LoadDataAsync`. Failures are caught and shown with `MainForm.Message`
 * instead of escaping the UI event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class DashboardPage : UserControl
{
    /// <summary>
    /// The refresh button is disabled for the whole load and re-enabled in `finally`, so repeated
    /// clicks cannot start overlapping refreshes. A failed dashboard request aborts the refresh,
    /// but failed announcement or schedule requests only produce warnings.
    /// </summary>
    private async Task RefreshAsync()
    {
        _refresh.Enabled = false;
        _refresh.Text = baa.dvb.atZ();
        try
        {
            // The period is read once so the dashboard request and its formatted date use the same
            // value even if `_selectedPeriod` changes during the awaits.
            DateTime snapshotDate = _selectedPeriod;
            string snapshotDateText = snapshotDate.ToString(baa.dvb.tZ());
            // This timestamp is passed to the `_notificationsLoaded` callback, which receives the
            // moment the request began.
            long startedAt = Stopwatch.GetTimestamp();
            DashboardOverview summary = await _api.GetDashboardAsync(baa.dvb.lg(), snapshotDateText);
            IReadOnlyList<DashboardAnnouncement> announcements = Array.Empty<DashboardAnnouncement>();
            IReadOnlyList<DashboardSchedule> schedules = Array.Empty<DashboardSchedule>();
            string? loadWarning = null;
            string? scheduleLoadWarning = null;
            // Each secondary request has its own try, so a failure leaves an empty list and keeps
            // the exception message as a warning.
            try { announcements = await _api.GetAnnouncementsAsync(); }
            catch (Exception ex) { loadWarning = ex.Message; }
            try { schedules = await _api.GetSchedulesAsync(); }
            catch (Exception ex) { scheduleLoadWarning = ex.Message; }
            _announcements = announcements; _overview = summary;
            // Without a registered callback, notifications are added to this page directly.
            if (_notificationsLoaded is null) AddNotifications(summary.PendingCount, summary.Todos);
            else _notificationsLoaded(new DashboardNotifications(summary.PendingCount, summary.Todos), startedAt);
            _newCustomers.Text = summary.NewCustomers.Value.ToString(baa.dvb.Kk()); _orders.Text = summary.Orders.Value.ToString(baa.dvb.Kk());
            _revenue.Text = baa.dvb.GR() + summary.Revenue.Value.ToString(baa.dvb.Gr()); _completion.Text = summary.OrderCompletionRate.Value.ToString(baa.dvb.Uw()) + baa.dvb.UX();
            SetTrend(_revenueTrend, summary.Revenue.Trend); SetTrend(_customerTrend, summary.NewCustomers.Trend); SetTrend(_orderTrend, summary.Orders.Trend); SetTrend(_completionTrend, summary.OrderCompletionRate.Trend);
            _activityList.Items.Clear(); foreach (var item in summary.Activities) _activityList.Items.Add(item);
            // When announcements failed, the list shows only the extra warning entry after the
            // empty set of titles.
            _announcementList.Items.Clear(); foreach (var item in _announcements) _announcementList.Items.Add(item.Title); if (loadWarning is not null) _announcementList.Items.Add(baa.dvb.atz());
            _schedules = schedules;
            // `SetSchedules` gets the schedule warning, which is null when loading succeeded.
            SetSchedules(scheduleLoadWarning);
            // This may wait on a second dashboard request when the chart shows the yearly view.
            _chart.Points = await ChartPointsAsync(summary); _chart.Invalidate();
            Text = $"{baa.dvb.aUA()}{summary.PeriodLabel}{baa.dvb.aUa()}{summary.ComparisonLabel}{baa.dvb.IT()}";
            _updated.Text = $"{summary.PeriodLabel}{baa.dvb.aUB()}{summary.ComparisonLabel}{baa.dvb.aUb()}{DateTime.Now.ToString(baa.dvb.jA())}";
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.aUC(), ex.Message); }
        finally { _refresh.Enabled = true; _refresh.Text = baa.dvb.tz(); }
    }

    private async Task<IReadOnlyList<DashboardPoint>> ChartPointsAsync(DashboardOverview summary)
    {
        // In this trend mode the chart reuses the snapshot's own trend points and makes no extra
        // request.
        if (_trendMode == baa.dvb.tW())
            return summary.Trend;

        DashboardOverview yearly = await _api.GetDashboardAsync(baa.dvb.aty(), _selectedPeriod.Year.ToString(CultureInfo.InvariantCulture));
        // For the current year the chart stops at the current month, so in May `months` is 5 and
        // only the first five monthly points are kept. Any other year keeps up to 12.
        int months = _selectedPeriod.Year == DateTime.Today.Year ? DateTime.Today.Month : 12;
        return yearly.Trend.Take(Math.Min(months, yearly.Trend.Count)).ToArray();
    }

    private async Task ChangeAnnouncementAsync(DashboardAnnouncement? item)
    {
        // A null `item` means the dialog creates a new announcement. Otherwise it is prefilled and
        // updates that announcement's `Id`.
        using var dialog = new Form { Text = item is null ? baa.dvb.atw() : baa.dvb.atW(), Size = new(590, 390), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var titleInput = new TextBox { Location = new(110, 22), Width = 430, MaxLength = 255, Text = item?.Title ?? "" };
        var contentInput = new TextBox { Location = new(110, 64), Width = 430, Height = 220, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 3000, Text = item?.Content ?? "" };
        var ok = new Button { Text = baa.dvb.Ix(), DialogResult = DialogResult.OK, Location = new(440, 305), Width = 100 };
        var cancel = new Button { Text = baa.dvb.hr(), DialogResult = DialogResult.Cancel, Location = new(330, 305), Width = 100 };
        dialog.Controls.AddRange(new Control[] { new Label { Text = baa.dvb.atX(), Location = new(26, 26), AutoSize = true }, titleInput, new Label { Text = baa.dvb.atx(), Location = new(26, 68), AutoSize = true }, contentInput, ok, cancel });
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        // Cancelling or closing the dialog returns without any API call.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            DashboardAnnouncementInput input = new(titleInput.Text, contentInput.Text);
            if (item is null) await _api.CreateAnnouncementAsync(input);
            else await _api.UpdateAnnouncementAsync(item.Id, input);
            // A failure in the save or in the reload goes to the same error message.
            await LoadDataAsync();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.atY(), ex.Message); }
    }

    private async Task DeleteAnnouncementAsync()
    {
        // With nothing selected, an information box is shown and no request is made.
        var item = SelectedAnnouncement();
        if (item is null)
        {
            MessageBox.Show(this, baa.dvb.atU(), baa.dvb.wq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Deletion proceeds only on an explicit Yes.
        if (MessageBox.Show(this, baa.dvb.atu() + item.Title + baa.dvb.atT(), baa.dvb.atV(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            await _api.DeleteAnnouncementAsync(item.Id);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.atv(), ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when both the delete and the reload succeed. Declining or any exception
    /// returns false, so a reload error after a successful delete also yields false.
    /// </summary>
    private async Task<bool> DeleteScheduleAsync(DashboardSchedule schedule)
    {
        // The owner is `FindForm()` rather than this control, so the box is parented to the
        // containing form.
        if (MessageBox.Show(FindForm(), string.Concat(baa.dvb.ats(), schedule.Title, baa.dvb.atT()), baa.dvb.arL(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;

        try
        {
            await _api.DeleteScheduleAsync(schedule.Id);
            await LoadDataAsync();
            return true;
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.att(), ex.Message);
            return false;
        }
    }
}
