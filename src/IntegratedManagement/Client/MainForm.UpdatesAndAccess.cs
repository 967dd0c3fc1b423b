/*
 * Runs the form's background upkeep: fetching and applying software updates, re-verifying access
 * with the server, acting on a notice popup, and loading the user's avatar.
 * RefreshSoftwareUpdatesAsync stores the update list in _softwareUpdates and restyles the update
 * button, and ApplySoftwareUpdatesAsync later acts on that stored list. VerifyAccessAsync stops
 * the heartbeat timer while it runs and restarts it afterwards unless the form is closing. Three
 * methods use a flag to block re-entry and clear it in a finally block.
 */
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class MainForm : Form
{
    private async Task ApplySoftwareUpdatesAsync()
    {
        // Interlocked.Exchange returns the old value, so only the call that flips 0 to 1 goes on;
        // a second call during an update returns at once.
        if (Interlocked.Exchange(ref _softwareUpdateApplying, 1) != 0)
            return;

        try
        {
            var clientRelease = _softwareUpdates.Client;
            // A client update comes first: when one exists the form closes, and no server update
            // is requested in that call.
            if (clientRelease?.UpdateAvailable ?? false)
            {
                var currentVersion = ClientApi.GetCurrentClientVersion();
                var (installerPath, _) = await _api.DownloadClientUpdateAsync(currentVersion, CancellationToken.None);
                // The installer gets this process id, executable path and both versions; the form
                // closes right after it starts.
                SoftwareUpdateInstaller.Start(
                    installerPath,
                    AppContext.BaseDirectory,
                    UiText.UpdaterProductName(),
                    Environment.ProcessId,
                    Application.ExecutablePath,
                    UiText.UpdaterExecutableName(),
                    currentVersion,
                    clientRelease.Version);
                Close();
                return;
            }

            // _serverUpdateRequested is set only after the request succeeds, so a failed request
            // can be retried on a later call, but a successful one is not sent again.
            if ((_softwareUpdates.Server?.UpdateAvailable ?? false) && !_serverUpdateRequested)
            {
                await _api.RequestServerUpdateAsync(CancellationToken.None);
                _serverUpdateRequested = true;
            }
        }
        catch (Exception ex)
        {
            // A failed download, installer start or server request lands here; the finally block
            // still clears the flag.
            MessageBox.Show(this, ex.Message, UiText.UpdateFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Interlocked.Exchange(ref _softwareUpdateApplying, 0);
        }
    }

    private async Task VerifyAccessAsync()
    {
        if (_securityChecking || _securityClosing)
            return;

        _securityChecking = true;
        // Stopping the timer keeps another check from starting while this one awaits; the finally
        // block restarts it.
        _accessHeartbeatTimer.Stop();
        try
        {
            try
            {
                await _api.HandshakeAsync(CancellationToken.None);
                // Heartbeat errors after a successful handshake are ignored, so only the handshake
                // decides whether access fails.
                try
                {
                    await _api.HeartbeatAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                _content.Enabled = false;
                _navigation.Enabled = false;

                // Cryptographic errors and 401 or 403 responses close the form at once; any other
                // handshake error gets one retry.
                if (ex is CryptographicException || ex is ClientApiException { StatusCode: 401 or 403 })
                {
                    CloseForSecurityFailure(ex.Message);
                    return;
                }

                try
                {
                    // The retry is capped at 12 seconds; if it fails or times out, the form closes
                    // with a generic verification message.
                    using var retryCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    await _api.HandshakeAsync(retryCts.Token);
                }
                catch
                {
                    CloseForSecurityFailure(UiText.SecurityVerificationFailed());
                }
            }
        }
        finally
        {
            _securityChecking = false;
            // Controls come back and the timer is rescheduled with ClientApi.NextHandshakeInterval
            // only when the form is neither disposed nor closing for security.
            if (!IsDisposed && !_securityClosing)
            {
                _content.Enabled = true;
                _navigation.Enabled = true;
                _accessHeartbeatTimer.Interval = ClientApi.NextHandshakeInterval;
                _accessHeartbeatTimer.Start();
            }
        }
    }

    private async Task RefreshSoftwareUpdatesAsync()
    {
        // Any error is ignored; if the fetch throws, _softwareUpdates and the button keep their
        // earlier state.
        try
        {
            _softwareUpdates = await _api.GetSoftwareUpdatesAsync(CancellationToken.None);
            // Below Windows 10 the client entry is dropped, so only a server update can be offered
            // or applied there.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10))
                _softwareUpdates = new SoftwareUpdateList(null, _softwareUpdates.Server);

            var updateAvailable = (_softwareUpdates.Client?.UpdateAvailable ?? false)
                || (_softwareUpdates.Server?.UpdateAvailable ?? false);

            if (_softwareUpdateButton is null)
                return;

            _softwareUpdateButton.Text = updateAvailable ? UiText.UpdateAvailableLabel() : UiText.CheckUpdatesLabel();
            _softwareUpdateButton.BackColor = updateAvailable ? Color.FromArgb(235, 244, 255) : Color.White;
            _softwareUpdateButton.ForeColor = updateAvailable ? Color.FromArgb(37, 99, 235) : Color.FromArgb(75, 89, 113);
            _softwareUpdateButton.AccessibleName = updateAvailable
                ? UiText.UpdateAvailableAccessibleName()
                : UiText.CheckUpdatesAccessibleName();
        }
        catch (Exception)
        {
        }
    }

    private async Task HandleNoticeActionAsync(DashboardItem item, bool openDetail)
    {
        if (_handlingNotification)
            return;

        // A local copy lets the finally block work on the same popup even if _noticePopup changes
        // during the await.
        var popup = _noticePopup;
        if (popup is null)
            return;

        _handlingNotification = true;
        // Buttons stay disabled while the action runs; the finally block turns them back on only
        // if the popup still exists.
        foreach (var button in popup.Controls.OfType<Button>())
            button.Enabled = false;

        try
        {
            if (openDetail)
                await OpenDashboardItemAsync(item);
            else
                await MarkDashboardItemReadAsync(item);
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !Disposing)
                ShowError(UiText.NoticeActionFailedTitle(), ex.Message);
        }
        finally
        {
            _handlingNotification = false;
            if (!popup.IsDisposed)
            {
                foreach (var button in popup.Controls.OfType<Button>())
                    button.Enabled = true;
            }

            // The popup is hidden after the action whether it succeeded or failed.
            if (!IsDisposed && !Disposing)
                HideNoticePopup();
        }
    }

    private async Task LoadAvatarAsync()
    {
        var image = await _api.GetUserAvatarAsync(_session.User.Avatar, CancellationToken.None);
        // If the form was disposed during the download, the new image is disposed instead of
        // shown.
        if (IsDisposed)
        {
            image?.Dispose();
            return;
        }

        if (image is null)
        {
            // The old image is detached before it is disposed, so the picture box never holds a
            // disposed image.
            var oldImage = _avatarPicture.Image;
            _avatarPicture.Image = null;
            oldImage?.Dispose();
            _avatarPicture.Visible = false;
            _avatarFallback.Visible = true;
            return;
        }

        var previousImage = _avatarPicture.Image;
        _avatarPicture.Image = image;
        _avatarPicture.Visible = true;
        _avatarPicture.BringToFront();
        _avatarFallback.Visible = false;
        // The previous image is disposed only after the new one is in place.
        previousImage?.Dispose();
    }
}
