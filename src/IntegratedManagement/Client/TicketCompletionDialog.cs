/*
 * Collects the completion details for a task before it is marked done: a required description, the
 * configured fields, trademark classes with a number for each class, and attached files. The
 * constructor turns each configured field into a date picker, class picker, combo box or text box,
 * chosen by the field's key, and files it in the matching typed list. After the dialog closes,
 * Values, TrademarkItems and Files read those lists back out. The class-number panel is rebuilt
 * whenever the class selection changes, and _classNumberValues keeps typed numbers across
 * rebuilds. The Save button runs its checks in a fixed order and sets DialogResult.OK only after
 * all of them pass.
 */
using System.Globalization;

namespace IntegratedManagement.Client;

internal sealed class TicketCompletionDialog : Form
{
    private readonly TextBox _description = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill
    };
    /// <summary>
    /// Text-box fields paired with their configuration; Values reads them and the Save handler
    /// validates them.
    /// </summary>
    private readonly List<(TicketCompletionField Field, TextBox Input)> _inputs = [];
    /// <summary>
    /// Combo boxes, created only for the two reference fields and only when those fields have
    /// options.
    /// </summary>
    private readonly List<(TicketCompletionField Field, ComboBox Input)> _choiceInputs = [];
    /// <summary>
    /// Date pickers, created only for the filing-date field; an unchecked picker means no value.
    /// </summary>
    private readonly List<(TicketCompletionField Field, DateTimePicker Input)> _dateInputs = [];
    /// <summary>
    /// Null unless the configuration contains the trademark class field; Values, TrademarkItems and
    /// validation all branch on this.
    /// </summary>
    private TrademarkClassPicker? _trademarkClasses;
    /// <summary>
    /// The live number box for each currently selected class, keyed by class;
    /// RefreshClassNumberInputs rebuilds it.
    /// </summary>
    private readonly Dictionary<int, TextBox> _classNumberInputs = [];
    /// <summary>
    /// The last text typed for each class, kept after a class is deselected so reselecting it
    /// restores the number.
    /// </summary>
    private readonly Dictionary<int, string> _classNumberValues = [];
    private TableLayoutPanel? _classNumberPanel;
    /// <summary>
    /// The body row that holds the class-number panel; its height is reset to fit one 42 px line
    /// per selected class.
    /// </summary>
    private RowStyle? _classNumberRow;
    /// <summary>
    /// The body row that holds the file cards; ResizeFilePanel grows it with the number of files.
    /// </summary>
    private RowStyle? _fileRow;
    private readonly FlowLayoutPanel _fileCards = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        WrapContents = true,
        Padding = new Padding(4)
    };
    /// <summary>
    /// Attached paths in the order added; the attach handler skips duplicates, comparing paths
    /// case-insensitively.
    /// </summary>
    private readonly List<string> _selectedFiles = [];
    private readonly IReadOnlyList<TicketCompletionField> _configured;

    public string Description => _description.Text.Trim();
    public Dictionary<string, string> Values
    {
        get
        {
            // Text boxes fill the dictionary first with ordinal keys; the loops below then add or
            // overwrite keys for combos, dates and classes.
            var values = _inputs.ToDictionary(x => x.Field.Key, x => x.Input.Text.Trim(), StringComparer.Ordinal);
            foreach (var item in _choiceInputs)
                values[item.Field.Key] = item.Input.SelectedItem?.ToString() ?? string.Empty;
            foreach (var item in _dateInputs)
                values[item.Field.Key] = item.Input.Checked ? item.Input.Value.ToString(Activitate.DateFormat, CultureInfo.InvariantCulture) : string.Empty;
            if (_trademarkClasses is not null)
                values[Activitate.TrademarkClassField] = _trademarkClasses.SelectedClasses.Count == 0 ? string.Empty : _trademarkClasses.SelectedClasses[0].ToString();
            if (_classNumberPanel is not null)
            {
                // No text box exists for either class-number key when the picker is present (the
                // constructor skips them), so both keys receive the first class's per-class
                // number.
                var number = TrademarkClasses.Count == 0 ? string.Empty : TrademarkClassNumber(TrademarkClasses[0]);
                foreach (var configured in _configured.Where(item => item.Key is Activitate.TrademarkClassNumberField or Activitate.TrademarkNiceClassField))
                    values[configured.Key] = number;
            }
            return values;
        }
    }
    /// <summary>
    /// Empty when no class picker was built, which makes the class checks and TrademarkItems treat
    /// classes as absent.
    /// </summary>
    public IReadOnlyList<int> TrademarkClasses => _trademarkClasses?.SelectedClasses ?? [];

    public List<TicketTrademarkItem>? TrademarkItems
    {
        get
        {
            // Null when the name is blank or no class is selected; otherwise one item per class.
            // For example, classes 9 and 35 with number boxes holding 1 and 2 give two items,
            // ("9", "1") and ("35", "2"). Without the panel, each item uses the Nice class value,
            // falling back to the class number value.
            var values = Values;
            var name = values.GetValueOrDefault(Activitate.TrademarkNameField) ?? string.Empty;
            return string.IsNullOrWhiteSpace(name) || TrademarkClasses.Count == 0
                ? null
                : TrademarkClasses.Select(category => new TicketTrademarkItem(
                    name,
                    category.ToString(),
                    _classNumberPanel is null
                        ? values.GetValueOrDefault(Activitate.TrademarkNiceClassField, values.GetValueOrDefault(Activitate.TrademarkClassNumberField, string.Empty))
                        : TrademarkClassNumber(category))).ToList();
        }
    }
    public List<string> Files
    {
        get
        {
            // Returns a copy so callers cannot change the dialog's list.
            var snapshot = _selectedFiles;
            var values = new List<string>(snapshot.Count);
            values.AddRange(snapshot);
            return values;
        }
    }

    public TicketCompletionDialog(IReadOnlyList<TicketCompletionField> configured)
    {
        _configured = configured;
        Text = "Completare task bifat";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(850, 550);
        MinimumSize = new Size(650, 500);
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 2,
            Padding = new Padding(20)
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // The description always comes first and gets a taller row because it is multiline.
        AddRow("Descriere finalizare *", _description, 90);
        foreach (var field in configured)
        {
            if (field.Key == Activitate.TrademarkFilingDateField)
            {
                // The check box lets the user leave the date empty; the picker starts on today's
                // date.
                var date = new DateTimePicker
                {
                    Dock = DockStyle.Top,
                    Margin = new Padding(0, 5, 0, 0),
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = Activitate.DateFormat,
                    ShowCheckBox = true,
                    Value = DateTime.Today,
                    Height = 30
                };
                AddRow(field.Label + (field.Required ? " *" : string.Empty), date, 42);
                // Starts checked, so Values reports today's date unless the user clears it.
                date.Checked = true;
                _dateInputs.Add((field, date));
                continue;
            }
            if (field.Key == Activitate.TrademarkClassField)
            {
                _trademarkClasses = new TrademarkClassPicker { Dock = DockStyle.Top, Margin = new Padding(0, 5, 0, 0) };
                AddRow(field.Label + (field.Required ? " *" : string.Empty), _trademarkClasses, 42);
                _classNumberPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
                _classNumberPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
                _classNumberPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                _classNumberRow = AddRow("Numere clase", _classNumberPanel, 42);
                // Subscribing before the first refresh keeps the number boxes in step with every
                // later change in the selection; the first call shows the placeholder.
                _trademarkClasses.SelectedClassesChanged += (_, _) => RefreshClassNumberInputs();
                RefreshClassNumberInputs();
            }
            else if (configured.Any(x => x.Key == Activitate.TrademarkClassField) && field.Key is Activitate.TrademarkClassNumberField or Activitate.TrademarkNiceClassField)
            {
                continue;
            }
            else if (field.Key is Activitate.TrademarkReferenceNumberField or Activitate.TrademarkClientReferenceField && field.Options.Count > 0)
            {
                var combo = new ComboBox
                {
                    Dock = DockStyle.Top,
                    Margin = new Padding(0, 5, 0, 0),
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 30
                };
                combo.Items.AddRange([.. field.Options.Cast<object>()]);
                AddRow(field.Label + (field.Required ? " *" : string.Empty), combo, 42);
                _choiceInputs.Add((field, combo));
            }
            else
            {
            var input = new TextBox { Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 0), MaxLength = 255 };
            // Middle dots are stripped from the filing number as it is typed or pasted.
            if (field.Key == Activitate.TrademarkFilingNumberField)
                input.TextChanged += (_, _) => RemoveMiddleDots(input);
            AddRow(field.Label + (field.Required ? " *" : string.Empty), input, 42);
            _inputs.Add((field, input));
            }
        }
        var filePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        filePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        filePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var attach = ReferenceUi.Button("+ Atașează fișier", false, 155);
        attach.Click += (_, _) =>
        {
            // The user may pick several files at once; the filter limits picking to PDF, Word and
            // common image types.
            using var dialog = new OpenFileDialog { Multiselect = true, Filter = "Documente sau imagini (*.pdf;*.doc;*.docx;*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.pdf;*.doc;*.docx;*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            foreach (var file in dialog.FileNames)
            {
                if (!_selectedFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                    _selectedFiles.Add(file);
            }
            RefreshFiles();
        };
        filePanel.Controls.Add(attach, 0, 0);
        filePanel.Controls.Add(_fileCards, 0, 1);
        _fileRow = AddRow("Fișiere completare", filePanel, 140);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var complete = new Button { Text = "Salvează & Finalizează", Width = 100, Height = 32 };
        var cancel = new Button { Text = "Anulează", Width = 80, Height = 32, DialogResult = DialogResult.Cancel };
        // Checks run in order: description, required classes, required text, required choices,
        // required dates, digits in class numbers, digits and letters in specific fields, then
        // files on disk. The first failure shows a message, focuses the control and leaves the
        // dialog open.
        complete.Click += (_, _) =>
        {
            if (Description.Length == 0)
            {
                MessageBox.Show(this, "Descrierea este obligatorie.");
                return;
            }
            if (configured.Any(x => x.Key == Activitate.TrademarkClassField && x.Required) && TrademarkClasses.Count == 0)
            {
                MessageBox.Show(this, "Selectați cel puțin o clasă de produse/servicii.");
                _trademarkClasses?.Focus();
                return;
            }
            var missingInput = _inputs.FirstOrDefault(x => x.Field.Required && string.IsNullOrWhiteSpace(x.Input.Text));
            if (missingInput.Field is not null)
            {
                MessageBox.Show(this, "Câmpul '" + missingInput.Field.Label + "' este obligatoriu.");
                missingInput.Input.Focus();
                return;
            }
            var missingChoice = _choiceInputs.FirstOrDefault(x => x.Field.Required && x.Input.SelectedIndex < 0);
            if (missingChoice.Field is not null)
            {
                MessageBox.Show(this, "Câmpul '" + missingChoice.Field.Label + "' este obligatoriu.");
                missingChoice.Input.Focus();
                return;
            }
            var missingDate = _dateInputs.FirstOrDefault(x => x.Field.Required && !x.Input.Checked);
            if (missingDate.Field is not null)
            {
                MessageBox.Show(this, "Câmpul '" + missingDate.Field.Label + "' este obligatoriu.");
                missingDate.Input.Focus();
                return;
            }
            // IsTextNumber accepts an empty string, so a class number may be left blank; only
            // non-digit characters are rejected.
            foreach (var number in _classNumberInputs)
            {
                var value = number.Value.Text.Trim();
                if (!IsTextNumber(value))
                {
                    MessageBox.Show(this, $"Nr. clasa {number.Key} poate conține doar cifre.");
                    number.Value.Focus();
                    return;
                }
            }
            foreach (var item in _inputs)
            {
                var field = item.Field;
                var input = item.Input;
                var value = input.Text.Trim();
                if (field.Key is (Activitate.TrademarkNiceClassField or Activitate.TrademarkClassNumberField or
                    Activitate.TrademarkFilingNumberField) && !IsTextNumber(value))
                {
                    MessageBox.Show(this, field.Label + " poate conține doar cifre.");
                    input.Focus();
                    return;
                }
                if (field.Key == Activitate.TrademarkReferenceField && !TextLettersOrNumbers(value))
                {
                    MessageBox.Show(this, "Referința poate conține doar litere și cifre.");
                    input.Focus();
                    return;
                }
            }
            // Files are checked again at submit because a path may have been moved or deleted
            // since it was attached.
            var missingFile = _selectedFiles.FirstOrDefault(file => !File.Exists(file));
            if (missingFile is not null)
            {
                MessageBox.Show(this, "Fișierul nu mai este disponibil: " + Path.GetFileName(missingFile));
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        footer.Controls.AddRange([complete, cancel]);
        Controls.Add(body);
        Controls.Add(footer);
        CancelButton = cancel;
        // Rendering the files on Shown means the form's handle exists, so ResizeFilePanel can also
        // adjust the form height.
        Shown += (_, _) => RefreshFiles();

        // Appends a row by bumping RowCount and returns its style so callers can change the row
        // height later.
        RowStyle AddRow(string label, Control control, int height)
        {
            var row = body.RowCount++;
            var rowStyle = new RowStyle(SizeType.Absolute, height);
            body.RowStyles.Add(rowStyle);
            body.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = ReferenceUi.Font(8) }, 0, row);
            body.Controls.Add(control, 1, row);
            return rowStyle;
        }
    }

    /// <summary>
    /// Prefers the live text box and falls back to the remembered text when the class has no box.
    /// </summary>
    private string TrademarkClassNumber(int category)
    {
        if (_classNumberInputs.TryGetValue(category, out var input))
            return input.Text.Trim();
        return _classNumberValues.GetValueOrDefault(category, string.Empty).Trim();
    }

    /// <summary>
    /// Accepts only ASCII digits; an empty string passes because All is true on an empty sequence.
    /// </summary>
    private static bool IsTextNumber(string value) =>
        value.All(ch => ch >= '0' && ch <= '9');

    /// <summary>
    /// Accepts only ASCII letters and digits, so letters with diacritics are rejected; an empty
    /// string passes.
    /// </summary>
    private static bool TextLettersOrNumbers(string value) =>
        value.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9');

    private static void RemoveMiddleDots(TextBox input)
    {
        var text = input.Text;
        var cleaned = text.Replace("·", string.Empty);
        // Returning when nothing changed also ends the second TextChanged event raised by setting
        // Text below.
        if (cleaned == text)
            return;
        var caret = input.SelectionStart;
        input.Text = cleaned;
        // The caret moves back by the number of dots that stood before it. For example, in
        // "12·3·4" with the caret at 4 (after "3"), one dot precedes it, so the caret goes to 3 in
        // "1234", still after "3".
        input.SelectionStart = Math.Min(cleaned.Length, caret - text[..Math.Min(caret, text.Length)].Count(ch => ch == '·'));
    }

    private void RefreshClassNumberInputs()
    {
        if (_classNumberPanel is null || _classNumberRow is null)
            return;
        // Saves the typed text before the boxes are disposed so it survives the rebuild.
        foreach (var entry in _classNumberInputs)
            _classNumberValues[entry.Key] = entry.Value.Text;
        _classNumberInputs.Clear();
        // Copies the controls to an array first, because disposing a control removes it from the
        // collection being looped over.
        foreach (var control in _classNumberPanel.Controls.Cast<Control>().ToArray())
            control.Dispose();
        _classNumberPanel.Controls.Clear();
        _classNumberPanel.RowStyles.Clear();
        _classNumberPanel.RowCount = 0;
        var categories = TrademarkClasses;
        // With no class selected, a single placeholder line keeps the row from collapsing.
        if (categories.Count == 0)
        {
            _classNumberPanel.RowCount = 1;
            _classNumberPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            _classNumberPanel.Controls.Add(new Label
            {
                Text = "Selectați o clasă",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = ReferenceUi.Muted
            }, 0, 0);
        }
        foreach (var category in categories)
        {
            var row = _classNumberPanel.RowCount++;
            _classNumberPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            _classNumberPanel.Controls.Add(new Label
            {
                Text = $@"Nr. clasa {category}:",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = ReferenceUi.Font(9)
            }, 0, row);
            var input = new TextBox { Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 0), MaxLength = 255, Text = _classNumberValues.GetValueOrDefault(category, string.Empty) };
            // Each keystroke updates the remembered value, so it is current even if the class is
            // deselected later.
            input.TextChanged += (_, _) => _classNumberValues[category] = input.Text;
            _classNumberPanel.Controls.Add(input, 1, row);
            _classNumberInputs[category] = input;
        }
        // One 42 px line per class, at least one; three classes give 126 px.
        _classNumberRow.Height = Math.Max(42, categories.Count * 42);
    }

    private void RefreshFiles()
    {
        // Every card is rebuilt from _selectedFiles, so adding or removing a file always redraws
        // the whole list.
        foreach (var control in _fileCards.Controls.Cast<Control>().ToArray())
            control.Dispose();
        _fileCards.Controls.Clear();
        if (_selectedFiles.Count == 0)
        {
            _fileCards.Controls.Add(new Label { Text = "Nu este atașat niciun fișier.", AutoSize = true, Font = ReferenceUi.Font(9), ForeColor = ReferenceUi.Muted, Margin = new Padding(8, 14, 0, 0) });
            ResizeFilePanel();
            return;
        }
        foreach (var file in _selectedFiles)
            AddFileCard(file);
        ResizeFilePanel();
    }

    private void ResizeFilePanel()
    {
        if (_fileRow is null)
            return;
        // Cards are 190 px wide plus margins, so one column takes about 198 px. For example, a 600
        // px panel gives cardWidth 588 and 2 columns; 5 files need 3 rows, so the row is 42 + 3 ×
        // 133 = 441 px. The form then grows to 550 + 301 = 851 px, capped at the screen's working
        // area minus 30.
        var cardWidth = Math.Max(190, _fileCards.ClientSize.Width - 12);
        var columns = Math.Max(1, cardWidth / 198);
        var rows = Math.Max(1, (int)Math.Ceiling(_selectedFiles.Count / (double)columns));
        var height = Math.Max(140, 42 + rows * 133);
        _fileRow.Height = height;
        // Setting the form height is skipped until the handle exists; the Shown handler runs this
        // again once it does.
        if (IsHandleCreated)
            Height = Math.Min(Screen.FromControl(this).WorkingArea.Height - 30, 550 + height - 140);
    }

    private void AddFileCard(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // PDFs and images get an inline thumbnail; Word and TIFF files can be opened in the
        // preview window but show only their extension on the card.
        var inlinePreview = extension is ".pdf" or ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";
        var previewable = inlinePreview || extension is ".doc" or ".docx" or ".tif" or ".tiff";
        var card = new Panel { Size = new Size(190, 125), Margin = new Padding(4), BackColor = Color.FromArgb(248, 250, 253) };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(222, 228, 236));
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        if (inlinePreview)
        {
            var thumbnail = new InventoryAttachmentPreview { Location = new Point(10, 12), Width = 82 };
            thumbnail.ShowFiles([path]);
            card.Controls.Add(thumbnail);
        }
        else
            card.Controls.Add(new Label { Text = extension.TrimStart('.').ToUpperInvariant(), Location = new Point(10, 18), Size = new Size(78, 55), TextAlign = ContentAlignment.MiddleCenter, Font = ReferenceUi.Font(11, true), ForeColor = Color.FromArgb(70, 113, 180) });
        var name = new LinkLabel
        {
            Text = Path.GetFileName(path),
            Location = new Point(98, 14),
            Size = new Size(84, 67),
            AutoEllipsis = true,
            LinkColor = ReferenceUi.Ink,
            Font = ReferenceUi.Font(9),
            Tag = path
        };
        // The file name and the preview button act the same way: a preview when the file is
        // previewable, otherwise a save-as.
        name.LinkClicked += async (_, _) => await OpenFileAsync(path, previewable);
        card.Controls.Add(name);
        var preview = ReferenceUi.Button(previewable ? "Vizualizare" : "Deschide", false, 54);
        preview.Location = new Point(8, 88);
        preview.Click += async (_, _) => await OpenFileAsync(path, previewable);
        card.Controls.Add(preview);
        var save = ReferenceUi.Button("Salvează", false, 54);
        save.Location = new Point(68, 88);
        save.Click += (_, _) => SaveFile(path);
        card.Controls.Add(save);
        var remove = ReferenceUi.Button("Șterge", false, 54);
        remove.Location = new Point(128, 88);
        remove.Click += (_, _) =>
        {
            // Removing uses the exact path stored for this card, then redraws all cards.
            _selectedFiles.Remove(path);
            RefreshFiles();
        };
        card.Controls.Add(remove);
        _fileCards.Controls.Add(card);
    }

    private async Task OpenFileAsync(string path, bool previewable)
    {
        // The file may have gone since it was attached, so existence is checked before any action.
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Fișierul atașat nu mai este disponibil.", "Completare task");
            return;
        }
        if (!previewable)
        {
            // Files that cannot be previewed are offered through the save dialog instead.
            SaveFile(path);
            return;
        }
        try
        {
            await TicketCompletionFilePreview.ShowAsync(this, path);
        }
        catch (Exception ex)
        {
            // A preview failure is shown to the user and not rethrown, so the dialog stays open.
            MainForm.ShowError("Nu s-a putut previzualiza fișierul atașat", ex.Message);
        }
    }

    private void SaveFile(string path)
    {
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Fișierul atașat nu mai este disponibil.", "Completare task");
            return;
        }
        using var dialog = new SaveFileDialog { FileName = Path.GetFileName(path), Filter = "Toate fișierele (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // Copying is skipped when the target resolves to the same full path (compared
            // case-insensitively); any other existing target is overwritten.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, dialog.FileName, true);
        }
        catch (Exception ex)
        {
            MainForm.ShowError("Nu s-a putut salva fișierul atașat", ex.Message);
        }
    }
}
