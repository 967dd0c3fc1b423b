/*
 * Builds and shows a modal dialog for one ticket type. It has a two-column table of the basic
 * fields at the top, a scrolling three-column list of completion fields in the middle and a footer
 * with cancel and save. The completion rows merge the type's own fields with CompletionFieldKeys,
 * and each row's controls are kept in selectedFields, which both the name-based preset and the
 * save read. The method returns only after the dialog has closed.
 */
namespace IntegratedManagement.Client;

/// <summary>The ticket type editor that the type manager opens for new and selected types.</summary>
internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>The completion fields a type can ask for; the keys the presets of ApplyTypePreset set.</summary>
    private static readonly string[] CompletionFieldKeys = { baa.dvb.FA(), baa.dvb.FB(), baa.dvb.FE(), baa.dvb.FH(), baa.dvb.FI(), baa.dvb.Fa(), baa.dvb.Fd(), baa.dvb.Fe(), baa.dvb.Fh() };

    /// <summary>
    /// Edits a type (current null: a new one): name, income subject, handling role, days, cost and the
    /// completion fields with their required state and choices. True once SaveTypeAsync saved it.
    /// </summary>
    private Task<bool> EditTypeAsync(TicketTypeAdminRow? current, IReadOnlyList<FinanceSubjectOption> subjects, List<ManagedRole> roles, Form owner)
    {
        using var dialog = new Form { Text = current is null ? "新建工单类型" : "编辑工单类型", StartPosition = FormStartPosition.CenterParent, Size = new Size(640, 620), MinimumSize = new Size(560, 480), BackColor = Color.White };
        var form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 210, ColumnCount = 2, Padding = new Padding(16, 12, 16, 0) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var name = new TextBox { Dock = DockStyle.Fill, Text = current?.Name ?? string.Empty };
        var subject = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(FinanceSubjectOption.Name) };
        foreach (var option in subjects) subject.Items.Add(option);
        // When no subject has the type's id, nothing is selected.
        subject.SelectedItem = subjects.FirstOrDefault(x => x.Id == current?.SubjectId);
        var role = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ManagedRole.Name) };
        foreach (var option in roles) role.Items.Add(option);
        role.SelectedItem = roles.FirstOrDefault(x => x.Id == current?.RoleId);
        // NumericUpDown throws when Value is outside its range, so the days are clamped first:
        // 5000 becomes 3650 and -3 becomes 0.
        var days = new NumericUpDown { Dock = DockStyle.Fill, Maximum = 3650, Value = Math.Min(3650, Math.Max(0, current?.EstimatedDays ?? 0)) };
        var cost = new NumericUpDown { Dock = DockStyle.Fill, Maximum = 100000000, DecimalPlaces = 2, Value = Math.Max(0, current?.CostPrice ?? 0) };
        foreach (var (label, input) in new (string, Control)[] { ("类型名称", name), ("收入科目", subject), ("处理角色", role), ("处理天数", days), ("成本价", cost) })
        {
            form.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            form.Controls.Add(input);
        }

        var fieldsList = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 3, Padding = new Padding(16, 8, 16, 8) };
        fieldsList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        fieldsList.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        fieldsList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        var selectedFields = new List<(string Key, string Label, CheckBox Enabled, CheckBox Required, TextBox? Options)>();
        var existing = current?.CompletionFields ?? new List<TicketCompletionField>();
        // The existing fields come first and the preset keys after them, and grouping by key keeps
        // the first of each. A field the type already has keeps its own label, and a preset key it
        // lacks uses the key as its label. For example, existing (X, Custom) with keys X and Y
        // gives the rows (X, Custom) and (Y, Y).
        foreach (var (key, label) in existing.Select(x => (x.Key, x.Label)).Concat(CompletionFieldKeys.Select(x => (x, x))).GroupBy(x => x.Item1).Select(x => x.First()))
        {
            // This is null for a row that only comes from the preset keys, which leaves that row
            // unchecked with no choices.
            var field = existing.FirstOrDefault(x => MatchesOption(x, (key, label)));
            var enabled = new CheckBox { Text = label, AutoSize = true, Checked = field is not null };
            var required = new CheckBox { Text = "必填", AutoSize = true, Checked = field?.Required ?? false };
            var choices = new TextBox { Dock = DockStyle.Fill, Text = string.Join("、", field?.Options ?? new List<string>()) };
            // The keys a preset keeps optional can never be required.
            var optionalNumber = key == baa.dvb.FI() || key == baa.dvb.Fh() || key == baa.dvb.FH();
            enabled.CheckedChanged += (_, _) => { UpdateRequiredState(enabled, required, optionalNumber); UpdateChoicesState(enabled, choices); };
            // Calling both updates once here makes the starting required and choices state follow
            // the enabled box before any click.
            UpdateRequiredState(enabled, required, optionalNumber);
            UpdateChoicesState(enabled, choices);
            fieldsList.Controls.AddRange(new Control[] { enabled, required, choices });
            // These tuples are how the preset and SaveTypeAsync reach each row's controls.
            selectedFields.Add((key, label, enabled, required, choices));
        }
        // A new type takes the completion fields of the preset its name matches.
        if (current is null) name.Leave += (_, _) => ApplyTypePreset(name, selectedFields);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var cancel = CreateSecondaryButton("取消");
        cancel.DialogResult = DialogResult.Cancel;
        var save = CreatePrimaryButton("保存");
        // The save button sets no DialogResult, so a click alone does not close the dialog.
        save.Click += async (_, _) => await SaveTypeAsync(current, name, subject, role, days, cost, selectedFields, dialog);
        footer.Controls.AddRange(new Control[] { cancel, save });
        // Docked controls are laid out starting from the last one added. The footer takes the
        // bottom and the table takes the top before fieldsList fills the space that is left.
        dialog.Controls.Add(fieldsList);
        dialog.Controls.Add(form);
        dialog.Controls.Add(footer);
        dialog.CancelButton = cancel;
        // ShowDialog blocks until the dialog closes, so the returned task is already complete, and
        // the using statement disposes the dialog afterwards.
        return Task.FromResult(dialog.ShowDialog(owner) == DialogResult.OK);
    }
}
