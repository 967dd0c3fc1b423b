/*
 * Shows the current user's profile on a WinForms page and lets the user replace their avatar and
 * change their password. The constructor builds a fixed layout: a gradient header, then a
 * two-column table. The left card holds the profile panel that LoadDataAsync fills. The right side
 * stacks notification, avatar and password cards above a shared feedback label. LoadDataAsync
 * fetches the profile and avatar through ClientApi, rebuilds the profile panel and passes the
 * result to the update callback. PickAvatar stages a local image in the preview, SaveAvatarAsync
 * uploads it and reloads, and every image the page creates stays alive until the control is
 * disposed.
 */
using static baa;

namespace IntegratedManagement.Client;

internal sealed class ProfilePage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// Awaited with the fresh profile after each successful load; an avatar save triggers it twice,
    /// once with the save result and once through the reload.
    /// </summary>
    private readonly Func<PersonalProfile, Task> _updated;
    private readonly Panel _profile = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly PictureBox _preview = new() { Size = new Size(72, 72), SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _notification = ReferenceUi.Text(dvb.aGx(), 10);
    /// <summary>
    /// Shared by every operation, so the latest success or error message replaces the previous one.
    /// </summary>
    private readonly Label _feedback = ReferenceUi.Text(dvb.fH(), 9, color: Color.FromArgb(15, 118, 110));
    private readonly TextBox _current = new() { UseSystemPasswordChar = true, PlaceholderText = dvb.aGY() };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, PlaceholderText = dvb.aGy() };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, PlaceholderText = dvb.aGZ() };
    private readonly Button _saveAvatar = ReferenceUi.Button(dvb.aGz(), true, 90);
    /// <summary>
    /// Path of an avatar picked but not yet uploaded; while it is non-null, LoadDataAsync leaves
    /// the preview showing the staged image.
    /// </summary>
    private string? _selectedFile;
    /// <summary>
    /// Re-entry guard: a call to LoadDataAsync while one is running returns at once without
    /// waiting, so clicks and the reload after an avatar save are dropped during a load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Every image put into a PictureBox is added here and disposed only in Dispose, so replaced
    /// images stay alive until then.
    /// </summary>
    private readonly List<Image> _images = [];

    public ProfilePage(ClientApi api, Func<PersonalProfile, Task> updated)
    {
        _api = api; _updated = updated; Tag = dvb.HM(); Padding = new Padding(20); BackColor = ReferenceUi.Background;
        // The layout is docked to the top with an explicit Height inside an auto-scrolling panel,
        // so that height, adjusted on resize, sets how far the page scrolls.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 1000,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 152));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var hero = new ReferenceGradientPanel
        {
            Dock = DockStyle.Fill,
            StartColor = Color.FromArgb(37, 84, 211),
            EndColor = Color.FromArgb(23, 125, 122),
            Margin = new Padding(0, 0, 0, 20)
        };
        var heroTitle = ReferenceUi.Text(dvb.agA(), 24, true, Color.White); heroTitle.Location = new Point(26, 34);
        var heroBadge = ReferenceUi.Text(dvb.aga(), 9, true, Color.White); heroBadge.Location = new Point(28, 12);
        var heroHint = ReferenceUi.Text(dvb.agB(), 10, color: Color.White); heroHint.Location = new Point(28, 88);
        hero.Controls.AddRange([heroTitle, heroBadge, heroHint]);
        var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        var profileCard = Card(dvb.agb(), _profile);
        profileCard.Margin = new Padding(0, 0, 18, 0);
        columns.Controls.Add(profileCard, 0, 0);
        var side = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var notificationPanel = new Panel { Dock = DockStyle.Fill };
        // Fixed bounds plus left and right anchors let the label stretch with the card's width
        // while keeping its height.
        _notification.AutoSize = false; _notification.SetBounds(0, 0, 320, 52); _notification.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        var helper = ReferenceUi.Text(dvb.agC(), 9, color: ReferenceUi.Muted); helper.AutoSize = false; helper.SetBounds(0, 58, 300, 66); helper.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        var markRead = ReferenceUi.Button(dvb.agc(), false, 90); markRead.Location = new Point(0, 132);
        // This button only reloads the profile; the notification text is refreshed as part of that
        // load.
        markRead.Click += async (_, _) => await LoadDataAsync();
        notificationPanel.Controls.AddRange([_notification, helper, markRead]);
        var notificationCard = Card(dvb.agD(), notificationPanel); notificationCard.Dock = DockStyle.Top; notificationCard.Height = 260;
        var avatarPanel = new Panel { Dock = DockStyle.Fill };
        _preview.Location = new Point(0, 0);
        var choose = ReferenceUi.Button(dvb.agd(), false, 110); choose.Location = new Point(88, 6); choose.Click += (_, _) => PickAvatar();
        // Stays disabled until PickAvatar loads a file successfully.
        _saveAvatar.Location = new Point(88, 48); _saveAvatar.Enabled = false; _saveAvatar.Click += async (_, _) => await SaveAvatarAsync();
        var avatarHint = ReferenceUi.Text(dvb.agE(), 9, color: ReferenceUi.Muted);
        avatarHint.AutoSize = false; avatarHint.SetBounds(0, 84, 300, 45); avatarHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        avatarPanel.Controls.AddRange([_preview, choose, _saveAvatar, avatarHint]);
        var avatarCard = Card(dvb.age(), avatarPanel); avatarCard.Dock = DockStyle.Top;
        avatarCard.Height = 220;
        var passwordPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Margin = Padding.Empty };
        passwordPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76)); passwordPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        TextBox[] inputs = [_current, _password, _confirm];
        string[] labels = [dvb.agF(), dvb.agf(), dvb.agG()];
        // Each of the three rows is 43 pixels high, with its caption in the 76-pixel first column
        // and the input in the second.
        for (var i = 0; i < 3; i++) { passwordPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); inputs[i].Dock = DockStyle.Fill; inputs[i].Margin = new Padding(0, 5, 0, 8); passwordPanel.Controls.Add(ReferenceUi.Text(labels[i]), 0, i); passwordPanel.Controls.Add(inputs[i], 1, i); }
        var change = ReferenceUi.Button(dvb.agg(), true, 100); change.Click += async (_, _) => await ChangePasswordAsync(change);
        passwordPanel.Controls.Add(change, 1, 3);
        var passwordCard = Card(dvb.agH(), passwordPanel); passwordCard.Dock = DockStyle.Top; passwordCard.Height = 248;
        // WinForms docks the last-added control first, so the notification card ends up on top,
        // followed by the avatar and password cards, with the feedback label at the bottom.
        _feedback.Dock = DockStyle.Bottom; _feedback.Height = 44; _feedback.AutoSize = false; side.Controls.Add(_feedback); side.Controls.Add(passwordCard); side.Controls.Add(avatarCard); side.Controls.Add(notificationCard);
        columns.Controls.Add(side, 1, 0);
        layout.Controls.Add(hero, 0, 0);
        layout.Controls.Add(columns, 0, 1);
        scroll.Controls.Add(layout);
        Controls.Add(scroll);
        Resize += (_, _) =>
        {
            // Below 940 pixels the side cards move under the profile card. For example, at 900
            // pixels the rows are 750 and 760, and 152 + 750 + 760 = 1662 fits the 1680 layout
            // height. Wide mode uses one 800 row, and 152 + 800 fits within 1000.
            var compact = ClientSize.Width < 940;
            columns.ColumnCount = compact ? 1 : 2;
            columns.RowCount = compact ? 2 : 1;
            columns.ColumnStyles.Clear();
            columns.RowStyles.Clear();
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, compact ? 100 : 60));
            if (!compact) columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            columns.SetCellPosition(side, compact ? new TableLayoutPanelCellPosition(0, 1) : new TableLayoutPanelCellPosition(1, 0));
            columns.RowStyles.Add(new RowStyle(SizeType.Absolute, compact ? 750 : 800));
            if (compact) columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 760));
            layout.Height = compact ? 1680 : 1000;
            // The hint starts at x = 28, so it wraps at the hero width minus 28 on each side, but
            // never narrower than 120 pixels.
            heroHint.MaximumSize = new Size(Math.Max(120, hero.Width - 56), 0);
        };
    }

    public async Task LoadDataAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var data = await _api.GetProfileAsync();
            // The page may be closed during the await, so it returns before touching any controls;
            // the finally block still clears the loading flag.
            if (IsDisposed)
                return;
            // A snapshot is taken first because disposing a child removes it from the collection
            // being enumerated.
            foreach (Control child in _profile.Controls.Cast<Control>().ToArray()) child.Dispose();
            // A blank RealName falls back to Username.
            var title = ReferenceUi.Text(string.IsNullOrWhiteSpace(data.RealName) ? data.Username : data.RealName, 19, true); title.Location = new Point(96, 2);
            var role = ReferenceUi.Text(data.RoleName, 11, true, ReferenceUi.Blue); role.Location = new Point(96, 38);
            var department = ReferenceUi.Text($"{data.DepartmentName}{dvb.Lp()}{data.PositionName}", 10, color: ReferenceUi.Muted); department.Location = new Point(96, 65);
            var header = new Panel { Dock = DockStyle.Top, Height = 104 }; header.Controls.AddRange([title, role, department]);
            var avatar = new PictureBox { Location = Point.Empty, Size = new Size(78, 78), SizeMode = PictureBoxSizeMode.Zoom }; header.Controls.Add(avatar);
            // Three status values share one label and a fourth has its own; any other status is
            // shown as received.
            var grid = ReferenceUi.InfoGrid([
                (dvb.aDn(), data.Username),
                (dvb.amE(), data.RealName),
                (dvb.jn(), data.DepartmentName),
                (dvb.amF(), data.PositionName),
                (dvb.amG(), data.RoleName),
                (dvb.KB(), data.Status == dvb.HV() || data.Status == dvb.wD() || data.Status == dvb.BAv() ? dvb.Da() : data.Status == dvb.BAW() ? dvb.BAw() : data.Status),
                (dvb.amM(), data.Email),
                (dvb.amm(), data.Phone),
                (dvb.BAX(), data.EmployeeId),
                (dvb.amq(), data.EntryDate),
                (dvb.amt(), data.ContractStartDate),
                (dvb.amU(), data.ContractEndDate)
            ], 2, 72);
            _profile.Controls.Add(grid);
            // The header is added after the grid so it is laid out ahead of it.
            _profile.Controls.Add(header);
            // MiniBound only chooses the middle segment of the sentence.
            _notification.Text = $"{dvb.BAx()}{(data.MiniBound ? dvb.dM() : dvb.BAY())}{dvb.BAy()}";
            // The avatar is requested after the profile panel has already been rebuilt. An image
            // that arrives after disposal is never tracked in the list, so it is freed here.
            var i = await _api.GetUserAvatarAsync(data.Avatar);
            if (IsDisposed)
            {
                i?.Dispose();
                return;
            }

            // With no stored avatar, a generated initial badge is used instead.
            i ??= CreateAvatar(string.IsNullOrWhiteSpace(data.RealName) ? data.Username : data.RealName);
            _images.Add(i); avatar.Image = i;
            if (_selectedFile == null) _preview.Image = i;
            // An exception from the callback is caught below and shown like a load error.
            await _updated(data);
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                _feedback.Text = dvb.BAZ() + exception.Message;
        }
        finally
        {
            _loading = false;
        }
    }
    private void PickAvatar()
    {
        using var dialog = new OpenFileDialog { Title = dvb.agh(), Filter = dvb.agI() };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. A larger file throws, the catch
            // shows the message, and any earlier selection is kept.
            if (new FileInfo(dialog.FileName).Length > 5 * 1024 * 1024) throw new ArgumentException(dvb.agi());
            // Image.FromFile holds the file open until disposed, so a Bitmap copy is kept and the
            // original is released at the end of the block.
            using var image = Image.FromFile(dialog.FileName);
            var bitmap = new Bitmap(image); _images.Add(bitmap); _preview.Image = bitmap; _selectedFile = dialog.FileName;
            _saveAvatar.Enabled = true; _feedback.Text = dvb.agJ();
        }
        catch (Exception exception) { _feedback.Text = dvb.agj() + exception.Message; }
    }
    private async Task SaveAvatarAsync()
    {
        if (_selectedFile == null) return;
        // Disabled for the duration of the upload to prevent a double submit. It is re-enabled
        // only on failure; after success it waits for the next pick.
        _saveAvatar.Enabled = false;
        try
        {
            var updated = await _api.SaveProfileAvatarAsync(_selectedFile);
            if (IsDisposed)
                return;
            // Cleared before the reload so LoadDataAsync puts the server's avatar in the preview.
            _selectedFile = null;
            await _updated(updated); await LoadDataAsync(); _feedback.Text = dvb.BAz();
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                _feedback.Text = dvb.BaA() + exception.Message;
                _saveAvatar.Enabled = true;
            }
        }
    }
    private async Task ChangePasswordAsync(Button button)
    {
        // The checks run in order. For example, "abc12" typed twice passes the match check but
        // fails the six-character minimum, and an empty current password fails the same check.
        if (_password.Text != _confirm.Text) { _feedback.Text = dvb.BAt(); return; }
        if (_password.Text.Length < 6 || string.IsNullOrEmpty(_current.Text)) { _feedback.Text = dvb.BAU(); return; }
        // The button is passed in so the finally block can re-enable it whether or not the call
        // succeeded.
        button.Enabled = false;
        try
        {
            await _api.ChangeProfilePasswordAsync(_current.Text, _password.Text);
            if (IsDisposed)
                return;
            // The fields are cleared only on success; after a failure the typed values remain.
            _current.Clear(); _password.Clear(); _confirm.Clear();
            _feedback.Text = dvb.BAu();
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                _feedback.Text = dvb.BAV() + exception.Message;
        }
        finally
        {
            if (!button.IsDisposed)
                button.Enabled = true;
        }
    }
    /// <summary>
    /// Wraps a child in a rounded white card. The title is added second, so it docks to the top
    /// first and the child fills the remaining space.
    /// </summary>
    private static Control Card(string title, Control child)
    {
        var panel = new CustomerRoundedPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            CornerRadius = 20,
            BackColor = Color.White,
            Margin = new Padding(0, 0, 0, 18)
        }; var titleLabel = ReferenceUi.Text(title, 13, true); titleLabel.Dock = DockStyle.Top; titleLabel.AutoSize = false; titleLabel.Height = 42;
        child.Dock = DockStyle.Fill; panel.Controls.Add(child); panel.Controls.Add(titleLabel); return panel;
    }
    /// <summary>
    /// Draws a 96×96 badge with the first UTF-16 character of the name, or a fixed fallback when
    /// the name is blank. The caller owns the returned bitmap.
    /// </summary>
    private static Image CreateAvatar(string name)
    {
        var bitmap = new Bitmap(96, 96);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.FromArgb(49, 100, 220));
        using var font = ReferenceUi.Font(26, true);
        TextRenderer.DrawText(graphics, string.IsNullOrWhiteSpace(name) ? dvb.agK() : name[..1], font, new Rectangle(0, 0, 96, 96), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        return bitmap;
    }
    protected override void Dispose(bool disposing) {
        // Releases every tracked image before the base control disposes its children.
        if (disposing) foreach (var image in _images) image.Dispose(); base.Dispose(disposing); }
}
