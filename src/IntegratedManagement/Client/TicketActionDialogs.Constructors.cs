namespace IntegratedManagement.Client;

internal sealed partial class TicketSplitDialog : TicketModalDialog
{
    /// <summary>
    /// Splits one sub-ticket into named parts: it starts with two rows named after the sub-ticket,
    /// allows up to twenty, and hands the names to save.
    /// </summary>
    internal TicketSplitDialog(long ticketId, TicketSubItem sub, long userId, Func<IReadOnlyList<string>, Task> save)
        : base(baa.dvb.BDK(), new System.Drawing.Size(640, 470), baa.dvb.BDK())
    {
        _save = save;
        _baseName = FirstNonBlank(sub.Name, sub.TypeName, ticketId.ToString());
        _inputs = new List<TextBox>();
        _items = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
        _add = ReferenceUi.Button("+ " + baa.dvb.BDK(), false, 110);
        _add.Click += OnAddClick;
        Footer.Controls.Add(_add);
        Body.Controls.Add(_items);
        AddInput(_baseName + baa.dvb.sC() + 1);
        AddInput(_baseName + baa.dvb.sC() + 2);
        RenderInputs();
        SaveButton.Click += OnSaveClick;
        Shown += MoveCaretsToEnd;
    }
}

internal sealed partial class TicketClassificationDialog : TicketModalDialog
{
    /// <summary>Picks the ticket type of a ticket; save gets the chosen type id.</summary>
    internal TicketClassificationDialog(IReadOnlyList<TicketTypeItem> types, long? selectedTypeId, Func<long, Task> save)
        : base("工单分类", new System.Drawing.Size(460, 220), "保存")
    {
        _classification = new ExpenseFormCombo("工单类型") { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 24), Width = 400 };
        _classification.DisplayMember = nameof(TicketTypeItem.Name);
        foreach (var type in types) _classification.Items.Add(type);
        _classification.SelectedItem = types.FirstOrDefault(type => type.Id == selectedTypeId);
        Body.Controls.Add(_classification);
        SaveButton.Click += async (_, _) => await SaveAsync(() => _classification.SelectedItem is TicketTypeItem type
            ? save(type.Id)
            : throw new InvalidOperationException("请选择工单类型"));
    }
}
