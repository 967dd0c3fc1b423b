namespace IntegratedManagement.Client;

/// <summary>
/// New ticket for a customer with its first sub-ticket: customer number, ticket type, name, deadline
/// and whether it needs mailing. The ticket takes the subject of the chosen type.
/// </summary>
internal sealed class TicketCreateDialog : TicketModalDialog
{
    private readonly NumericUpDown _customer = new() { Location = new Point(120, 20), Width = 340, Maximum = long.MaxValue, Minimum = 0 };
    private readonly TicketSubFields _fields;

    public TicketCreateInput Input { get; private set; } = new(0, null, null, new List<TicketCreateSubInput>());

    internal TicketCreateDialog(IReadOnlyList<TicketTypeItem> types) : base("新建工单", new Size(500, 330), "保存")
    {
        Body.Controls.Add(TicketSubFields.Caption("客户编号", 20));
        Body.Controls.Add(_customer);
        _fields = new TicketSubFields(Body, types, 60);
        SaveButton.Click += async (_, _) => await SaveAsync(() =>
        {
            if (_customer.Value <= 0) throw new InvalidOperationException("请填写客户编号");
            var sub = _fields.Read();
            Input = new TicketCreateInput((long)_customer.Value, null, _fields.Type?.SubjectId, new List<TicketCreateSubInput> { sub });
            return Task.CompletedTask;
        });
    }
}

/// <summary>New sub-ticket for the open ticket: type, name, deadline and mailing.</summary>
internal sealed class TicketSubCreateDialog : TicketModalDialog
{
    private readonly TicketSubFields _fields;

    public TicketCreateSubInput Input { get; private set; } = new(0, null, null, string.Empty, string.Empty);

    internal TicketSubCreateDialog(IReadOnlyList<TicketTypeItem> types) : base("新建子工单", new Size(500, 290), "保存")
    {
        _fields = new TicketSubFields(Body, types, 20);
        SaveButton.Click += async (_, _) => await SaveAsync(() =>
        {
            Input = _fields.Read();
            return Task.CompletedTask;
        });
    }
}

/// <summary>The sub-ticket inputs both create dialogs share, laid out from the given top.</summary>
internal sealed class TicketSubFields
{
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, DisplayMember = nameof(TicketTypeItem.Name) };
    private readonly TextBox _name = new() { Width = 340, MaxLength = 200 };
    private readonly DateTimePicker _deadline = new() { Format = DateTimePickerFormat.Short, Width = 340, Value = DateTime.Today.AddDays(7) };
    private readonly CheckBox _mailing = new() { Text = "需要邮寄", AutoSize = true };

    internal TicketSubFields(Control body, IReadOnlyList<TicketTypeItem> types, int top)
    {
        foreach (var type in types) _type.Items.Add(type);
        if (_type.Items.Count > 0) _type.SelectedIndex = 0;
        // A new sub-ticket is named after its type until the user names it.
        _type.SelectedIndexChanged += (_, _) => { if (_name.Text.Length == 0 || types.Any(t => t.Name == _name.Text)) _name.Text = Type?.Name ?? string.Empty; };
        _name.Text = Type?.Name ?? string.Empty;
        var row = top;
        foreach (var (label, input) in new (string, Control)[] { ("工单类型", _type), ("工单名称", _name), ("截止日期", _deadline), (string.Empty, _mailing) })
        {
            if (label.Length > 0) body.Controls.Add(Caption(label, row));
            input.Location = new Point(120, row);
            body.Controls.Add(input);
            row += 40;
        }
    }

    internal TicketTypeItem? Type => _type.SelectedItem as TicketTypeItem;

    internal static Label Caption(string text, int top) => new() { Text = text, AutoSize = true, Location = new Point(20, top + 4) };

    /// <summary>Throws with the message the dialog shows when no type or name is given.</summary>
    internal TicketCreateSubInput Read()
    {
        var type = Type ?? throw new InvalidOperationException("请选择工单类型");
        var name = _name.Text.Trim();
        if (name.Length == 0) throw new InvalidOperationException("请填写工单名称");
        return new TicketCreateSubInput(type.Id, null, null, _deadline.Value.ToString("yyyy-MM-dd"), name, _mailing.Checked);
    }
}
