/*
 * Partial MainForm code holding the form's event-side logic. Parameterless async void wrappers
 * start the navigation, refresh, sync and notification tasks, so they can be attached directly as
 * callbacks. ApplyProfileAsync copies edited profile fields into the session record and refreshes
 * the top-bar labels and user panel. The small nested classes carry the references a handler needs
 * as fields, so their instance methods can be passed as delegates: top-bar layout and painting,
 * session exit, software update actions, menu click routing, and predicates for matching menu
 * buttons and paths.
 */
using System.Drawing.Drawing2D;
using IntegratedManagement.Shared;
using static IntegratedManagement.Client.ChineseLocale;

namespace IntegratedManagement.Client;

internal sealed partial class MainForm : Form
{
    private async void OpenShortcutPage()
    {
        await NavigateAsync(中文.页面路径, 中文.页面标题, null, null, null);
    }

    private async void ReloadCurrentPage()
    {
        // Reuses the stored path and title, so the same page is navigated to again.
        await NavigateAsync(_currentPath, _currentTitle, null, null, null);
    }

    private async void StartRefresh()
    {
        await RefreshAsync();
    }

    private async Task ApplyProfileAsync(PersonalProfile profile)
    {
        // Nested with-expressions build new records; only these five profile fields change, and
        // every other User and session value is carried over.
        _session = _session with
        {
            User = _session.User with
            {
                Avatar = profile.Avatar, RealName = profile.RealName, DepartmentName = profile.DepartmentName,
                RoleName = profile.RoleName, PositionName = profile.PositionName
            }
        };
        _userText.Text = GetUserDisplayName(_session.User); _userSubtitle.Text = GetUserSubtitle(_session.User);
        await RefreshUserPanelAsync();
    }

    private async void StartSync()
    {
        await SyncAsync();
    }

    private async void RefreshNotifications()
    {
        await RefreshNotificationsAsync();
    }

    private async void RefreshNotificationsIfDue()
    {
        // Returns without a request when less than NotificationInterval has passed since
        // _lastNotificationCheck.
        if (DateTime.UtcNow - _lastNotificationCheck < NotificationInterval) return;

        await RefreshNotificationsAsync();
    }

    /// <summary>
    /// Static projections meant to be passed as delegates; IsSelected reads the bool value of an
    /// entry keyed by a string pair, and GetKey returns that pair.
    /// </summary>
    private static class FieldProjections
    {
        internal static (string, string) ToPair(KeyValuePair<string, string> @field) => (@field.Key, @field.Value);

        internal static bool IsSelected(KeyValuePair<(string, string), bool> entry) => entry.Value;

        internal static (string, string) GetKey(KeyValuePair<(string, string), bool> entry) => entry.Key;
    }

    private sealed class TopbarLayout
    {
        public Label brandMark;
        public Panel topbar;
        public Button logout;
        public Button maximize;
        public Button refresh;
        public Button notifications;
        public MainForm form;

