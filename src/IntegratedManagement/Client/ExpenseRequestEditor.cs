/*
 * Modal dialog for creating or editing an expense request. It lays out date, amount, two-level
 * subject, customer, order, purpose and attachment controls on a scrolling body panel, but the
 * subject list stays empty until the public LoadOptionsAsync runs. For an existing row or a preset
 * customer, LoadOptionsAsync also selects the matching subject, customer and order, and the
 * _loading flag keeps the customer-selection handler quiet meanwhile. Typing in the customer box
 * bumps _version and restarts a 300 ms timer, and any search reply that arrives after _version has
 * moved on is dropped. Choosing a customer loads its orders. Save validates the fields, serializes
 * _attachments as a JSON array of name/url objects, then creates or updates the request.
 */
using System.Drawing;
using System.Text.Json;
using WinForms = System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class ExpenseRequestEditor : WinForms.Form
{
    private readonly ClientApi _api;
    /// <summary>
    /// Null means a new request; it decides the window title, what LoadOptionsAsync preselects, and
    /// whether Save calls create or update.
    /// </summary>
    private readonly ExpenseRequestRow? _row;
    private readonly System.Windows.Forms.Panel _body;
    private readonly ExpenseDateFilter _date;
    private readonly ExpenseAmountInput _amount;
    private readonly ExpenseFormCombo _level1;
    private readonly ExpenseFormCombo _level2;
    private readonly ExpenseFormCombo _order;
    private readonly ExpenseFilterCombo _customer;
    private readonly WinForms.TextBox _purpose;
    private readonly WinForms.Label _counter;
    private readonly WinForms.Button _upload;
    private readonly WinForms.Button _save;
    private readonly WinForms.FlowLayoutPanel _files;
    /// <summary>
    /// Holds both entries restored from the stored JSON (no preview) and files uploaded in this
    /// session; its order is the card order and the serialized order.
    /// </summary>
    private readonly List<Attachment> _attachments = [];
    /// <summary>
    /// Debounce timer: every customer keystroke restarts it, so a search runs only after 300 ms
    /// without typing.
    /// </summary>
    private readonly WinForms.Timer _search = new() { Interval = 300 };
    /// <summary>
    /// Flat list of level-1 and level-2 subjects from the API; Level2 filters children out of it by
    /// ParentId.
    /// </summary>
    private List<FinanceSubjectRow> _subjects = [];
    /// <summary>
    /// True while the code itself fills or selects customer items, so the SelectedIndexChanged
    /// handler skips LoadOrders; code that sets the customer this way calls LoadOrders explicitly.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented on each customer text edit. SearchCustomers compares it before and after its
    /// request: type "a" (version 1, search starts), then "b" (version 2), and the reply for "a" is
    /// discarded.
    /// </summary>
    private int _version;
    /// <summary>
    /// Preview bitmaps created by Upload; they are released only in Dispose, because removing a
    /// card merely drops the Attachment from the list.
    /// </summary>
    private readonly List<Image> _images = [];
    /// <summary>
    /// Preset customer and order, consulted only when _row is null.
    /// </summary>
    private readonly long? _initialCustomer, _initialOrder;
    private readonly string? _initialCustomerName;
    public ExpenseRequestEditor(ClientApi api, ExpenseRequestRow? row, long? customerId = null,
        string? customerName = null, long? orderId = null)
    {
        _body = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.White
        };
        _date = new() { Checked = true, CenterText = false };
        _amount = new();
        _level1 = new("请选择一级科目");
        _level2 = new("请先选择一级科目");
        _order = new(ExpenseFormCombo.Prompt);
        _customer = new("输入客户名称搜索") { CenterText = false, DropDownWidth = 420 };
        _purpose = new WinForms.TextBox
        {
            Multiline = true,
            MaxLength = 500,
            BorderStyle = WinForms.BorderStyle.None,
            ScrollBars = WinForms.ScrollBars.Vertical
        };
        _counter = ReferenceUi.Text("0 / 500", 9, color: ReferenceUi.Muted);
        _upload = ReferenceUi.Button("上传附件", width: 102);
        _save = ReferenceUi.Button("保存", true, 88);
        _files = new WinForms.FlowLayoutPanel
        {
            Location = new(116, 445),
            Width = 582,
            Height = 90,
            WrapContents = true,
            AutoSize = true
        };
        _api = api; _row = row; Tag = "finance.expense-request.view"; _initialCustomer = customerId;
        _initialCustomerName = customerName; _initialOrder = orderId;
        // The banner title below copies Text, so the title must be set before the banner is built.
        Text = row is null ? "经费申请新建" : "经费申请（编辑）"; ClientSize = new(720, 530);
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog; StartPosition = WinForms.FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; BackColor = Color.White; Font = ReferenceUi.Font(9);
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        // RightToLeft flow puts the first added control (_save) at the far right, with cancel to
        // its left.
        WinForms.FlowLayoutPanel b = new()
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 60,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Padding = new(16, 14, 16, 10),
            BackColor = Color.White
        };
        WinForms.Button cancel = ReferenceUi.Button("取消", width: 60); cancel.Click += (_, _) => Close();
        b.Controls.AddRange([_save, cancel]);
        // The bottom bar is added after _body, so it docks first and the Fill panel takes only the
        // space above it.
        Controls.Add(_body); Controls.Add(b);
        var banner = new ReferenceGradientPanel
        {
            Location = new(16, 0),
            Size = new(686, 96),
            StartColor = Color.FromArgb(251, 106, 131),
            EndColor = Color.FromArgb(255, 113, 21),
            CornerRadius = 14
        };
        var icon = new CustomerRoundedPanel
        {
            Location = new(20, 20),
            Size = new(56, 56),
            CornerRadius = 12,
            BackColor = Color.FromArgb(255, 128, 59)
        };
        WinForms.Label iconText = ReferenceUi.Text("💴", 29f, color: Color.White);
        iconText.Location = new(6, -2); icon.Controls.Add(iconText);
        WinForms.Label title = ReferenceUi.Text(Text, 13f, true, Color.White); title.Location = new(92, 23);
        var subtitle = ReferenceUi.Text(
            "FOR EXPENSE REQUEST / LAYER-BY-LAYER APPROVAL",
            9,
            color: Color.White
        );
        subtitle.Location = new(92, 55);
        banner.Controls.AddRange([icon, title, subtitle]);
        _body.Controls.Add(banner);
        // A missing or unparsable stored date falls back to today.
        _date.Value = DateTime.TryParse(row?.RequestDate, out var d) ? d : DateTime.Today;
        // A zero or missing amount shows as an empty input rather than 0.
        if (row is { Amount: > 0 }) _amount.Value = row.Amount; else _amount.Clear();
        _amount.Font = ReferenceUi.Font(10);
        // nameof only yields the string "Name", so subject, order and customer items are all shown
        // through a Name property.
        _level1.DisplayMember = _level2.DisplayMember = _order.DisplayMember = _customer.DisplayMember = nameof(ExpenseCustomerOption.Name);
        // Second-level subject and order stay disabled until their parent (first-level subject,
        // customer) is chosen.
        _level2.Enabled = false; _order.Enabled = false;
        // The x argument is the field's left edge; RowLabel puts the caption 100 px to its left.
        Row("预计申请时间：", _date, 116, 116, 238, true); Row("预计申请金额：", _amount, 458, 116, 238, true);
        Row("预计经费科目：", _level1, 116, 166, 238, true); Row("预计二级科目：", _level2, 458, 166, 238, true);
        Row("预计客户选择：", _customer, 116, 216, 238); Row("预计产生订单：", _order, 458, 216, 238);
        var purposeHost = new System.Windows.Forms.Panel
        {
            Location = new(116, 266),
            Size = new(582, 94),
            BackColor = Color.White,
            Padding = new(8)
        };
        purposeHost.Paint += (_, e) =>
        {
            using var p = new Pen(ReferenceUi.Border);
            e.Graphics.DrawRectangle(p, 0, 0, purposeHost.Width - 1, purposeHost.Height - 1);
        };
        _purpose.SetBounds(8, 8, 566, 61);
        _purpose.Text = row?.Purpose ?? string.Empty;
        _purpose.Font = ReferenceUi.Font(10);
        _counter.AutoSize = false;
        _counter.TextAlign = ContentAlignment.MiddleRight;
        _counter.SetBounds(476, 70, 96, 19);
        // The handler is attached after the purpose text is set, so the next line writes the
        // initial count by hand.
        _purpose.TextChanged += (_, _) => _counter.Text = _purpose.TextLength + " / 500";
        _counter.Text = _purpose.TextLength + " / 500";
        purposeHost.Controls.AddRange([_purpose, _counter]);
        _body.Controls.Add(purposeHost);
        RowLabel("预计申请事由：", 266, true);
        RowLabel("附件上传：", 380);
        _upload.Location = new(116, 380); _body.Controls.Add(_upload);
        var hint = ReferenceUi.Text("支持 PDF/JPG/DOCX/XLS/XLSX，最多 10MB", 9, color: Color.FromArgb(133, 146, 164));
        hint.Location = new(116, 424);
        _body.Controls.Add(hint);
        _body.Controls.Add(_files); _files.Visible = false;
        // Base scroll height without attachments; ShowAttachments recalculates it.
        _body.AutoScrollMinSize = new(0, 455);
        _level1.SelectedIndexChanged += (_, _) => Level2();
        // An edited customer text no longer matches any loaded orders, so the order list is
        // emptied and disabled before the debounced search restarts.
        _customer.TextUpdate += (_, _) =>
        {
            ++_version;
            _order.Items.Clear();
            _order.SelectedIndex = -1;
            _order.Enabled = false;
            _order.Hint = ExpenseFormCombo.Prompt;
            _order.Invalidate();
            _search.Stop();
            _search.Start();
        };
        // The timer stops itself, so one pause in typing triggers exactly one search.
        _search.Tick += async (_, _) => { _search.Stop(); await SearchCustomers(); };
        _customer.SelectedIndexChanged += async (_, _) =>
        {
            if (!_loading)
            {
                await LoadOrders();
            }
        };
        _upload.Click += async (_, _) => await Upload();
        _save.Click += async (_, _) => await Save();
    }
    /// <summary>
    /// Places a 32 px high field at (x, y) and adds its right-aligned caption, with a star if
    /// required.
    /// </summary>
    private void Row(string
        label, WinForms.Control c, int x, int y, int w, bool required = false)
    {
        c.SetBounds(x, y, w, 32); c.Margin = System.Windows.Forms.Padding.Empty;
        if (c is ExpenseFilterCombo combo)
        {
            combo.Height = 32;
        }
        _body.Controls.Add(c); RowLabel(label, y, required, x);
    }
    /// <summary>
    /// The caption box spans x-100 to x-12, so its text ends 12 px before the field; for x = 116 it
    /// covers 16..104 and the star sits at 38. The star overlaps the caption's bounds, hence
    /// BringToFront.
    /// </summary>
    private void RowLabel(string t, int y, bool req = false, int x = 116)
    {
        WinForms.Label l = ReferenceUi.Text(t, 9, color: Color.FromArgb(92, 100, 113)); l.AutoSize = false;
        l.TextAlign = ContentAlignment.MiddleRight; l.SetBounds(x - 100, y, 88, 32); _body.Controls.Add(l);
        if (!req)
        {
            return;
        }
        WinForms.Label star = ReferenceUi.Text(
            "*",
            10,
            color: Color.FromArgb(245, 108, 108)
        );
        star.SetBounds(x - 78, y + 8, 10, 18);
        _body.Controls.Add(star);
        star.BringToFront();
    }
    public async Task LoadOptionsAsync()
    {
        // Keeps the programmatic customer selection from firing a second LoadOrders; finally
        // clears it even if an API call throws.
        _loading = true;
        try
        {
            _subjects = (await _api.GetExpenseSubjectOptionsAsync()).ToList();
            _level1.Items.AddRange([.. _subjects.Where(x => x.Level == 1)]);
            if (_row is not null)
            {
                // The row stores only the second-level subject id; its parent is found through
                // ParentId. If the id is unknown, child is null and no first-level subject is
                // selected.
                var child = _subjects.FirstOrDefault(x => x.Id == _row.SubjectId);
                _level1.SelectedItem = _subjects.FirstOrDefault(x => x.Id == child?.ParentId);
                // Level2 rebuilds the child list from the selected parent, so it must run before
                // the child can be selected.
                Level2(); _level2.SelectedItem = child;
                if (_row.CustomerId is > 0)
                {
                    // Customers are looked up by the stored name. If the stored id is not among
                    // the results, no customer is selected and LoadOrders leaves orders disabled.
                    var customers = await _api.GetExpenseCustomerOptionsAsync(_row.CustomerName);
                    _customer.Items.AddRange([.. customers]);
                    _customer.SelectedItem = customers.FirstOrDefault(x => x.Id == _row.CustomerId);
                    // Called directly because _loading suppresses the selection handler.
                    await LoadOrders();
                    _order.SelectedItem = _order.Items.OfType<ExpenseOrderOption>()
                        .FirstOrDefault(x => x.Id == _row.OrderId);
                }
                Attachments(_row.Attachments);
            }
            else if (_initialCustomer is > 0)
            {
                var customers = await _api.GetExpenseCustomerOptionsAsync(_initialCustomerName ?? string.Empty);
                _customer.Items.AddRange([.. customers]);
                _customer.SelectedItem = customers.FirstOrDefault(x => x.Id == _initialCustomer);
                await LoadOrders();
                // If no loaded order has the preset id, this throws out of LoadOptionsAsync after
                // finally has reset _loading.
                _order.SelectedItem = _order.Items.OfType<ExpenseOrderOption>()
                    .FirstOrDefault(x => x.Id == _initialOrder) ?? throw new InvalidOperationException("客户订单不可用");
            }
        }
        finally
        {
            _loading = false;
        }
    }
    /// <summary>
    /// Repopulates second-level subjects from the selected first-level one; with no parent, the
    /// combo is disabled and shows the prompt hint. Invalidate redraws the hint.
    /// </summary>
    private void Level2()
    {
        _level2.Items.Clear(); _level2.SelectedIndex = -1;
        WinForms.ComboBox parent = _level1;
        if (parent.SelectedItem is FinanceSubjectRow subject)
        {
            _level2.Items.AddRange([.. _subjects.Where(x => x.Level == 2 && x.ParentId == subject.Id)]);
            _level2.Enabled = true;
            _level2.Hint = ExpenseFormCombo.Subject;
        }
        else
        {
            _level2.Enabled = false;
            _level2.Hint = "请先选择一级科目";
        }
        _level2.Invalidate();
    }
    private async Task SearchCustomers()
    {
        string q = _customer.Text.Trim();
        // Blank text sends no request and keeps the existing items.
        if (q.Length == 0)
        {
            return;
        }
        int request = _version;
        try
        {
            var options = await _api.GetExpenseCustomerOptionsAsync(q);
            // The form may have closed, or the text may have changed, during the await; either way
            // the reply is ignored.
            if (IsDisposed || request != _version)
            {
                return;
            }
            // Clearing items and setting SelectedIndex to -1 raise selection events; the flag
            // stops them from loading orders.
            _loading = true;
            // Closed while items are replaced, then reopened only if the box has focus and there
            // are matches.
            _customer.DroppedDown = false;
            _customer.BeginUpdate();
            _customer.Items.Clear();
            _customer.Items.AddRange([.. options]);
            _customer.EndUpdate();
            _customer.Text = q;
            if (_customer.Focused && options.Count > 0)
            {
                _customer.DroppedDown = true;
            }
            // Resetting the selection can change the combo text, so the typed query is restored
            // and the caret is put at its end so typing continues.
            _customer.SelectedIndex = -1;
            _customer.Text = q;
            _customer.SelectionStart = q.Length;
            _customer.SelectionLength = 0;
        }
        catch (Exception e) { MainForm.Message("搜索客户失败", e.Message); }
        finally { _loading = false; }
    }
    private async Task LoadOrders()
    {
        _order.Items.Clear();
        _order.SelectedIndex = -1;
        // Without a chosen customer, orders stay empty and disabled.
        if (_customer.SelectedItem is not ExpenseCustomerOption customer)
        {
            _order.Enabled = false;
            _order.Hint = ExpenseFormCombo.Prompt;
            return;
        }
        try
        {
            var options = await _api.GetExpenseOrderOptionsAsync(customer.Id, null);
            // The customer may have changed while the request ran; orders for the old customer are
            // dropped.
            if (IsDisposed || (_customer.SelectedItem as ExpenseCustomerOption)?.Id != customer.Id)
            {
                return;
            }
            _order.Items.AddRange([.. options]);
            _order.Enabled = true;
            _order.Hint = ExpenseFormCombo.Order;
        }
        catch (Exception e) { MainForm.Message("搜索客户订单失败", e.Message); }
    }
    private void Attachments(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                // An entry is either a bare URL string or an object with a url property; entries
                // without a non-blank URL are skipped.
                string? url = item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.TryGetProperty("url", out JsonElement u)
                        ? u.GetString()
                        : null;
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }
                string name = item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("name", out JsonElement n)
                    ? n.GetString() ?? Path.GetFileName(url)
                    : Path.GetFileName(url);
                _attachments.Add(new(name, url, null));
            }
        }
        catch (JsonException) { }
        ShowAttachments();
    }
    private void ShowAttachments()
    {
        // Snapshot with ToArray, because disposing a control removes it from the collection being
        // enumerated.
        foreach (WinForms.Control c in _files.Controls.Cast<WinForms.Control>().ToArray())
        {
            c.Dispose();
        }
        foreach (Attachment file in _attachments)
        {
            Attachment local = file;
            var card = new System.Windows.Forms.Panel
            {
                Size = new(180, 82),
                Margin = new(0, 0, 10, 8),
                BackColor = Color.FromArgb(248, 250, 254)
            };
            if (file.Preview is not null)
            {
                card.Controls.Add(new System.Windows.Forms.PictureBox
                {
                    Image = file.Preview,
                    SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                    Location = new(4, 4),
                    Size = new(58, 54)
                });
            }
            else
            {
                WinForms.Control icon = ReferenceUi.Icon("📄", ReferenceUi.Blue, 42);
                icon.Location = new(12, 10);
                card.Controls.Add(icon);
            }
            WinForms.Label name = ReferenceUi.Text(file.Name, 8, color: ReferenceUi.Muted);
            name.AutoSize = false; name.AutoEllipsis = true; name.SetBounds(66, 8, 110, 42);
            card.Controls.Add(name);
            WinForms.Button remove = ReferenceUi.Button("移除", width: 56);
            remove.SetBounds(112, 51, 56, 25);
            remove.Click += (_, _) =>
            {
                // Record equality removes the first entry with the same name, URL and preview
                // reference, then rebuilds all cards.
                _attachments.Remove(local);
                ShowAttachments();
            };
            card.Controls.Add(remove);
            _files.Controls.Add(card);
        }
        _files.Visible = _attachments.Count > 0;
        // 640 px high with attachments and 530 without, capped at the screen's working height
        // minus 70; e.g. a working height of 600 gives 530.
        ClientSize = new(720, Math.Min(_attachments.Count > 0 ? 640 : 530, WinForms.Screen.FromControl(this).WorkingArea.Height - 70));
        // Cards are 190 px wide including margin in a 582 px panel, so three fit per row; four
        // attachments give 445 + 2 × 90 = 625.
        _body.AutoScrollMinSize = new(0, _attachments.Count > 0 ? 445 + (int)Math.Ceiling(_attachments.Count / 3.0) * 90 : 455);
    }
    private async Task Upload()
    {
        using var dialog = new WinForms.OpenFileDialog
        {
            Title = "选择经费申请附件",
            Multiselect = true,
            Filter = "附件文件|*.pdf;*.jpg;*.jpeg;*.png;*.docx;*.xls;*.xlsx"
        };
        if (dialog.ShowDialog(this) != WinForms.DialogResult.OK)
        {
            return;
        }
        // Both buttons are disabled so Save cannot run while the attachment list is still growing.
        _upload.Enabled = _save.Enabled = false;
        try
        {
            foreach (string path in dialog.FileNames)
            {
                // Files upload one at a time; a failure stops the rest, but files already uploaded
                // stay in the list.
                ExpenseUploadResult? uploaded = await _api.UploadExpenseAttachmentAsync(path);
                if (uploaded is null || string.IsNullOrWhiteSpace(uploaded.Url))
                {
                    throw new InvalidOperationException("上传结果缺少文件地址");
                }
                Image? preview = null;
                if (new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
                {
                    using Image source = Image.FromFile(path);
                    preview = new Bitmap(source);
                    _images.Add(preview);
                }
                _attachments.Add(new(Path.GetFileName(path), uploaded.Url, preview));
            }
        }
        catch (Exception e) { MainForm.Message("上传经费申请附件失败", e.Message); }
        finally
        {
            // Runs after success or partial failure alike, so the cards always show what was
            // uploaded.
            _upload.Enabled = _save.Enabled = true;
            ShowAttachments();
        }
    }
    private async Task Save()
    {
        // Requires a checked date, a valid amount, both subject levels, and a trimmed purpose of 1
        // to 500 characters.
        if (!_date.Checked || !_amount.HasValidValue || _level1.SelectedItem is not FinanceSubjectRow subject
            || _level2.SelectedItem is not FinanceSubjectRow child || _purpose.Text.Trim().Length is 0 or > 500)
        {
            WinForms.MessageBox.Show(this, "请完整、正确地填写日期、金额、科目和申请事由。", "经费申请");
            return;
        }
        _save.Enabled = false;
        try
        {
            ExpenseCustomerOption? customer = _customer.SelectedItem as ExpenseCustomerOption;
            ExpenseOrderOption? order = _order.SelectedItem as ExpenseOrderOption;
            // Produces the same [{"name":...,"url":...}] shape that Attachments reads back.
            string uploads = JsonSerializer.Serialize(_attachments.Select(x => new { name = x.Name, url = x.Url }));
            // Only the second-level subject id is sent; customer and order are optional and send
            // empty names when absent.
            var input = new ExpenseRequestInput(
                _amount.Value,
                child.Id,
                _purpose.Text.Trim(),
                _date.Value.ToString("yyyy-MM-dd"),
                uploads,
                customer?.Id, customer?.Name ?? string.Empty,
                order?.Id, order?.Name ?? string.Empty);
            if (_row is null)
            {
                await _api.CreateExpenseRequestAsync(input);
            }
            else
            {
                await _api.UpdateExpenseRequestAsync(_row.Id, input);
            }
            // The dialog result is set only on success; on an error the form stays open and Save
            // is enabled again.
            DialogResult = WinForms.DialogResult.OK;
            Close();
        }
        catch (Exception e) { MainForm.Message("保存经费申请失败", e.Message); }
        finally { _save.Enabled = true; }
    }
    /// <summary>
    /// Disposes the debounce timer and the preview bitmaps created by Upload.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _search.Dispose();
            foreach (Image image in _images)
            {
                image.Dispose();
            }
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Preview is null for attachments restored from stored JSON and for uploads that are not
    /// images.
    /// </summary>
    private sealed record Attachment(string Name, string Url, Image? Preview);
}
