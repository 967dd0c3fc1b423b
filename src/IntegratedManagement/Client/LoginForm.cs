/*
 * Shows a fixed-size login dialog with a gradient brand panel on the left and a bordered card on
 * the right holding the username and password boxes, a remember checkbox, a connection-settings
 * button and the login button. One ClientSettings instance is loaded in the constructor and shared
 * by the connection dialog, the branding refresh and the login flow; the dialog and a successful
 * login write it back with Save. When the form is shown, it asks the configured server for
 * branding to replace the company label. A successful login stores Api and Session, sets
 * DialogResult to OK and closes, so callers read those properties after the dialog returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class LoginForm : Form
{
    /// <summary>
    /// Loaded once. ServerUrl is read by three methods and written by ConfigureServer and
    /// LoginAsync; RememberedUsername is written only by LoginAsync.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly CheckBox _remember;
    private readonly Button _login;
    private readonly Label _error;
    private readonly Label _companyLabel;

    public LoginForm()
    {
        // Settings are loaded before the controls are configured, because the username box and the
        // checkbox are prefilled from them.
        _settings = ClientSettings.Load();
        _username = new TextBox();
        _password = new TextBox();
        _remember = new CheckBox();
        _login = new Button();
        _error = new Label();
        _companyLabel = new Label();

        // ExtractAssociatedIcon can return null, so the generic application icon is used as a
        // fallback.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        Text = "積木智能管理系統";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(920, 885);
        BackColor = Color.White;

        // The brand panel takes x 0–510 and the card starts at x 520, leaving a 10 px gap; the
        // card's 380 px width ends at 900, which leaves 20 px inside the 920 px client width.
        var brand = new BrandPanel { Dock = DockStyle.Left, Width = 510 };
        var title = new Label
        {
            Text = "積木智能管理系統",
            Font = new Font("Microsoft JhengHei UI", 27F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(52, 220),
        };
        var subtitle = new Label
        {
            Text = "統一管理日常事務、測量作業與專案資料",
            Font = new Font("Microsoft JhengHei UI", 13F),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(55, 332),
        };
        var platformCaption = new Label
        {
            Text = "Windows 桌面用戶端",
            Font = new Font("Microsoft JhengHei UI", 12F),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(56, 424),
        };
        // Default text, which RefreshServerBrandingAsync overwrites when the server answers.
        _companyLabel.Text = "示範企業股份有限公司";
        _companyLabel.Font = new Font("Microsoft JhengHei UI", 9F);
        _companyLabel.ForeColor = Color.FromArgb(220, 226, 240);
        _companyLabel.BackColor = Color.Transparent;
        _companyLabel.AutoSize = true;
        _companyLabel.Location = new Point(55, 820);
        brand.Controls.AddRange([title, subtitle, platformCaption, _companyLabel]);

        var card = new LoginCardPanel
        {
            Location = new Point(520, 30),
            Size = new Size(380, 795),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Padding = new Padding(18),
        };
        var cardTitle = new Label
        {
            Text = "系統登入",
            Font = new Font("Microsoft JhengHei UI", 23F, FontStyle.Bold),
            ForeColor = Color.FromArgb(39, 49, 68),
            AutoSize = true,
            Location = new Point(30, 220),
        };
        var cardCaption = new Label
        {
            Text = "使用企業帳號繼續",
            Font = new Font("Microsoft JhengHei UI", 10F),
            ForeColor = Color.FromArgb(112, 125, 145),
            AutoSize = true,
            Location = new Point(32, 262),
        };

        // Each caption sits 24 px above its box (310 vs 334, and 381 vs 405).
        AddFieldCaption(card, "帳號", 34, 310);
        _username.AutoSize = false;
        _username.SetBounds(32, 334, 300, 30);
        _username.Font = new Font("Microsoft JhengHei UI", 11F);
        StylizeTextBox(_username);
        // Only the username is restored from settings; the password box always starts empty.
        _username.Text = _settings.RememberedUsername;

        AddFieldCaption(card, "密碼", 34, 381);
        _password.AutoSize = false;
        _password.SetBounds(32, 405, 300, 30);
        _password.Font = new Font("Microsoft JhengHei UI", 11F);
        StylizeTextBox(_password);
        _password.UseSystemPasswordChar = true;

        _remember.Text = "記住帳號/密碼";
        _remember.SetBounds(32, 456, 112, 30);
        _remember.Font = new Font("Microsoft JhengHei UI", 9F);
        _remember.ForeColor = Color.FromArgb(71, 85, 105);
        _remember.BackColor = Color.Transparent;
        // Starts checked only when a non-blank username was remembered; LoginAsync stores an empty
        // username when the box is unchecked, so the two stay in step.
        _remember.Checked = !string.IsNullOrWhiteSpace(_settings.RememberedUsername);

        var settingsButton = new Button
        {
            Text = "⚙ 連線設定",
            Location = new Point(190, 453),
            Size = new Size(142, 34),
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderColor = Color.FromArgb(220, 224, 230), BorderSize = 1 },
            BackColor = Color.White,
            ForeColor = Color.FromArgb(71, 85, 105),
            Font = new Font("Microsoft JhengHei UI", 9F),
        };
        settingsButton.Click += (_, _) => ConfigureServer();

        _error.SetBounds(32, 496, 300, 40);
        _error.ForeColor = Color.FromArgb(185, 28, 28);
        _error.BackColor = Color.Transparent;
        _error.Font = new Font("Microsoft JhengHei UI", 9F);

        _login.Text = "登入";
        _login.SetBounds(32, 541, 300, 42);
        _login.BackColor = Color.FromArgb(78, 115, 219);
        _login.ForeColor = Color.White;
        _login.FlatStyle = FlatStyle.Flat;
        _login.FlatAppearance.BorderSize = 0;
        _login.Font = new Font("Microsoft JhengHei UI", 11F, FontStyle.Bold);
        // LoginAsync catches its own exceptions, so this async event handler does not let a login
        // failure escape.
        _login.Click += async (_, _) => await LoginAsync();

        // Runs after the form becomes visible, so the network call does not delay showing the
        // window; any failure leaves the default company name.
        Shown += async (_, _) => await RefreshServerBrandingAsync();

        card.Controls.AddRange(
        [
            cardTitle, cardCaption, _username, _password, _remember,
            settingsButton, _error, _login,
        ]);
        Controls.AddRange([brand, card]);
        // Pressing Enter in either text box triggers the login button.
        AcceptButton = _login;
        Shown += (_, _) => _username.Focus();
    }

    /// <summary>
    /// Both stay null until a login succeeds; LoginAsync sets them together just before closing.
    /// </summary>
    public ClientApi? Api { get; private set; }
    public ClientSession? Session { get; private set; }

    private static void AddFieldCaption(Control owner, string text, int x, int y) => owner.Controls.Add(new Label
    {
        Text = text,
        Font = new Font("Microsoft JhengHei UI", 9F),
        ForeColor = Color.FromArgb(39, 49, 68),
        BackColor = Color.Transparent,
        AutoSize = true,
        Location = new Point(x, y),
    });

    private static void StylizeTextBox(TextBox box)
    {
        box.Height = 30;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.BackColor = Color.White;
        box.ForeColor = Color.FromArgb(43, 55, 77);
    }

    /// <summary>
    /// The panel draws its own one-pixel border because BorderStyle is None.
    /// </summary>
    private sealed class LoginCardPanel : Panel
    {
        public LoginCardPanel()
        {
            BackColor = Color.White;
            BorderStyle = BorderStyle.None;
            // ResizeRedraw repaints the whole panel on resize, so a border from an old size is not
            // left behind; double buffering prevents flicker.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var border = new Pen(Color.FromArgb(220, 224, 230), 1F);
            // A 1 px pen drawn over Width by Height would cover one pixel past the edge, so 1 is
            // subtracted; Math.Max keeps the values non-negative on a zero-size panel.
            e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        }
    }

    private sealed class BrandPanel : Panel
    {
        /// <summary>
        /// Does not call the base method, so BackColor is never painted; labels with transparent
        /// backgrounds show the gradient instead.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var bounds = ClientRectangle;
            // LinearGradientBrush rejects an empty rectangle, which can occur while the panel is
            // collapsed or has not been laid out yet.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            using var brush = new LinearGradientBrush(
                bounds,
                Color.FromArgb(26, 31, 54),
                Color.FromArgb(47, 57, 100),
                138F);
            e.Graphics.FillRectangle(brush, bounds);
        }
    }

    /// <summary>
    /// Opens a modal dialog to edit ServerUrl. It saves only a valid http or https address, then
    /// refreshes branding against the new server.
    /// </summary>
    private void ConfigureServer()
    {
        using var dialog = new Form
        {
            Text = "連線設定",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(440, 180),
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Color.White,
        };
        var label = new Label
        {
            Text = "伺服器網址",
            AutoSize = true,
            Location = new Point(24, 24),
            Font = new Font("Microsoft JhengHei UI", 9F),
            ForeColor = Color.FromArgb(39, 49, 68),
        };
        var address = new TextBox
        {
            Text = _settings.ServerUrl,
            Location = new Point(24, 50),
            Size = new Size(392, 30),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Microsoft JhengHei UI", 10F),
        };
        // DialogResult None keeps a click from closing the dialog automatically; the Click handler
        // closes it only after the address is valid.
        var save = new Button
        {
            Text = "儲存",
            DialogResult = DialogResult.None,
            Location = new Point(316, 112),
            Size = new Size(100, 36),
            BackColor = Color.FromArgb(78, 115, 219),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft JhengHei UI", 9F, FontStyle.Bold),
        };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (_, _) =>
        {
            if (!TryNormalizeServer(address.Text, out var normalized))
            {
                MessageBox.Show(dialog, "請輸入有效的伺服器網址。", "網址無效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                address.Focus();
                return;
            }

            // The new URL is saved right away, so it persists even if no login follows.
            _settings.ServerUrl = normalized;
            _settings.Save();
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };

        var cancel = new Button
        {
            Text = "取消",
            Location = new Point(206, 112),
            Size = new Size(100, 36),
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(71, 85, 105),
            Font = new Font("Microsoft JhengHei UI", 9F),
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(220, 224, 230);

        dialog.Controls.AddRange([label, address, save, cancel]);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // Selecting the current address lets the user replace it by typing.
        dialog.Shown += (_, _) =>
        {
            address.Focus();
            address.SelectAll();
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The task is discarded because RefreshServerBrandingAsync catches all exceptions
            // itself.
            _ = RefreshServerBrandingAsync();
        }
    }

    private static bool TryNormalizeServer(string value, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(value.Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return false;
        }

        normalized = uri.ToString().TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Uses a short-lived ClientApi that is disposed after this single call and is independent of
    /// the one LoginAsync creates.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshServerBrandingAsync()
    {
        try
        {
            if (!TryNormalizeServer(_settings.ServerUrl, out var server))
            {
                return;
            }

            using var api = new ClientApi(server);
            var branding = await api.GetBrandingAsync();
            // The form may have been closed during the await, so the label is left alone once the
            // form is disposed.
            if (IsDisposed)
            {
                return;
            }

            // A company name made only of spaces ends up as an empty label.
            var displayCompanyName = branding.CompanyName.Trim();
            _companyLabel.Text = displayCompanyName;
        }
        catch
        {
            // Keep the default brand name when the current server is unavailable.
        }
    }

    private async System.Threading.Tasks.Task LoginAsync()
    {
        _error.Text = string.Empty;
        if (!TryNormalizeServer(_settings.ServerUrl, out var server))
        {
            _error.Text = "請先設定有效的伺服器網址。";
            return;
        }
        // The username is trimmed before checking its 2–20 length; the password is checked
        // untrimmed for 6–32, so " ab " passes as a two-character name.
        if (_username.Text.Trim().Length < 2 || _username.Text.Trim().Length > 20 || _password.Text.Length < 6 || _password.Text.Length > 32)
        {
            _error.Text = "請輸入 2-20 碼帳號與 6-32 碼密碼。";
            return;
        }
        // Disabling the button blocks repeated submissions while the request is pending; the
        // finally block re-enables it in every case.
        _login.Enabled = false;
        _login.Text = "登入中…";
        ClientApi? api = null;
        try
        {
            // The client is kept in a local so it can be disposed on failure; on success it passes
            // to the Api property and is not disposed here.
            api = new ClientApi(server);
            Session = await api.LoginAsync(_username.Text.Trim(), _password.Text, _remember.Checked);
            Api = api;
            // Stores the normalized form, so a URL with a trailing slash is saved without it.
            _settings.ServerUrl = server;
            _settings.RememberedUsername = _remember.Checked ? _username.Text.Trim() : string.Empty;
            _settings.Save();
            // Close runs before the finally block, so the button text is reset on a form that is
            // already closing.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // After a failure the username is kept, the password is cleared, and the exception's
            // own message is shown to the user.
            api?.Dispose();
            _error.Text = ex.Message;
            _password.Clear();
        }
        finally
        {
            _login.Enabled = true;
            _login.Text = "登入";
        }
    }
}