        internal void PaintBrandMark(object? sender, PaintEventArgs e)
        {
            using SolidBrush brush = new SolidBrush(Color.FromArgb(48, 111, 242));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(brush, 0, 0, 35, 35);
            // The brand text is centred in the label's client area, drawn over the 35-pixel blue
            // circle.
            TextRenderer.DrawText(e.Graphics, 中文.Bf, brandMark.Font, brandMark.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        internal void Arrange()
        {
            // The right edge sits 8 pixels inside the top bar; each button is then placed to the
            // left of the previous one with an 8-pixel gap, all at y = 11.
            int K = topbar.ClientSize.Width - 8;
            logout.Location = new Point(K - logout.Width, 11);
            maximize.Location = new Point(logout.Left - maximize.Width - 8, 11);
            refresh.Location = new Point(maximize.Left - refresh.Width - 8, 11);
            notifications.Location = new Point(refresh.Left - notifications.Width - 8, 11);
            form._softwareUpdateButton.Location = new Point(notifications.Left - form._softwareUpdateButton.Width - 8, 11);
            int q = TextRenderer.MeasureText(form._userText.Text, form._userText.Font).Width;
            int j = TextRenderer.MeasureText(form._userSubtitle.Text, form._userSubtitle.Font).Width;
            // The label width fits the wider of the two texts plus 4, kept between 90 and 210:
            // widths 150 and 60 give 154, 40 and 30 give 90, and 300 gives 210.
            int width = Math.Clamp(Math.Max(q, j) + 4, 90, 210);
            form._userText.Width = width;
            form._userSubtitle.Width = width;
            // Both labels sit 12 pixels left of the update button; the avatar sits 10 pixels
            // further left, and the fallback shares its position.
            int left = form._softwareUpdateButton.Left - width - 12;
            form._userText.Location = new Point(left, 13);
            form._userSubtitle.Location = new Point(left, 37);
            form._avatarPicture.Location = new Point(left - form._avatarPicture.Width - 10, 16);
            form._avatarFallback.Location = form._avatarPicture.Location;
            // Places the badge at the notifications button's right edge with 1 pixel spare: a
            // 36-wide button and 16-wide badge give x = 19; Math.Max keeps x at 0 when the badge
            // is wider.
            form._notificationBadge.Location = new Point(Math.Max(0, notifications.Width - form._notificationBadge.Width - 1), 0);
        }

        /// <summary>
        /// Size and text changes all rerun Arrange, since the label widths and every position
        /// depend on them.
        /// </summary>
        internal void OnTopbarChanged(object? sender, EventArgs e) => Arrange();

        internal void OnUserTextChanged(object? sender, EventArgs e) => Arrange();

        internal void OnUserSubtitleChanged(object? sender, EventArgs e) => Arrange();
    }

    private sealed class SessionEnd
    {
        public MainForm form;
        public string reason;

        internal void End() => form.ExitSession(reason);

        /// <summary>
        /// Predicate selecting forms other than this main form.
        /// </summary>
        internal bool IsOtherForm(Form x) => !ReferenceEquals(x, form);
    }

    private sealed class SoftwareUpdateActions
    {
        public MainForm form;
        public SoftwareUpdateRelease clientRelease;
        public string currentClientVersion;
        public Form dialog;
        public SoftwareUpdateRelease serverRelease;

        internal async Task InstallClientUpdateAsync()
        {
            // Returns when there is no client release or UpdateAvailable is false or null.
            if (clientRelease?.UpdateAvailable != true) return;

            var package = await form._api.DownloadClientUpdateAsync(currentClientVersion);
            // The installer receives the downloaded package, install directory, session token,
            // this process id and executable path, the API base URI and both version strings; the
            // dialog and main form are then closed.
            SoftwareUpdateInstaller.Start(package.Path, AppContext.BaseDirectory, IndexPaths.SessionToken, Environment.ProcessId, Application.ExecutablePath, ClientApiClient.DefaultBaseUri.ToString(), currentClientVersion, clientRelease.Version);
            MessageBox.Show(owner: dialog, text: 中文.桌面端已下载到工作目录外挂模块, caption: 中文.外挂版本升级, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Asterisk);
            dialog.Close(); form.Close();
        }

        internal async Task RequestServerUpdateAsync()
        {
            // Same guard as the client install, applied to the server release.
            if (serverRelease?.UpdateAvailable != true) return;

            await form._api.RequestServerUpdateAsync();
            MessageBox.Show(owner: dialog, text: 中文.已请求工作目录外更新, caption: 中文.外挂版本升级, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Asterisk);
            dialog.Close();
        }
    }

    private sealed class UpdateButtonHandler
    {
        public Button button;
        public Func<Task> update;
        public Form dialog;

        internal async void OnClick(object? sender, EventArgs e)
        {
            // Disabled while the update runs; it is re-enabled only when the update throws, so a
            // successful run leaves it off.
            button.Enabled = false;
            try
            {
                await update();
            }
            catch (Exception ex)
            {
                button.Enabled = true;
                MessageBox.Show(owner: dialog, text: ex.Message, caption: 中文.开发加载失败, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Hand);
            }
        }
    }

    private sealed class MenuButtonHandler
    {
        public ClientMenu menu;
        public MainForm form;

        internal async void OnClick(object? sender, EventArgs e)
        {
            // The index path opens the first home node found; if neither lookup finds one,
            // handling falls through to the normal checks below.
            if (menu.Path == IndexPage.Index)
            {
                TreeNode? home = form.FindMenuNode(中文.Dmis_首页) ?? form.FindMenuNode(中文.首页);
                if (home != null)
                {
                    await form.OpenMenuNodeAsync(home, menu.Path);
                    return;
                }
            }

            // Menus with children expand or collapse instead of opening a page.
            if (menu.Children.Count > 0)
            {
                form.ToggleMenu(menu.Path);
                return;
            }

            TreeNode? treeNode = form.FindMenuNode(menu.Path);
            if (treeNode != null)
            {
                await form.OpenMenuNodeAsync(treeNode, menu.Path);
            }
        }
    }

    private sealed class MenuButtonMatch
    {
        public ClientMenu menu;
        public Button root;

        /// <summary>
        /// Matches by reference to the menu stored in the button's Tag, not by path.
        /// </summary>
        internal bool IsMenuButton(Button button) => ReferenceEquals(button.Tag, menu);

        internal bool IsNotRoot(Control child) => !ReferenceEquals(child, root);
    }

    private sealed class MenuPathMatch
    {
        public string targetPath;

        /// <summary>
        /// A child matches only when it is navigable and its path matches targetPath.
        /// </summary>
        internal bool Matches(ClientMenu child) => MainForm.IsNavigable(child) && MainForm.MatchesPath(child, targetPath);
    }

    private sealed partial class MenuItemHandler
    {
        public MainForm form;
        public ClientMenu item;
        public string rootPath;
    }
}
