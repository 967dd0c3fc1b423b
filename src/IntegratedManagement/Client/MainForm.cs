/*
 * Builds and drives the collapsible side navigation, where each top-level ClientMenu becomes a
 * white Panel holding its root button and a stack of child buttons, all tagged with their menu.
 * The navigation's state lives in _navigationCollapsed and _expandedNavigationPath, and
 * SetExpandedNavigation re-applies visibility and heights from them after Populate and
 * ToggleNavigation. Route strings are read by small query-string helpers, and menu tree nodes are
 * found by their Tag text. Notification polling feeds versioned snapshots into
 * RenderNotifications, which updates the badge, the dashboard page and a queue of popups for
 * unread pending items.
 */
namespace IntegratedManagement.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the navigation from scratch. Layout is suspended while panels are added, and every
    /// group ends up collapsed because SetExpandedNavigation(null) runs before layout resumes.
    /// </summary>
    private void Populate(IReadOnlyList<ClientMenu> menuChildren)
    {
        _navigationItems.SuspendLayout();
        _navigationItems.Controls.Clear();

        foreach (var menu in menuChildren)
        {
            // This height lasts only during construction, because SetExpandedNavigation(null) at
            // the end resets every container to 42.
            var container = new Panel
            {
                Width = 174,
                Height = menu.Children.Count > 0 ? 42 : 44,
                Margin = new Padding(0, 2, 0, 7),
                BackColor = Color.White,
                Tag = menu
            };
            var root = new Button
            {
                Text = NavigationIcon(menu.Name) + Fields.Lp() + menu.Name,
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(170, 39),
                Location = new Point(0, 0),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(49, 62, 85),
                Font = new Font(Fields.kB(), 9f, FontStyle.Bold),
                Padding = new Padding(2, 0, 0, 0),
                Tag = menu
            };
            root.FlatAppearance.BorderSize = 0;
            // Root buttons call the ToggleNavigation overload that takes a menu, while child
            // buttons built by AddMenu open their route directly.
            root.Click += (_, _) => ToggleNavigation(menu);
            container.Controls.Add(root);
            // First-level children start below the 39 px root button and each starts 2 px below the
            // lowest button added so far, giving a 36 px step between leaf children.
            var childTop = 40;
            // Only navigable children get buttons. Nested descendants are added to this same panel
            // by AddMenu, so the Max over all controls includes them.
            foreach (var child in menu.Children.Where(IsNavigable))
            {
                AddMenu(container, child, childTop, menu.Path);
                childTop = container.Controls.Cast<Control>().Max(control => control.Bottom) + 2;
            }
            _navigationItems.Controls.Add(container);
        }

        // With a null path, no container counts as expanded, so every child button starts hidden.
        SetExpandedNavigation(null);
        _navigationItems.ResumeLayout();
    }

    /// <summary>
    /// A container is expanded only when navigation is not collapsed, path is non-null and the
    /// container's menu path equals path ignoring case. Every other container shrinks to 42 px,
    /// which still fits its 39 px root button.
    /// </summary>
    private void SetExpandedNavigation(string path)
    {
        _expandedNavigationPath = path;
        foreach (Control itemControl in _navigationItems.Controls)
        {
            if (itemControl is not Panel container || container.Tag is not ClientMenu item)
            {
                continue;
            }

            var expanded = !_navigationCollapsed
                && path is not null
                && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase);
            // The root button was added first and carries the container's own menu, so
            // FirstOrDefault picks it ahead of any child.
            var root = container.Controls.OfType<Button>().FirstOrDefault(button =>
                button.Tag is ClientMenu menu
                && string.Equals(menu.Path, item.Path, StringComparison.OrdinalIgnoreCase));
            if (root is not null)
            {
                root.BackColor = expanded ? Color.FromArgb(239, 245, 255) : Color.White;
            }
            foreach (Control childControl in container.Controls)
            {
                if (childControl != root)
                {
                    childControl.Visible = expanded;
                }
            }
            // An expanded height is the lowest visible bottom plus 4, but never below 42. For
            // example, a root bottom of 39 and two leaf children with bottoms 74 and 110 give 114.
            container.Height = expanded
                ? Math.Max(42, container.Controls.Cast<Control>()
                    .Where(child => child.Visible)
                    .Select(child => child.Bottom)
                    .DefaultIfEmpty(42)
                    .Max() + 4)
                : 42;
        }
    }

    /// <summary>
    /// Returns the path of the first top-level menu whose subtree contains targetPath, or null when
    /// no group does.
    /// </summary>
    private string ActiveNavigationPath(string targetPath)
    {
        foreach (Control itemControl in _navigationItems.Controls)
        {
            if (itemControl is Panel container && container.Tag is ClientMenu menu && ContainsMenu(menu, targetPath))
            {
                return menu.Path;
            }
        }
        return null;
    }

    /// <summary>
    /// A menu matches when the paths are equal after trimming trailing '/' (ignoring case), or when
    /// the target starts with the trimmed path plus the Fields.aDu() suffix. The search then
    /// recurses through all children, including ones that IsNavigable filtered out of the buttons.
    /// </summary>
    private static bool ContainsMenu(ClientMenu item, string targetPath)
    {
        if (item.Path.TrimEnd('/').Equals(targetPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            || targetPath.StartsWith(item.Path.TrimEnd('/') + Fields.aDu(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return item.Children.Any(child => ContainsMenu(child, targetPath));
    }

    /// <summary>
    /// Adds one child button at the given top, then recurses for its navigable children. Every
    /// level shares x = 4 and the same panel. rootPath is passed through unchanged, so every button
    /// opens its route with the top-level group's path.
    /// </summary>
    private void AddMenu(Panel container, ClientMenu item, int top, string rootPath)
    {
        var button = new Button
        {
            Text = Fields.adJ() + item.Name,
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(166, 34),
            Location = new Point(4, top),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(112, 127, 151),
            Font = new Font(Fields.kB(), 9f),
            Padding = new Padding(12, 0, 0, 0),
            Tag = item
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += async (_, _) => await OpenRouteAsync(item.Path, item.Name, navigationRootPath: rootPath);
        container.Controls.Add(button);

        // Nested children start directly under their parent with no 2 px gap. Later siblings start
        // at the lowest bottom so far, so deeper entries stack 34 px apart.
        var childTop = top + 34;
        foreach (var child in item.Children.Where(IsNavigable))
        {
            AddMenu(container, child, childTop, rootPath);
            childTop = container.Controls.Cast<Control>().Max(control => control.Bottom);
        }
        if (item.Children.Count > 0)
        {
            // This only grows the panel during construction. SetExpandedNavigation later sets the
            // final height.
            container.Height = Math.Max(container.Height, childTop + 4);
        }
    }

    /// <summary>
    /// Depth-first pre-order search that compares each node's Tag text to path exactly, with case
    /// mattering. The found check stops the walk at the first match, so the shallower and earlier
    /// node wins. FindMenuNode performs the same search.
    /// </summary>
    private TreeNode FindNode(string path)
    {
        TreeNode found = null;
        FindNode(_menu.Nodes);
        return found;

        void FindNode(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Tag?.ToString() == path)
                {
                    found = node;
                    return;
                }
                FindNode(node.Nodes);
                if (found is not null)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The substrings are tested in a fixed order and the first hit wins. Two branches return
    /// Fields.Tw(), and a name with no match gets the same value as the first branch.
    /// </summary>
    private static string NavigationIcon(string name)
    {
        var value = name;
        if (value.Contains(Fields.aDs(), StringComparison.Ordinal))
        {
            return Fields.adj();
        }
        if (value.Contains(Fields.adK(), StringComparison.Ordinal))
        {
            return Fields.Tw();
        }
        if (value.Contains(Fields.rD(), StringComparison.Ordinal))
        {
            return Fields.rS();
        }
        if (value.Contains(Fields.tB(), StringComparison.Ordinal))
        {
            return Fields.TW();
        }
        if (value.Contains(Fields.tE(), StringComparison.Ordinal))
        {
            return Fields.TS();
        }
        if (value.Contains(Fields.wS(), StringComparison.Ordinal))
        {
            return Fields.VB();
        }
        if (value.Contains(Fields.adk(), StringComparison.Ordinal))
        {
            return Fields.Tw();
        }
        return Fields.adj();
    }

    /// <summary>
    /// Both arguments are trimmed directly, so callers pass non-null strings. A blank title leaves
    /// only the Fields.aDT() suffix, and a blank brand keeps the current brand text.
    /// </summary>
    private void AdjustWindowTitleAndBrand(string brand, string title)
    {
        if (IsDisposed)
        {
            return;
        }

        var cleanTitle = title.Trim();
        Text = cleanTitle.Length == 0 ? Fields.aDT() : cleanTitle + Fields.aDT();

        var cleanBrand = brand.Trim();
        if (cleanBrand.Length > 0)
        {
            _brandName.Text = cleanBrand;
        }
    }

    /// <summary>
    /// The name argument goes only to AccessibleName, never to the visible text.
    /// </summary>
    private static Button Header(string text, string name)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(48, 48),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(75, 89, 113),
            Font = new Font(Fields.ru(), 17f),
            AccessibleName = name
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Flips between the 68 px icon rail and the 204 px full panel, resizing each group to 58 or
    /// 174 px and each inner control to 4 px narrower. The remembered expanded path is not cleared,
    /// so expanding again restores the same open group.
    /// </summary>
    private void ToggleNavigation()
    {
        _navigationCollapsed = !_navigationCollapsed;
        _navigation.Width = _navigationCollapsed ? 68 : 204;
        _navigationItems.Padding = _navigationCollapsed
            ? new Padding(4)
            : new Padding(12, 8, 8, 8);
        foreach (Control itemControl in _navigationItems.Controls)
        {
            if (itemControl is not Panel container)
            {
                continue;
            }
            container.Width = _navigationCollapsed ? 58 : 174;
            if (container.Tag is not ClientMenu item)
            {
                continue;
            }
            foreach (Control childControl in container.Controls)
            {
                childControl.Width = container.Width - 4;
                // The reference comparison with the container's menu identifies the root button.
                // When collapsed, its text drops the label and keeps only the icon.
                if (childControl is Button button && button.Tag == item)
                {
                    button.Text = _navigationCollapsed ? NavigationIcon(item.Name) : NavigationIcon(item.Name) + Fields.Lp() + item.Name;
                }
                else if (childControl is Button child)
                {
                    child.Visible = !_navigationCollapsed
                        && string.Equals(_expandedNavigationPath, item.Path, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        // Re-applies visibility and container heights for the new width mode.
        SetExpandedNavigation(_expandedNavigationPath);
    }

    /// <summary>
    /// Reads the query after the first '?' and returns the first pair whose key matches Fields.Hb()
    /// exactly, with case mattering. '+' becomes a space before unescaping, so a value of
    /// red+car%21 yields "red car!". Returns null for a blank path, a missing query or an absent
    /// key.
    /// </summary>
    private static string ParseOrderKeyword(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var query = path.Split('?', 2).ElementAtOrDefault(1);
        foreach (var part in query?.Split('&') ?? Array.Empty<string>())
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && pair[0] == Fields.Hb())
            {
                return Uri.UnescapeDataString(pair[1].Replace('+', ' '));
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike ParseOrderKeyword, a matching key whose value is unparsable or not positive is
    /// skipped and later pairs are still tried. '+' is not converted here.
    /// </summary>
    private static long? ParseOrderId(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var query = path.Split('?', 2).ElementAtOrDefault(1);
        foreach (var part in query?.Split('&') ?? Array.Empty<string>())
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2
                && pair[0] == Fields.adL()
                && long.TryParse(Uri.UnescapeDataString(pair[1]), out var id)
                && id > 0)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Applies the dialog theme to every open form except the main and login forms. The sender and
    /// event arguments are ignored.
    /// </summary>
    private static void Avatar_OpenAccountMenu(object sender, EventArgs e)
    {
        foreach (Form form in Application.OpenForms)
        {
            if (form is not MainForm and not LoginForm)
            {
                CustomerUiTheme.ApplyDialog(form);
            }
        }
    }

    private Task NavigateToPathAsync(string path)
    {
        return NavigateToRouteAsync(path, null);
    }

    /// <summary>
    /// The key is found ignoring case, and only its first occurrence is used. If that value is not
    /// a positive long, the result is null even when a later pair would parse.
    /// </summary>
    private static long? QueryId(string route, string key)
    {
        if (!long.TryParse(QueryValue(route, key), out var id) || id <= 0)
        {
            return null;
        }
        return id;
    }

    /// <summary>
    /// A null route yields no pairs and therefore null. Values are unescaped without turning '+'
    /// into a space.
    /// </summary>
    private static string QueryValue(string route, string key)
    {
        var parts = route?.Split('?', 2).ElementAtOrDefault(1)?.Split('&') ?? Array.Empty<string>();
        foreach (var part in parts)
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && string.Equals(pair[0], key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair[1]);
            }
        }
        return null;
    }

    private TreeNode FindMenuNode(string targetPath)
    {
        TreeNode match = null;
        Search(_menu.Nodes);
        return match;

        void Search(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Tag?.ToString() == targetPath)
                {
                    match = node;
                    return;
                }
                Search(node.Nodes);
                if (match is not null)
                {
                    return;
                }
            }
        }
    }

    private static string DisplayName(ClientUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.RealName))
        {
            return user.RealName;
        }
        return user.Username;
    }

    /// <summary>
    /// Trimmed department and role, with blank parts dropped, are joined by Fields.Lq(). When both
    /// are blank, the result is an empty string.
    /// </summary>
    private static string UserSubtitle(ClientUser user)
    {
        var department = user.DepartmentName?.Trim();
        var role = user.RoleName?.Trim();
        return string.Join(Fields.Lq(), new[] { department, role }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Redraws on every resize and once immediately, replacing BackgroundImage with a new bitmap
    /// each time. Sizes below 12 px in either direction are skipped.
    /// </summary>
    private static void AttachAvatarPainter(Control avatar)
    {
        avatar.SizeChanged += (_, _) => PaintAvatar();
        PaintAvatar();

        void PaintAvatar()
        {
            if (avatar.Width < 12 || avatar.Height < 12)
            {
                return;
            }

            var bitmap = new Bitmap(avatar.Width, avatar.Height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddEllipse(1, 1, avatar.Width - 3, avatar.Height - 3);
            graphics.FillPath(new SolidBrush(IntegratedManagement.Client.ColorPalette.BlueAlt), path);
            using var headBrush = new SolidBrush(Color.White);
            graphics.FillEllipse(headBrush, avatar.Width * 0.05f, avatar.Height * 0.2f, avatar.Width * 0.5f, avatar.Height * 0.55f);
            using var shoulderPath = new System.Drawing.Drawing2D.GraphicsPath();
            // This ellipse starts at 55% of the width and spans 70%, so it runs past the right and
            // bottom edges and is clipped by the bitmap.
            shoulderPath.AddEllipse(avatar.Width * 0.55f, avatar.Height * 0.35f, avatar.Width * 0.7f, avatar.Height * 0.7f);
            graphics.FillPath(headBrush, shoulderPath);
            using var borderPath = new System.Drawing.Drawing2D.GraphicsPath();
            borderPath.AddEllipse(1, 1, avatar.Width - 3, avatar.Height - 3);
            graphics.DrawPath(new Pen(Color.FromArgb(62, 88, 122), 1.2f), borderPath);
            avatar.BackgroundImage = bitmap;
        }
    }

    /// <summary>
    /// Counts above 99 show Fields.adl() instead of the number. The 28 px badge sits at x = 48 - 28
    /// - 1 = 19, so its right edge falls inside a 48 px header button. It is hidden for zero or
    /// less.
    /// </summary>
    private void UpdateNotificationBadge(long count)
    {
        _notificationBadge.Text = count > 99 ? Fields.adl() : count.ToString();
        _notificationBadge.Size = new Size(28, 28);
        _notificationBadge.Location = new Point(Math.Max(0, 48 - _notificationBadge.Width - 1), 0);
        _notificationBadge.Visible = count > 0;
        _notificationBadge.BringToFront();
        _notificationBadge.Invalidate();
    }

    /// <summary>
    /// The handlers are attached before the timer starts. The first refresh runs immediately and
    /// its task is not awaited.
    /// </summary>
    private void StartNotificationPolling()
    {
        _notificationTimer.Interval = (int)NotificationInterval.TotalMilliseconds;
        _notificationTimer.Tick += async (_, _) => await RefreshNotificationsIfVisibleAsync();
        Activated += async (_, _) => await RefreshNotificationsIfVisibleAsync();
        _notificationTimer.Start();
        RefreshNotificationsIfVisibleAsync();
    }

    /// <summary>
    /// Cancel must come before Dispose, because cancelling a disposed CancellationTokenSource
    /// throws ObjectDisposedException.
    /// </summary>
    private void StopNotificationPolling()
    {
        _notificationTimer.Dispose();
        _notificationLifetime.Cancel();
        _notificationLifetime.Dispose();
    }

    /// <summary>
    /// Skips the fetch while the form is disposed or minimized. Activated then refreshes again once
    /// the window is restored.
    /// </summary>
    private Task RefreshNotificationsIfVisibleAsync()
    {
        if (IsDisposed || WindowState == FormWindowState.Minimized)
        {
            return Task.CompletedTask;
        }

        return RefreshNotificationsAsync(false);
    }

    /// <summary>
    /// Tuples compare by value, so these keys work in the HashSets and in the equality checks used
    /// for popups.
    /// </summary>
    private static (string, string) NoticeKey(DashboardItem item)
    {
        return (item.Type, item.Id);
    }

    private static bool IsUnreadPending(DashboardItem item)
    {
        if (item.IsRead)
        {
            return false;
        }
        var status = item.Status;
        bool pending;
        if (status == Fields.dI() || status == Fields.UL())
        {
            pending = true;
        }
        else
        {
            pending = false;
        }
        return pending;
    }

    /// <summary>
    /// A snapshot is rejected only when it is strictly older than the stored version. Equal
    /// versions replace the stored data, so stored 5 with version 4 returns false, while version 5
    /// is accepted.
    /// </summary>
    private bool TryStoreNotificationSnapshot(DashboardNotifications notifications, long version)
    {
        if (version < _notificationSnapshotStarted)
        {
            return false;
        }
        _notificationSnapshotStarted = version;
        _notificationSnapshot = notifications;
        return true;
    }

    private void ApplyNotificationSnapshot(DashboardNotifications notifications, long version)
    {
        var stored = TryStoreNotificationSnapshot(notifications, version);
        // A rejected stale result still re-renders the currently stored snapshot, just without
        // announcing anything new.
        RenderNotifications(stored && _notificationBaselineLoaded);
    }

    /// <summary>
    /// Negative pending counts are clamped to 0 before the badge is set. Queued popups and the
    /// displayed popup are dropped once their item is no longer unread and pending.
    /// ShowNextNoticePopup runs on every render, not only when new items are announced.
    /// </summary>
    private void RenderNotifications(bool announceNew = false)
    {
        var notifications = _notificationSnapshot;
        if (notifications is null)
        {
            return;
        }

        var count = notifications.PendingCount;
        var todos = notifications.Todos.Select(BuildNoticeCopy).ToList();
        count = Math.Max(0, count);
        UpdateNotificationBadge(count);
        var page = _content.Controls.OfType<DashboardPage>().FirstOrDefault();
        page?.AddNotifications(count, todos);
        var unreadTodos = todos.Where(IsUnreadPending).ToList();
        var unreadKeys = unreadTodos.Select(NoticeKey).ToHashSet();
        _pendingNoticePopups.RemoveAll(item => !unreadKeys.Contains(NoticeKey(item)));
        if (_displayedNotice is DashboardItem displayed && !unreadKeys.Contains(NoticeKey(displayed)))
        {
            CloseNoticePopup();
        }
        if (announceNew)
        {
            // Before a baseline exists, at most one unread item is considered for a popup.
            var newTodos = _notificationBaselineLoaded ? unreadTodos : unreadTodos.Take(1);
            foreach (var item in newTodos)
            {
                var key = NoticeKey(item);
                // An item is queued only if it was not unread at the last announcement, has not
                // been shown yet and is not already queued.
                if (!_knownUnreadNoticeKeys.Contains(key)
                    && !_shownNoticeKeys.Contains(key)
                    && !_pendingNoticePopups.Any(value => NoticeKey(value) == key))
                {
                    _pendingNoticePopups.Add(item);
                }
            }
            // The baseline becomes the current unread set, so items that stay unread are not
            // announced again on later polls.
            _knownUnreadNoticeKeys = unreadKeys;
            _notificationBaselineLoaded = true;
        }
        ShowNextNoticePopup();
    }

    /// <summary>
    /// _displayedNotice is cleared together with the popup, so later renders do not compare against
    /// a closed notice.
    /// </summary>
    private void CloseNoticePopup()
    {
        _noticePopup?.Dispose();
        _noticePopup = null;
        _displayedNotice = null;
    }
}
