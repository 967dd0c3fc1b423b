using System.Diagnostics;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

/// <summary>
/// The main window's constructor, controls and state, and the members its parts call: the side bar
/// of the session's menus, the header (brand, page title, software update, notifications, refresh,
/// maximize, logout, the user and the avatar), the content area that NavigateAsync fills, the
/// notification poll with its pop-ups, and the security check.
/// </summary>
internal sealed partial class MainForm : Form
{
    private static readonly TimeSpan NotificationInterval = TimeSpan.FromSeconds(30);

    private readonly ClientApi _api;
    private ClientSession _session;
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 246, 249) };
    private readonly Panel _navigation = new() { Dock = DockStyle.Left, Width = 204, BackColor = Color.White };
    private readonly FlowLayoutPanel _navigationItems = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12, 8, 8, 8) };
    private readonly TreeView _menu = new() { Visible = false };
    private readonly Label _pageTitle = ReferenceUi.Text(string.Empty, 14, true);
    private readonly Label _brandName = ReferenceUi.Text(string.Empty, 11, true);
    private readonly Label _userText = ReferenceUi.Text(string.Empty, 10, true);
    private readonly Label _userSubtitle = ReferenceUi.Text(string.Empty, 9, false, Color.FromArgb(112, 127, 151));
    private readonly Label _notificationBadge = new() { AutoSize = false, Visible = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(239, 68, 68), ForeColor = Color.White };
    private readonly Button _softwareUpdateButton = ReferenceUi.Button(UiText.CheckUpdatesLabel(), false, 120);
    private readonly PictureBox _avatarPicture = new() { Size = new Size(36, 36), SizeMode = PictureBoxSizeMode.Zoom, Visible = false, Cursor = Cursors.Hand };
    private readonly Panel _avatarFallback = new() { Size = new Size(36, 36), Cursor = Cursors.Hand };
    private readonly ToolStripMenuItem _account = new() { Enabled = false };
    private readonly ContextMenuStrip _accountMenu = new();
    private readonly System.Windows.Forms.Timer _notificationTimer = new();
    private readonly System.Windows.Forms.Timer _accessHeartbeatTimer = new();
    private readonly CancellationTokenSource _notificationLifetime = new();
    private readonly List<DashboardItem> _pendingNoticePopups = [];
    private readonly Dictionary<(string, string), bool> _localNoticeReads = [];
    private readonly HashSet<(string, string)> _shownNoticeKeys = [];
    private HashSet<(string, string)> _knownUnreadNoticeKeys = [];
    private DashboardNotifications _notificationSnapshot;
    private long _notificationSnapshotStarted;
    private bool _notificationBaselineLoaded;
    private bool _notificationRefreshing;
    private DateTime _lastNotificationCheck;
    private Form _noticePopup;
    private DashboardItem _displayedNotice;
    private bool _handlingNotification;
    private SoftwareUpdateList _softwareUpdates = new(null, null);
    private int _softwareUpdateApplying;
    private bool _serverUpdateRequested;
    private bool _securityChecking;
    private bool _securityClosing;
    private bool _navigationCollapsed;
    private string _expandedNavigationPath;
    private string _currentPath;
    private string _currentTitle;

    /// <summary>Set when the user asks to sign in again: Program then shows the login window once more.</summary>
    internal bool RequestRelogin { get; private set; }

    public MainForm(ClientApi api, ClientSession session)
    {
        _api = api;
        _session = session;
        Text = Fields.aDT();
        Size = new Size(1366, 860);
        MinimumSize = new Size(1024, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        var brand = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var brandMark = new Label { Size = new Size(36, 36), Location = new Point(16, 14), Font = new Font(Fields.kB(), 12f, FontStyle.Bold) };
        _brandName.Location = new Point(58, 22);
        var collapse = Header(Fields.adj(), UiText.MaximizeLabel());
        collapse.Size = new Size(28, 28);
        collapse.Font = new Font(Fields.ru(), 10f);
        collapse.Dock = DockStyle.Bottom;
        collapse.Click += (_, _) => ToggleNavigation();
        brand.Controls.AddRange([brandMark, _brandName]);
        _navigation.Controls.Add(_navigationItems);
        _navigation.Controls.Add(collapse);
        _navigation.Controls.Add(brand);

        var topbar = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var notifications = Header(Fields.Tw(), UiText.NotificationsLabel());
        var refresh = Header(Fields.rS(), UiText.RefreshLabel());
        var maximize = Header(Fields.TS(), UiText.MaximizeLabel());
        var logout = Header(Fields.VB(), UiText.LogoutLabel());
        _pageTitle.Location = new Point(20, 20);
        _softwareUpdateButton.Height = 40;
        _softwareUpdateButton.AccessibleName = UiText.CheckUpdatesAccessibleName();
        _notificationBadge.Font = new Font(Fields.kB(), 8f, FontStyle.Bold);
        notifications.Controls.Add(_notificationBadge);
        AttachAvatarPainter(_avatarFallback);
        topbar.Controls.AddRange([_pageTitle, _softwareUpdateButton, notifications, refresh, maximize, logout, _userText, _userSubtitle, _avatarPicture, _avatarFallback]);
        var layout = new TopbarLayout { brandMark = brandMark, topbar = topbar, logout = logout, maximize = maximize, refresh = refresh, notifications = notifications, form = this };
        brandMark.Paint += layout.PaintBrandMark;
        topbar.SizeChanged += layout.OnTopbarChanged;
        _userText.TextChanged += layout.OnUserTextChanged;
        _userSubtitle.TextChanged += layout.OnUserSubtitleChanged;

        var accountMenu = _accountMenu;
        accountMenu.Items.Add(_account);
        accountMenu.Items.Add(UiText.ProfileLabel(), null, async (_, _) => await OpenRouteAsync(ClientMenuCatalog.ProfilePath, UiText.ProfileLabel()));
        accountMenu.Items.Add(UiText.LogoutLabel(), null, (_, _) => Logout());
        accountMenu.Opened += Avatar_OpenAccountMenu;
        _avatarPicture.Click += (_, _) => accountMenu.Show(_avatarPicture, new Point(0, _avatarPicture.Height));
        _avatarFallback.Click += (_, _) => accountMenu.Show(_avatarFallback, new Point(0, _avatarFallback.Height));

        _softwareUpdateButton.Click += async (_, _) => await CheckSoftwareUpdatesAsync();
        notifications.Click += (_, _) => RefreshNotifications();
        refresh.Click += (_, _) => StartRefresh();
        maximize.Click += (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        logout.Click += (_, _) => Logout();

        Controls.Add(_content);
        Controls.Add(topbar);
        Controls.Add(_navigation);
        Controls.Add(_menu);
        layout.Arrange();
        ApplySessionUser();

        // The security check runs for as long as the window is open: every 30 to 90 seconds.
        _accessHeartbeatTimer.Interval = ClientApi.NextHandshakeInterval;
        _accessHeartbeatTimer.Tick += async (_, _) => await VerifyAccessAsync();
        _accessHeartbeatTimer.Start();
        Shown += async (_, _) => await StartSessionAsync();
        FormClosed += (_, _) =>
        {
            _accessHeartbeatTimer.Dispose();
            StopNotificationPolling();
            CloseNoticePopup();
        };
    }

    /// <summary>Brand, menus, the user, notifications and updates, then the dashboard.</summary>
    private async Task StartSessionAsync()
    {
        await LoadBrandingAsync();
        await LoadMenusAsync();
        if (IsDisposed || RequestRelogin)
            return;
        StartNotificationPolling();
        await RefreshSoftwareUpdatesAsync();
        await OpenRouteAsync(ClientMenuCatalog.DashboardPath, FindMenuNode(ClientMenuCatalog.DashboardPath)?.Text ?? Fields.aDT());
    }

    /// <summary>
    /// A menu entry: NavigateAsync with the entry's path and name; a path with a query opens its page
    /// with the query, as a requested route does. A failure is shown, not thrown.
    /// </summary>
    private async Task OpenRouteAsync(string path, string title, string navigationRootPath = null)
    {
        try
        {
            await NavigateAsync(path.Split('?', 2)[0], title, navigationRootPath, path.Contains("?") ? path : null);
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                ShowNavigationError(title, exception.Message);
        }
    }

    /// <summary>A route a page or a notice asks for: its path before the query, titled by its menu entry.</summary>
    private Task NavigateToRouteAsync(string route, Func<Task> detailOpened)
    {
        route = TicketPageRoute(route);
        var path = route.Split('?', 2)[0];
        return NavigateAsync(path, FindMenuNode(path)?.Text ?? path, null, route, detailOpened);
    }

    /// <summary>
    /// The ticket pools' routes as the ticket page reads them: a ticket's detail opens the ticket
    /// (aeF), a task's the sub-ticket (BDu), and the two create routes the page's create.
    /// </summary>
    private static string TicketPageRoute(string route)
    {
        const string ticketDetail = "ticket-detail/";
        if (route.StartsWith(ticketDetail, StringComparison.Ordinal))
            return $"{DataRoutes.TicketsLarge}?{baa.dvb.aeF()}={route.Substring(ticketDetail.Length)}";
        if (route.StartsWith(ClientText.RouteTaskDetailPrefix, StringComparison.Ordinal))
            return $"{DataRoutes.TicketsLarge}?{baa.dvb.BDu()}={route.Substring(ClientText.RouteTaskDetailPrefix.Length)}";
        return route is ClientText.RouteCreateTicket or ClientText.RouteCreateAdjustmentTask ? $"{DataRoutes.TicketsLarge}?{route}" : route;
    }

    private Task NavigateFromDashboardAsync(string route) => NavigateToRouteAsync(route, null);

    private Task OpenDashboardTodoAsync(DashboardItem item) => OpenDashboardItemAsync(item);

    /// <summary>A notice is read once opened, then its route (if any) opens.</summary>
    private async Task OpenDashboardItemAsync(DashboardItem item)
    {
        await MarkNoticeReadAsync(item);
        if (!string.IsNullOrWhiteSpace(item.Route))
            await NavigateToRouteAsync(item.Route, null);
    }

    private Task MarkDashboardItemReadAsync(DashboardItem item) => MarkNoticeReadAsync(item);

    private Task OpenMenuNodeAsync(TreeNode node, string path) => OpenRouteAsync(node.Tag?.ToString() ?? path, node.Text);

    private void ShowNavigationError(string title, string message) => ShowError(title, message);

    private string GetNavigationRootPath(string path) => ActiveNavigationPath(path);

    private void SelectRootPath(string rootPath) => SetExpandedNavigation(rootPath);

    private void ToggleMenu(string path) =>
        SetExpandedNavigation(string.Equals(_expandedNavigationPath, path, StringComparison.OrdinalIgnoreCase) ? null : path);

    /// <summary>A group opens or closes; an entry without children opens its page.</summary>
    private async void ToggleNavigation(ClientMenu menu)
    {
        if (menu.Children.Any(IsNavigable))
            ToggleMenu(menu.Path);
        else
            await OpenRouteAsync(menu.Path, menu.Name, menu.Path);
    }

    /// <summary>
    /// An entry the user may open: its path is a route (rooted, as GetMenusAsync roots the top-level paths, or a web
    /// address) and it may be viewed or managed. A child whose path is a bare key (FinanceRecord, role:perm) is a right
    /// on its page, not a page.
    /// </summary>
    private static bool IsNavigable(ClientMenu menu) =>
        !string.IsNullOrWhiteSpace(menu.Path)
        && (menu.Path.StartsWith("/", StringComparison.Ordinal) || Uri.TryCreate(menu.Path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        && (menu.CanView || menu.CanManage);

    private static bool MatchesPath(ClientMenu menu, string targetPath) => ContainsMenu(menu, targetPath);

    /// <summary>The menu tree's node of an entry: its name, its path as the tag, and its navigable children.</summary>
    private TreeNode CreateMenuNode(ClientMenu menu)
    {
        var node = new TreeNode(menu.Name) { Tag = menu.Path };
        foreach (var child in menu.Children.Where(IsNavigable))
            node.Nodes.Add(CreateMenuNode(child));
        return node;
    }

    /// <summary>An account without a single menu it may open is asked to sign in with another.</summary>
    private Task ConfirmReloginIfNoMenusAsync() => _navigationItems.Controls.Count == 0 ? ConfirmReloginAsync() : Task.CompletedTask;

    private static string GetUserDisplayName(ClientUser user) => DisplayName(user);

    private static string GetUserSubtitle(ClientUser user) => UserSubtitle(user);

    /// <summary>The header's user name, department and role, and the account menu's entry.</summary>
    private void ApplySessionUser()
    {
        _userText.Text = DisplayName(_session.User);
        _userSubtitle.Text = UserSubtitle(_session.User);
        _account.Text = _userText.Text;
    }

    private async Task RefreshUserPanelAsync()
    {
        ApplySessionUser();
        try
        {
            await LoadAvatarAsync();
        }
        catch
        {
            // No avatar (or none to fetch): the drawn one stands in.
            if (!IsDisposed)
            {
                _avatarPicture.Visible = false;
                _avatarFallback.Visible = true;
            }
        }
    }

    /// <summary>Reloads brand, menus and the user from the server (or only the notifications).</summary>
    private async Task LoadSessionAsync(bool notificationsOnly = false)
    {
        if (!notificationsOnly)
        {
            await LoadBrandingAsync();
            await LoadMenusAsync(reload: true);
        }
        await RefreshNotificationsAsync(true);
    }

    private Task SyncAsync() => LoadSessionAsync();

    private async Task RefreshAsync()
    {
        if (_currentPath is not null)
            await OpenRouteAsync(_currentPath, _currentTitle);
    }

    /// <summary>
    /// Polls the notices: the badge, the dashboard's list and new pop-ups. A poll while another runs
    /// is skipped unless forced; a failed poll keeps what is shown.
    /// </summary>
    private async Task RefreshNotificationsAsync(bool force = false)
    {
        if (_notificationLifetime.IsCancellationRequested || (_notificationRefreshing && !force))
            return;
        _notificationRefreshing = true;
        _lastNotificationCheck = DateTime.UtcNow;
        var version = Stopwatch.GetTimestamp();
        try
        {
            var notifications = await _api.GetDashboardNotificationsAsync(_notificationLifetime.Token);
            if (IsDisposed)
                return;
            if (TryStoreNotificationSnapshot(notifications, version))
                RenderNotifications(announceNew: true);
        }
        catch
        {
        }
        finally
        {
            _notificationRefreshing = false;
        }
    }

    /// <summary>A notice as shown: one read here counts as read before the server says so.</summary>
    private DashboardItem BuildNoticeCopy(DashboardItem item) =>
        _localNoticeReads.TryGetValue(NoticeKey(item), out var committed) && committed ? item with { IsRead = true } : item;

    /// <summary>Shows the next queued notice in a pop-up, one at a time.</summary>
    private void ShowNextNoticePopup()
    {
        if (_noticePopup is not null || IsDisposed || _pendingNoticePopups.Count == 0)
            return;
        var item = _pendingNoticePopups[0];
        _pendingNoticePopups.RemoveAt(0);
        _shownNoticeKeys.Add(NoticeKey(item));
        _displayedNotice = item;
        var popup = new Form
        {
            Text = item.Title,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(340, 132),
            BackColor = Color.White
        };
        var title = ReferenceUi.Text(item.Title, 11, true);
        title.Location = new Point(14, 12);
        var description = ReferenceUi.Text(item.Description, 9, false, Color.FromArgb(112, 127, 151));
        description.AutoSize = false;
        description.SetBounds(14, 40, 312, 40);
        var open = ReferenceUi.Button(UiText.NoticeOpenLabel(), true, 90);
        open.Location = new Point(140, 88);
        open.Click += async (_, _) => await HandleNoticeActionAsync(item, true);
        var read = ReferenceUi.Button(UiText.NoticeReadLabel(), false, 90);
        read.Location = new Point(236, 88);
        read.Click += async (_, _) => await HandleNoticeActionAsync(item, false);
        popup.Controls.AddRange([title, description, open, read]);
        var area = Bounds;
        popup.Location = new Point(area.Right - popup.Width - 24, area.Bottom - popup.Height - 24);
        _noticePopup = popup;
        popup.Show(this);
    }

    private void HideNoticePopup()
    {
        CloseNoticePopup();
        ShowNextNoticePopup();
    }

    /// <summary>The handshake failed: the session ends and the window closes at once (a check that ends after the window has closed says nothing).</summary>
    private void CloseForSecurityFailure(string reason)
    {
        if (_securityClosing || IsDisposed)
            return;
        _securityClosing = true;
        _accessHeartbeatTimer.Stop();
        new SessionEnd { form = this, reason = reason }.End();
    }

    private void Logout()
    {
        RequestRelogin = true;
        ExitSession(null);
    }

    /// <summary>
    /// Ends the session: the window's own dialogs close, the reason (if any) shows in a message box
    /// that holds the closing up until it is read (the program ends with the window), and the window closes.
    /// </summary>
    private void ExitSession(string reason)
    {
        var end = new SessionEnd { form = this, reason = reason };
        foreach (var owned in OwnedForms.Where(end.IsOtherForm).ToArray())
            owned.Close();
        if (!string.IsNullOrWhiteSpace(reason))
            Warn(UiText.SessionEndedTitle(), reason);
        Close();
    }

    /// <summary>The update button: installs or requests what the last check found, else checks again.</summary>
    private async Task CheckSoftwareUpdatesAsync()
    {
        if ((_softwareUpdates.Client?.UpdateAvailable ?? false) || ((_softwareUpdates.Server?.UpdateAvailable ?? false) && !_serverUpdateRequested))
            await ApplySoftwareUpdatesAsync();
        else
            await RefreshSoftwareUpdatesAsync();
    }

    private static long? GetRouteLong(string route, string key) => QueryId(route, key);

    private static string GetRouteText(string route, string key) => QueryValue(route, key);

    /// <summary>The keyword a customer route carries for the list's search.</summary>
    private static string ResolveCustomerScene(string route) => GetRouteText(route, DataRoutes.KeywordParameter);

    /// <summary>The customer a customer route opens.</summary>
    private static long? ResolveCustomerType(string route) => GetRouteLong(route, DataRoutes.CustomerIdParameter);
}
