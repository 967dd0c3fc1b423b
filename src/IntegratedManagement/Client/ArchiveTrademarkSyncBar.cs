/*
 * Runs a trademark sync for one archive through ClientApi when either button is clicked, then
 * polls the run until it leaves the pending status and shows progress and the outcome in a status
 * label. Only one run goes at a time, because a shared flag turns both buttons off until it ends.
 * Each run's token is linked to a lifetime source, so hiding the control, disposing it or five
 * minutes passing cancels the run. The caller's refresh callback is awaited only after a
 * successful run.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class ArchiveTrademarkSyncBar : UserControl
{
    private readonly ClientApi _api;
    private readonly long _archiveId;
    private readonly Func<string, Task> _refresh;
    private readonly Button _notices = ReferenceUi.Button(baa.dvb.JH(), false, 96);
    private readonly Button _data = ReferenceUi.Button(baa.dvb.Jh(), false, 96);
    private readonly Label _noticeTime = ReferenceUi.Text(baa.dvb.fH(), 8.0f, false, ReferenceUi.Muted);
    private readonly Label _dataTime = ReferenceUi.Text(baa.dvb.fH(), 8.0f, false, ReferenceUi.Muted);
    private readonly Label _status = ReferenceUi.Text(baa.dvb.fH(), 9.0f, false, ReferenceUi.Muted);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the run in progress, kept so the VisibleChanged handler can cancel it; it is
    /// null between runs and is cleared in finally before the linked source is disposed.
    /// </summary>
    private CancellationTokenSource? _active;
    private bool _running;
    /// <summary>
    /// Set at the start of disposal so the VisibleChanged handler stops cancelling once teardown
    /// has begun.
    /// </summary>
    private bool _disposing;

    public ArchiveTrademarkSyncBar(ClientApi api, long archiveId, string lastSync, Func<string, Task> refresh)
    {
        _api = api;
        _archiveId = archiveId;
        _refresh = refresh;

        Name = baa.dvb.JI();
        Height = 86;
        BackColor = Color.White;
        Margin = new Padding(0, 0, 0, 8);

        _notices.Name = baa.dvb.Ji();
        _data.Name = baa.dvb.JJ();
        _notices.ForeColor = ReferenceUi.Blue;
        _notices.BackColor = Color.FromArgb(242, 248, 255);
        _notices.FlatAppearance.BorderColor = Color.FromArgb(158, 201, 255);
        _data.ForeColor = Color.FromArgb(218, 139, 36);
        _data.BackColor = Color.FromArgb(255, 248, 237);
        _data.FlatAppearance.BorderColor = Color.FromArgb(245, 203, 147);
        _noticeTime.Text = _dataTime.Text = baa.dvb.Jj() + (string.IsNullOrWhiteSpace(lastSync) ? baa.dvb.Hi() : lastSync);
        _noticeTime.AutoSize = _dataTime.AutoSize = false;
        _noticeTime.TextAlign = _dataTime.TextAlign = ContentAlignment.MiddleLeft;
        _dataTime.Visible = false;
        _status.Name = baa.dvb.JK();
        _status.AutoSize = false;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoEllipsis = true;
        Controls.AddRange(new Control[] { _notices, _data, _noticeTime, _dataTime, _status });

        // true starts the notices sync and false the data sync; both share RunAsync and its
        // single-run guard.
        _notices.Click += async (_, _) => await RunAsync(true);
        _data.Click += async (_, _) => await RunAsync(false);
        VisibleChanged += (_, _) =>
        {
            if (!_disposing && _running && !Visible)
            {
                _active?.Cancel();
            }
        };
        SizeChanged += (_, _) => Layout();
        Layout();
    }

    /// <summary>
    /// Fixed pixel positions put the buttons side by side with a 6px gap and the time and status
    /// labels below them; _dataTime gets no bounds, and Height ends at 72, replacing the 86 set
    /// earlier.
    /// </summary>
    private void Layout()
    {
        _notices.SetBounds(0, 0, 96, 32);
        _data.SetBounds(102, 0, 96, 32);
        _noticeTime.SetBounds(0, 34, 198, 18);
        _status.SetBounds(0, 52, 198, 20);
        Height = 72;
    }

    private async Task RunAsync(bool notices)
    {
        if (_running || IsDisposed)
        {
            return;
        }

        _running = true;
        _notices.Enabled = _data.Enabled = false;
        _status.ForeColor = ReferenceUi.Muted;
        _status.Text = notices ? baa.dvb.aSB() : baa.dvb.aSa();
        // Linked to _lifetime so that disposal cancels the run; it is disposed when the method
        // returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _active = linked;
        linked.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            var runId = await _api.StartSingleArchiveTrademarkSyncAsync(_archiveId, notices, linked.Token);
            ArchiveTrademarkSyncStatus? status;
            do
            {
                // Polls every 1200 ms while the status equals baa.dvb.aSb(). The IsDisposed check
                // after each await keeps a late reply from writing to a torn-down control.
                status = await _api.GetSingleArchiveTrademarkSyncAsync(_archiveId, runId, linked.Token);
                if (IsDisposed)
                {
                    return;
                }

                _status.Text = status.Message;
                if (status.Status == baa.dvb.aSb())
                {
                    await Task.Delay(1200, linked.Token);
                }
            } while (status.Status == baa.dvb.aSb());

            // Success needs the baa.dvb.dJ() status and zero failures. Anything else throws into
            // the general catch, which shows the message in red, or the aSC text if the message is
            // blank.
            if (status.Status != baa.dvb.dJ() || status.FailedCount > 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(status.Message) ? baa.dvb.aSC() : status.Message);
            }

            _status.Text = status.Message;
            _status.ForeColor = Color.FromArgb(27, 151, 100);
            // If the refresh callback throws, the general catch also turns the label red.
            await _refresh(status.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from hiding or the timeout shows the aSc text, while cancellation from
            // disposal writes nothing.
            if (!IsDisposed && !_lifetime.IsCancellationRequested)
            {
                _status.Text = baa.dvb.aSc();
            }
        }
        catch (Exception error)
        {
            if (!IsDisposed)
            {
                _status.ForeColor = Color.FromArgb(218, 70, 68);
                _status.Text = error.Message;
            }
        }
        finally
        {
            _active = null;
            _running = false;
            if (!IsDisposed)
            {
                _notices.Enabled = _data.Enabled = true;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposing)
        {
            _disposing = true;
            _lifetime.Cancel();
            _lifetime.Dispose();
        }

        base.Dispose(disposing);
    }

    public void ShowResult(string message)
    {
        _status.Text = message;
        _status.ForeColor = Color.FromArgb(27, 151, 100);
    }
}
