/*
 * Loads branding and the navigation menu for the main window from the API client, and records
 * notices as read. Branding errors are ignored, while menu errors show a message. Marking a notice
 * read adds it to a local set first so the list re-renders at once, then calls the API, rolls back
 * on failure and refreshes after success.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class MainForm : Form
{
    private async Task LoadBrandingAsync()
    {
        try
        {
            SoftwareBranding branding = await _api.GetBrandingAsync();
            // The form may be closed while the request is awaited, so stop before touching its
            // title.
            if (IsDisposed)
                return;
            AdjustWindowTitleAndBrand(branding.SoftwareName ?? string.Empty, branding.CompanyName ?? string.Empty);
        }
        catch
        {
        }
    }

    private async Task LoadMenusAsync(bool reload = false)
    {
        try
        {
            IReadOnlyList<ClientMenu> menus = await _api.GetMenusAsync();
            _menu.BeginUpdate();
            _menu.Nodes.Clear();
            foreach (ClientMenu menu in menus.Where(IsNavigable))
            {
                _menu.Nodes.Add(CreateMenuNode(menu));
            }

            _menu.EndUpdate();
            // Receives the same navigable subset that filled the tree.
            Populate(menus.Where(IsNavigable).ToList());
            await RefreshUserPanelAsync();
            await ConfirmReloginIfNoMenusAsync();
        }
        catch (Exception ex)
        {
            Message("登录失败", ex.Message);
        }
    }

    private async Task ConfirmReloginAsync()
    {
        if (MessageBox.Show(this, "当前账号没有左侧功能权限，请使用有权限的账号登录或添加权限。", "操作不可用", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            RequestRelogin = true;
            Close();
            await Task.CompletedTask;
        }
    }

    private async Task MarkNoticeReadAsync(DashboardItem item)
    {
        if (_notificationLifetime.IsCancellationRequested)
        {
            return;
        }

        CancellationToken cancellationToken = _notificationLifetime.Token;
        (string, string) key = NoticeKey(item);
        // TryAdd fails when the key is already present, so a notice that is pending or already
        // read is not sent again. A value of false means pending.
        if (!_localNoticeReads.TryAdd(key, value: false))
        {
            return;
        }

        try
        {
            RenderNotifications(false);
            await _api.MarkDashboardItemReadAsync(item.Type, item.Id, item.Route, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // On any other failure the entry is removed, so the notice shows as unread again
            // before the exception is rethrown.
            _localNoticeReads.Remove(key);
            RenderNotifications(false);
            throw;
        }

        if (!cancellationToken.IsCancellationRequested)
        {
            // A value of true marks the read as confirmed by the server.
            _localNoticeReads[key] = true;
            await RefreshNotificationsAsync(true);
        }
    }
}
