/*
 * Provides part of the ticket management page: a modal editor for work types, a splitter ratio
 * helper, the category report grid, ticket cards, paging, CSV export, and the actions that change
 * or cancel a selected ticket. The work type editor posts a multipart form whose completion field
 * list is a hand-built JSON string. The category report is fetched once into `_categoryRows` and
 * then re-projected into grid rows each time the mode combo changes. Loading goes through
 * `LoadDataAsync`, which picks a loader from the account flags. The status actions find the
 * selected card by its `Tag`, post to a per-action endpoint, and then reload the list.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Text.Json;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>
    /// Creates and edits work types. `current` is null for a new type, and its values prefill the
    /// form otherwise. The dialog is modal, so `saved` has already been set by the Save handler
    /// when the method returns its completed task, and it is true only after a successful POST.
    /// </summary>
    private Task<bool> ShowTypeDialog(TicketTypeAdminRow? current, IReadOnlyList<FinanceSubjectOption> subjects, IReadOnlyList<ManagedRole> roles, IWin32Window owner)
    {
        using var dialog = new Form
        {
            Text = current is null ? "новый тип работы" : "Редактировать тип работы", StartPosition = FormStartPosition.CenterParent, Size = new Size(570, 670), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Five fixed 43-pixel rows hold the name, subject, role, duration and cost. The sixth row
        // takes the remaining height for the scrollable list of completion fields.
        for (int row = 0; row < 5; row++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var name = new TextBox { Dock = DockStyle.Fill, Text = current?.Name ?? string.Empty };
        var subject = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = subjects.ToList(), DisplayMember = "Name", ValueMember = "Id" };
        var role = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = roles.ToList(), DisplayMember = "Name", ValueMember = "Id" };
        // A stored duration is used only when it is above zero, and otherwise the default is 3
        // days. The control also limits the value to the range 1 to 365.
        var days = new NumericUpDown { Dock = DockStyle.Left, Minimum = 1, Maximum = 365, Value = current?.DefaultDuration is > 0 and var duration ? duration : 3 };
        var cost = new NumericUpDown { Dock = DockStyle.Left, Minimum = 0, Maximum = 100000000, DecimalPlaces = 2, Increment = 10, Value = current?.CostPrice ?? 0 };
        if (current is not null)
        {
            // The existing subject and role are preselected by matching their `Id` against the
            // combo's `ValueMember`.
            subject.SelectedValue = current.SubjectId;
            role.SelectedValue = current.RoleId;
        }
        layout.Controls.Add(new Label { Text = "Наименование типа", AutoSize = true }, 0, 0);
        layout.Controls.Add(name, 1, 0);
        layout.Controls.Add(new Label { Text = "Финансовый предмет", AutoSize = true }, 0, 1);
        layout.Controls.Add(subject, 1, 1);
        layout.Controls.Add(new Label { Text = "Должность исполнителя", AutoSize = true }, 0, 2);
        layout.Controls.Add(role, 1, 2);
        layout.Controls.Add(new Label { Text = "срок выполнения по умолчанию, дни", AutoSize = true }, 0, 3);
        layout.Controls.Add(days, 1, 3);
        layout.Controls.Add(new Label { Text = "Себестоимость", AutoSize = true }, 0, 4);
        layout.Controls.Add(cost, 1, 4);
        var fieldsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // Each pair maps a field type code, sent to the server as `type`, to the title shown on
        // its checkbox and sent as `title`.
        var options = new (string Type, string Title)[]
        {
            ("Text", "Текстовая строка"), ("TextArea", "Многострочный текст"), ("Number", "Число"), ("Money", "сумма"), ("Date", "Дата"), ("Time", "Время"), ("Select", "Один из вариантов"),
            ("Radio", "Выбор одного варианта"), ("Checkbox", "Отдельный флажок"), ("CheckboxGroup", "нескольких вариантов"), ("File", "Один или несколько файлов")
        };
        var selectedFields = new List<(string Type, string Title, CheckBox Enabled, CheckBox Required, TextBox? Choices)>();
        foreach (var option in options)
        {
            // A field row starts checked when the type being edited already has a completion field
            // with the same type code. Its `Required` and `Options` values then prefill the row.
            var existing = current?.CompletionFields.FirstOrDefault(field => field.Type == option.Type);
            // For these four types the second checkbox reads "Минимально" and always starts
            // unchecked and disabled, so their `required` flag is always sent as false.
            bool optionalNumber = option.Type is "Number" or "Money" or "Select" or "CheckboxGroup";
            // Only Time and Checkbox rows get an extra text box for options. Their row is 63
            // pixels tall instead of 29 to make room for it.
            bool hasChoices = option.Type is "Time" or "Checkbox";
            var fieldRow = new FlowLayoutPanel { Width = 375, Height = hasChoices ? 63 : 29, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
            var rowPanel = new FlowLayoutPanel { Width = 370, Height = 29, Margin = Padding.Empty };
            var enabled = new CheckBox { Text = option.Title, Checked = existing is not null, Width = 260, AutoSize = false };
            var required = new CheckBox { Text = optionalNumber ? "Минимально" : "Обязательное", Checked = !optionalNumber && (existing?.Required ?? false), Enabled = enabled.Checked && !optionalNumber, AutoSize = true };
            // The required checkbox can be edited only while its field is enabled, and never for
            // the four types above.
            enabled.CheckedChanged += (_, _) => required.Enabled = enabled.Checked && !optionalNumber;
            rowPanel.Controls.AddRange([enabled, required]);
            fieldRow.Controls.Add(rowPanel);
            TextBox? choices = null;
            if (hasChoices)
            {
                var placeholder = option.Type == "Time" ? "Несколько вариантов нажатием Enter" : "Один вариант на строке";
                // Stored options appear one per line; otherwise the box is empty and shows the prompt text as a placeholder.
                choices = new TextBox { Width = 360, Height = 27, Text = existing?.Options.Count > 0 ? string.Join(Environment.NewLine, existing.Options) : string.Empty, PlaceholderText = placeholder, Enabled = enabled.Checked, Margin = new Padding(5, 2, 0, 0) };
                enabled.CheckedChanged += (_, _) => choices.Enabled = enabled.Checked;
                fieldRow.Controls.Add(choices);
            }
            fieldsPanel.Controls.Add(fieldRow);
            selectedFields.Add((option.Type, option.Title, enabled, required, choices));
        }
        // This handler is attached only for a new type. Each edit of the name sets the duration to
        // 5 when the name text occurs inside the fixed phrase, ignoring case, and sets it to 3
        // otherwise. Any duration picked by hand is overwritten by the next keystroke.
        if (current is null) name.TextChanged += (_, _) => days.Value = "отключение отравляющих веществ (ОВ), сжигание запасов ОВ".Contains(name.Text, StringComparison.OrdinalIgnoreCase) ? 5 : 3;
        layout.Controls.Add(new Label { Text = "доп. характристика", AutoSize = true }, 0, 5);
        layout.Controls.Add(fieldsPanel, 1, 5);
        var save = PrimaryBtn("Сохранение");
        var cancel = Btn("Отмена");
        cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        buttons.Controls.AddRange([cancel, save]);
        dialog.Controls.Add(layout);
        dialog.Controls.Add(buttons);
        dialog.CancelButton = cancel;
        dialog.AcceptButton = save;
        bool saved = false;
        save.Click += async (_, _) =>
        {
            save.Enabled = false;
            // Only checked fields are included in the JSON array. Each becomes an object with
            // `type`, `title`, `required` and `options`, and double quotes in titles and options
            // are backslash-escaped. Options are split on CR/LF, trimmed, and blank lines are
            // dropped. For example, the text "a", "", " b" gives `["a","b"]`. Rows without an
            // options box send `[]`.
            string fieldsJson = "[" + string.Join(",", selectedFields.Where(field => field.Enabled.Checked).Select(field => "{\"type\":\"" + field.Type + "\",\"title\":\"" + field.Title.Replace("\"", "\\\"") + "\",\"required\":" + (field.Required.Checked ? "true" : "false") + ",\"options\":[" + (field.Choices is null ? string.Empty : string.Join(",", field.Choices.Text.Split((char[])['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(option => "\"" + option.Replace("\"", "\\\"") + "\""))) + "]}")) + "]";
            // A `taskModelId` of 0 marks a new type. The cost is formatted with invariant culture
            // so the decimal separator is always a dot, and `isActive` is always sent as 1.
            using var content = new MultipartFormDataContent
            {
                { new StringContent(name.Text), "name" }, { new StringContent((current?.Id ?? 0).ToString()), "taskModelId" },
                { new StringContent(((FinanceSubjectOption)subject.SelectedItem!).Id.ToString()), "subjectId" }, { new StringContent(((ManagedRole)role.SelectedItem!).Id.ToString()), "roleId" },
                { new StringContent(((int)days.Value).ToString()), "defaultDuration" }, { new StringContent(cost.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), "costPrice" }, { new StringContent("1"), "isActive" }, { new StringContent(fieldsJson), "interfaceLayoutJson" }
            };
            try
            {
                using var response = await Http.PostAsync("/api/control/ticket-task-models", content);
                string text = await response.Content.ReadAsStringAsync();
                // A failed response shows the server's body, or the status code when the body is
                // blank. The dialog closes only on success, so a failure leaves it open for
                // another attempt.
                if (!response.IsSuccessStatusCode) await FormHost.FormAlertAsync(string.IsNullOrWhiteSpace(text) ? response.StatusCode.ToString() : text, true);
                save.Enabled = true;
                saved = response.IsSuccessStatusCode;
                if (saved) dialog.Close();
            }
            catch (Exception ex)
            {
                // Save is re-enabled so the user can retry after a network error.
                save.Enabled = true;
                await FormHost.FormAlertAsync(ex.Message, true);
            }
        };
        dialog.ShowDialog(owner);
        return Task.FromResult(saved);
    }
    private static Panel Card() => new CustomerRoundedPanel
    {
        CornerRadius = 16, Width = 255, Height = 190, BackColor = Color.White, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(10)
    };
    /// <summary>
    /// Keeps the splitter at `leftRatio` of the width and recomputes it whenever the control
    /// resizes or gets its window handle.
    /// </summary>
    private static void Ratio(SplitContainer split, double leftRatio, int collapseBelow)
    {
        split.SizeChanged += (_, _) => Set();
        split.HandleCreated += (_, _) => Set();
        void Set()
        {
            // A zero height means the control has not been laid out yet, so no distance is set.
            if (split.Height <= 0) return;
            int maxDistance = Math.Max(split.Panel1MinSize, split.Width - split.Panel2MinSize - split.SplitterWidth);
            // With Panel1MinSize 25, Panel2MinSize 25 and SplitterWidth 4, a width of 1000 and a
            // ratio of 0.3 give a distance of 300. If the width falls below `collapseBelow`, the
            // distance becomes the maximum, 971 at a width of 1000, which pushes panel 2 down to
            // its minimum.
            int distance = split.Width < collapseBelow ? maxDistance : (int)Math.Round(split.Width * leftRatio);
            distance = Math.Max(split.Panel1MinSize, Math.Min(maxDistance, distance));
            // The distance is clamped a final time so the splitter stays inside the control and
            // the panel minimum sizes are kept.
            split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(maxDistance, Math.Min(distance, split.Width - split.SplitterWidth)));
        }
    }
    private void SetupCategoryTable()
    {
        StyleDataGrid(_categoryGrid);
        _categoryGrid.AutoGenerateColumns = false;
        _categoryMode.DropDownStyle = ComboBoxStyle.DropDownList;
        // The order of these three titles fixes the mode indexes 0 to 2 that
        // `UpdateCategoryColumns` branches on. The titles are also matched against each row's
        // `Category`.
        _categoryMode.Items.AddRange(["По направлениям", "По заявителям", "По исполнителям"]);
        _categoryMode.SelectedIndex = 0;
        _categoryMode.SelectedIndexChanged += (_, _) => UpdateCategoryColumns();
    }
    private async Task LoadCategoryCompletionsAsync()
    {
        // The report is fetched only once: a grid that already has a data source is left as is.
        if (_categoryGrid.DataSource is not null) return;
        try
        {
            using var response = await Http.GetAsync("/api/control/ticket-task-models/completions");
            byte[] body = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode)
            {
                await FormHost.FormAlertAsync("Не удалось загрузить табличный отчет", true);
                // On an HTTP failure the method returns before `UpdateCategoryColumns`, so the
                // grid stays unbound and the next call tries again.
                return;
            }
            var json = TicketQueueViews.SeatJson(body);
            // The row array may be the root itself or sit under `items` or `value`. Anything else
            // falls through to `default`, whose kind is not Array, which gives an empty row list.
            var values = json.RootElement.ValueKind == JsonValueKind.Array ? json.RootElement : json.RootElement.TryGetProperty("items", out var items) ? items : json.RootElement.TryGetProperty("value", out var value) ? value : default;
            _categoryRows = values.ValueKind != JsonValueKind.Array ? [] : values.EnumerateArray().Select(value =>
            {
                // Reads the camelCase property first and then the same name with a capital first
                // letter. A value that is missing, not a number, or outside the Int32 range gives
                // 0.
                int Number(string name) => value.TryGetProperty(name, out var amount) && amount.ValueKind == JsonValueKind.Number && amount.TryGetInt32(out var number) ? number : value.TryGetProperty(Char.ToUpper(name[0]) + name[1..], out var upper) && upper.ValueKind == JsonValueKind.Number && upper.TryGetInt32(out var upperNumber) ? upperNumber : 0;
                // A string value is used as is and a null gives an empty string. Any other kind is
                // read through its "name" property.
                string Text(string name) => value.TryGetProperty(name, out var text) ? text.ValueKind == JsonValueKind.String ? text.GetString() ?? string.Empty : text.ValueKind == JsonValueKind.Null ? string.Empty : text.GetProperty("name").GetString() ?? string.Empty : value.TryGetProperty(Char.ToUpper(name[0]) + name[1..], out var upperText) ? upperText.ValueKind == JsonValueKind.String ? upperText.GetString() ?? string.Empty : upperText.ValueKind == JsonValueKind.Null ? string.Empty : upperText.GetProperty("name").GetString() ?? string.Empty : string.Empty;
                // When `name` or `type` is blank, the row falls back to `typeName`.
                return new CategoryTableRow(Number("typeId"), Number("subjectId"), Number("customerOrganizationId"), Number("processOrGroupId"), string.IsNullOrWhiteSpace(Text("name")) ? Text("typeName") : Text("name"), string.IsNullOrWhiteSpace(Text("type")) ? Text("typeName") : Text("type"), Text("direction"), Text("applicantName"), Text("executorName"), Number("takenPeriod"), Number("approvedTax"), Number("investigationCount"), Number("verdictCount"), Number("reviewCount"), Number("completedCount"), Number("investigationRejected"), Number("verdictRejected"));
            }).ToList();
        }
        catch (Exception ex) { await FormHost.FormAlertAsync(ex.Message); _categoryRows = []; }
        // This also runs after an exception, binding the grid to an empty list so the error state
        // shows as an empty table.
        UpdateCategoryColumns();
    }
    private void UpdateCategoryColumns()
    {
        _categoryGrid.Columns.Clear();
        int mode = _categoryMode.SelectedIndex;
        // Mode 0 has eight columns, mode 1 has seven and mode 2 has five. Each column binds by
        // position to a property named C1, C2 and so on of the bound row object.
        string[] headers = mode == 0 ? ["id", "Номер типа", "id", "Тип работы", "Наименование услуги", "Направление", "Заявитель", "Завершен"] : mode == 1 ? ["id", "Тип работы", "Заявитель", "Исполнитель", "Период выполнения", "Выполнено в срок", "Исполнение истекло"] : ["id", "Заявитель", "Тип работы", "Исполнитель", "Категория"];
        for (int i = 0; i < headers.Length; i++) _categoryGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = headers[i], DataPropertyName = "C" + (i + 1), MinimumWidth = 90, FillWeight = 100 });
        string category = mode == 0 ? "По направлениям" : mode == 1 ? "По заявителям" : "По исполнителям";
        // Only rows whose `Category` equals the selected mode title are shown. The ratio cells are
        // floored percentages: TakenPeriod 3 and TaskCount 1 give "3/1/75%", and ApprovedTax 2
        // with TaskCount 4 gives "2/4/50%". A zero denominator shows "0%" instead of dividing.
        _categoryGrid.DataSource = _categoryRows.Where(row => row.Category == category).Select(row => new CategoryTableValues(row.TypeId, row.SubjectId, row.CustomerOrganizationId, row.ProcessOrGroupId, row.Name, row.Type, row.Direction, row.ApplicantName, row.ExecutorName, $"{row.TakenPeriod}/{row.TaskCount}/{(row.TakenPeriod + row.TaskCount == 0 ? "0%" : Math.Floor((double)row.TakenPeriod / (row.TakenPeriod + row.TaskCount) * 100) + "%")}", $"{row.ApprovedTax}/{row.TaskCount}/{(row.TaskCount == 0 ? "0%" : Math.Floor((double)row.ApprovedTax / row.TaskCount * 100) + "%")}", $"{row.InvestigationCount}/{row.InvestigationRejected}/{row.InvestigationCount - row.InvestigationRejected}", $"{row.VerdictCount}/{row.VerdictRejected}/{row.VerdictCount - row.VerdictRejected}", row.ReviewCount, row.CompletedCount, row.CompletedCount - row.TakenPeriod, row.Status, row.Name, row.ExecutorName, row.OrderName, row.Direction, CompletionTime(row.ActualCompletionValue))).ToList();
        // The handler is removed before it is added again, so repeated mode changes never attach
        // it more than once.
        _categoryGrid.CellDoubleClick -= CategoryDoubleClick;
        _categoryGrid.CellDoubleClick += CategoryDoubleClick;
    }
    /// <summary>
    /// Header clicks have a negative row index and are ignored. The open call runs without being
    /// awaited.
    /// </summary>
    private void CategoryDoubleClick(object? sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && _categoryGrid.Rows[e.RowIndex].DataBoundItem is CategoryTableValues row) _ = OpenTicketAsync(row.TicketId); }

    /// <summary>
    /// Returns the first sub-ticket that has an actual completion time, formatted to the minute, or
    /// "-" when none has one.
    /// </summary>
    private static string CompletionTime(IEnumerable<TicketSubItem> subTickets) => subTickets.Select(x => x.ActualCompletionTime?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty).FirstOrDefault(x => x.Length > 0) ?? "-";

    private static string ContactText(TicketDetail? detail)
    {
        if (detail is null) return "-";
        if (!string.IsNullOrWhiteSpace(detail.ContactName) && !string.IsNullOrWhiteSpace(detail.Contact)) return detail.ContactName + ", " + detail.Contact;
        if (!string.IsNullOrWhiteSpace(detail.ContactName)) return detail.ContactName;
        if (!string.IsNullOrWhiteSpace(detail.Contact)) return detail.Contact;
        return "-";
    }

    /// <summary>
    /// Yields one row per sub-ticket, and nothing when the detail is null or has no sub-tickets.
    /// `passes` counts the fields whose type does not contain "file", ignoring case.
    /// </summary>
    private static IEnumerable<CategoryTableRow> CategoryRows((TicketListItem Item, TicketDetail Detail) value)
    {
        if (value.Detail is null || !value.Detail.SubTickets.Any()) yield break;
        foreach (var sub in value.Detail.SubTickets)
        {
            long passes = sub.Fields.Count(field => !field.Type.Contains("file", StringComparison.OrdinalIgnoreCase));
            yield return new CategoryTableRow(sub.TaskModelId, value.Item.SubjectId, value.Item.CustomerOrganizationId, value.Item.ProcessOrGroupId, sub.TaskModelName, value.Item.TaskTypeName, sub.Direction, value.Item.CustomerName, value.Item.HandlerNames, passes, sub.ReportedEstTime, 1, 0, 0, 0, sub.CompletedCount, 0, 0, value.Item.Status, sub.CategoryName, sub.OrderName, sub.OrderAddress, sub.Id, index: sub.CompletionIndex) ;
        }
    }
    private Control Paging()
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(6), BackColor = Color.White };
        _pageSize.DropDownStyle = ComboBoxStyle.DropDownList; _pageSize.Width = 72;
        _pageSize.Items.AddRange(new object[] { 10, 20, 50, 100 }); _pageSize.SelectedIndex = 0;
        // Changing the page size reloads the current view through `LoadDataAsync`.
        _pageSize.SelectedIndexChanged += async (_, _) => await LoadDataAsync();
        // The buttons only change `Page` before reloading, and the loaders use that new value.
        var next = Btn("Далее"); next.Click += async (_, _) => { Page++; await LoadDataAsync(); };
        var previous = Btn("Назад"); previous.Click += async (_, _) => { Page--; await LoadDataAsync(); };
        _pageSummary.AutoSize = true; _pageSummary.Padding = new Padding(8, 8, 8, 0);
        panel.Controls.AddRange([next, previous, _pageSize, _pageSummary]);
        return panel;
    }
    /// <summary>
    /// Falls back to 10 when nothing valid is selected.
    /// </summary>
    private int PageSize() => _pageSize.SelectedItem is int size ? size : 10;
    private void Report()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "заявка.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var lines = new System.Text.StringBuilder().AppendLine("Номер,Название,Организация,Услуга,Статус,Последний исполнитель,Создана");
        // Exports only the items currently in `_items`, that is the loaded page. Each value is
        // quoted through `Csv`, and the status code is converted to its display text by `Status`.
        foreach (var x in _items) lines.AppendLine(string.Join(',', new[] { x.Id.ToString(), x.Title, x.CustomerName, x.SubjectName, Status(x.Status), x.HandlerNames, x.CreatedAt }.Select(Csv)));
        File.WriteAllText(dialog.FileName, "\uFEFF" + lines, System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// Wraps the value in quotes and doubles any inner quotes, so `a"b` becomes `"a""b"`.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// The account checks run in order: browser account, then executor, then customer. Only an
    /// account that is none of these reaches the status filter, and a blank filter shows the status
    /// overview instead of the ticket list.
    /// </summary>
    public Task LoadDataAsync(Func<Task>? detailOpened = null) => IsBrowserAccount ? LoadCustomerApprovalsAsync(detailOpened) : IsExecutor ? LoadSeatAsync(detailOpened) : IsCustomer ? LoadCustomerOrdersAsync(detailOpened) : string.IsNullOrWhiteSpace(_statusFilter.Text) ? LoadStatusCountsAsync() : LoadListAsync(null, detailOpened);
    /// <summary>
    /// Builds the overview in memory from the fixed status names without any request, hiding the
    /// toolbar, table, queue and desk controls first.
    /// </summary>
    private async Task LoadStatusCountsAsync()
    {
        ShowList();
        _queue.Visible = false;
        _table.Visible = false;
        _toolbar.Visible = false;
        _deskSource.Visible = false;
        _deskRegistration.Visible = false;
        _projectSubjects.Visible = false;
        _projectSubjectTitle.Visible = false;
        RemoveExecutorControls();
        string[] names = ["Зарегистрирована", "Принята до исполнения", "Исполняется", "На проверке", "Отменена", "Принята", "Отклонена", "Закрыта"];
        string[] directions = ["-", "перезвонить", "перезвонить", "взять в работу", "-", "-", "перезвонить", "перезвонить"];
        // Eight items are created, one per status name, and the index `i` sets each one's status
        // and which placeholder texts it gets. The list is then reversed so the last status comes
        // first.
        _items = [.. names.Select((x, i) => new TicketListItem(0, "0", x, i < 3 ? string.Empty : x is "Принята до исполнения" or "Отменена" or "Принята" or "Отклонена" or "Закрыта" ? Sample("защиты информации-ЧС") : x == "На проверке" ? "апм" : Sample("разава"), i is < 3 or 4 ? "-" : Sample("завершения исполнения"), i is 0 or 1 or 4 ? string.Empty : Sample("вход в помог"), i < 2 ? "-" : Sample("технический"), "2026-09-14 10:5" + i, i, null, null, null, string.Empty, i < 3 ? string.Empty : Sample("дежурациия"), i > 2 ? "-" : Sample("требуется составить заявку на передачу информации в автомате"), string.Empty, "-", 0, "-", "0 0 0", x, directions[i] == "-" ? "Комментарий: хрень какая то произошла連" : string.Empty, directions[i])).Reverse()];
        PageSummary($"Страница {Page} из 1, всего {_items.Count}");
        await Task.CompletedTask;
    }
    private void ShowList()
    {
        _detailView.Visible = false;
        _listView.Visible = true;
    }
    private Control Card(TicketListItem item)
    {
        // The item is kept in `Tag`. `ChangeStatusAsync` later finds the selected card by
        // comparing this `Tag` object by reference.
        var card = new Panel { Width = 300, Height = 156, Margin = new Padding(6), Padding = new Padding(12), BackColor = Color.White, Cursor = Cursors.Hand, Tag = item };
        card.Paint += (_, e) => e.Graphics.DrawRectangle(Pens.Gainsboro, new Rectangle(0, 0, card.Width - 1, card.Height - 1));
        card.Controls.Add(new Label { Text = $"id {item.Id} {Status(item.Status)}", AutoSize = true, ForeColor = Color.FromArgb(47, 115, 246), Location = new Point(10, 10) });
        card.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(item.OrderName) ? item.Title : item.OrderName, AutoEllipsis = true, Width = 260, Height = 24, Font = new Font(App.UiFont, 10, FontStyle.Bold), Location = new Point(10, 38) });
        card.Controls.Add(new Label { Text = $"{item.CustomerName}, {item.SubjectName}{Environment.NewLine}{item.HandlerNames}{Environment.NewLine}{item.CreatedAt}", AutoSize = true, ForeColor = Color.FromArgb(151, 160, 174), Location = new Point(10, 68) });
        card.Click += async (_, _) => await OpenTicketAsync(item.Id);
        EventHandler childClick = async (_, _) => await OpenTicketAsync(item.Id);
        // The labels cover most of the card, so they get the same click handler to open the
        // ticket.
        foreach (Control child in card.Controls) child.Click += childClick;
        return card;
    }
    private async Task ChangeStatusAsync(bool approve) => await ChangeStatusAsync(approve ? "Accepted" : "Rejected");

    private async Task ChangeStatusAsync(string status)
    {
        // Works only on a card whose `Tag` is the very same object as `_selected`. If no card
        // matches, nothing is sent.
        var item = _panel.Controls.OfType<Panel>().FirstOrDefault(x => ReferenceEquals(x.Tag, _selected));
        if (item?.Tag is not TicketListItem ticket) return;
        int attempt = 0;
        while (true)
        {
            try
            {
                // The body always carries the trimmed text of the reject reason box as `comment`,
                // whatever the action is.
                var commentText = "{\"comment\":\"" + Json((_rejectReason.Text ?? string.Empty).Trim()) + "\"}";
                using var content = new StringContent(commentText, System.Text.Encoding.UTF8, "application/json");
                // Rejected, Closed, Canceled and Accepted map to fixed endpoint names. Any other
                // status is looked up in `Actions` to get its endpoint segment.
                var path = status == "Rejected" ? $"/api/control/tickets/{ticket.Id}/reject" :
                    status == "Closed" ? $"/api/control/tickets/{ticket.Id}/close" :
                    status == "Canceled" ? $"/api/control/tickets/{ticket.Id}/cancel" :
                    status == "Accepted" ? $"/api/control/tickets/{ticket.Id}/approve" : $"/api/control/tickets/{ticket.Id}/{Actions[status]}";
                using var response = await Http.PostAsync(path, content);
                var body = await response.Content.ReadAsStringAsync();
                // Only a failure raises an alert. After every response, successful or not, the
                // view switches back to the list, reloads it and leaves the loop.
                if (!response.IsSuccessStatusCode) await FormHost.FormAlertAsync(string.IsNullOrWhiteSpace(body) ? response.StatusCode.ToString() : body); ShowList(); await LoadListAsync(); return;
            }
            catch (AuthenticationException) { if (++attempt > 1) throw; Http.Dispose(); Http = new(CreateHandler()); await LoadConfiguredPortConnectionCore(); }
        }
    }
    private async Task CancelAsync()
    {
        if (_selected is null) return;
        int attempt = 0;
        while (true)
        {
            try
            {
                // The cancel request sends no body and uses the same endpoint that
                // `ChangeStatusAsync` builds for "Canceled".
                using var response = await Http.PostAsync($"/api/control/tickets/{_selected.Id}/cancel", null);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) await FormHost.FormAlertAsync(string.IsNullOrWhiteSpace(body) ? response.StatusCode.ToString() : body); ShowList(); await LoadListAsync(); return;
            }
            catch (AuthenticationException) { if (++attempt > 1) throw; Http.Dispose(); Http = new(CreateHandler()); await LoadConfiguredPortConnectionCore(); }
        }
    }
}
