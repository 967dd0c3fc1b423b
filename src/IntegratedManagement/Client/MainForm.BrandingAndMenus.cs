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
            // The form may have closed while the request was awaited.
            if (IsDisposed)
                return;
            A(branding.SoftwareName, branding.CompanyName);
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
            foreach (ClientMenu menu in menus.Where(A))
            {
                _menu.Nodes.Add(a(menu));
            }

            _menu.EndUpdate();
            A(menus.Where(A).ToList());
            await RefreshUserPanelAsync();
            await E();
        }
        catch (Exception ex)
        {
            C("登录失败", ex.Message);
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
        (string, string) key = a(item);
        // The key is held with false while the server call runs, so a repeated click on the same
        // notice returns here and sends no second request.
        if (!_localNoticeReads.TryAdd(key, value: false))
        {
            return;
        }

        try
        {
            a(false);
            await _api.MarkDashboardItemReadAsync(item.Type, item.Id, item.Route, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // When the lifetime is cancelled, the key stays pending and nothing more is done.
            return;
        }
        catch
        {
            // Dropping the key on failure lets a later click try again.
            _localNoticeReads.Remove(key);
            a(false);
            throw;
        }

        // The read is committed only if the lifetime was not cancelled during the call.
        if (!cancellationToken.IsCancellationRequested)
        {
            _localNoticeReads[key] = true;
            await A(true);
        }
    }
}
