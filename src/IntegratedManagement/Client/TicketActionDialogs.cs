/*
 * Provides a ticket split dialog that keeps a list of text boxes, one per new entry, and rebuilds
 * its scrolling panel from that list whenever an entry is added or removed. RenderInputs is the
 * only place rows are laid out, so AddInput and the remove buttons both end by calling it. On
 * save, each box becomes one name: trimmed text, or a numbered default built from the base name
 * when the box is blank. A second dialog for classification is declared alongside it.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketSplitDialog : TicketModalDialog
{
    private readonly string _baseName;
    private readonly List<TextBox> _inputs;
    private readonly Panel _items;
    private readonly Button _add;
    private readonly Func<IReadOnlyList<string>, Task> _save;

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, else the value of
    /// baa.dvb.fH(); for example (null, "  ", " A ") gives "A".
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? baa.dvb.fH();
    }

    private void AddInput(string text)
    {
        _inputs.Add(new TextBox
        {
            Text = text,
            Multiline = true,
            MaxLength = 500,
            BorderStyle = BorderStyle.None,
            Font = ReferenceUi.Font(10f, false),
            BackColor = Color.White,
            ScrollBars = ScrollBars.None
        });
    }

    private void RenderInputs()
    {
        _items.SuspendLayout();
        foreach (TextBox input in _inputs)
        {
            // Text boxes are detached before the old rows are disposed, because disposing a
            // container also disposes its children and these boxes are reused in the new rows.
            input.Parent?.Controls.Remove(input);
        }
        foreach (Control control in _items.Controls.Cast<Control>().ToArray())
        {
            control.Dispose();
        }
        // Scroll is reset so the index * 136 locations below land where intended rather than
        // offset by the current scroll.
        _items.AutoScrollPosition = System.Drawing.Point.Empty;

        for (var index = 0; index < _inputs.Count; index++)
        {
            var input = _inputs[index];
            var number = index + 1;
            // All other widths follow from this one: at 588 the border is 450 wide and the text
            // box 434.
            var width = _inputs.Count > 2 ? 571 : 588;
            var row = new CustomerRoundedPanel
            {
                CornerRadius = 10,
                Location = new System.Drawing.Point(16, index * 136),
                Size = new System.Drawing.Size(width, 124),
                BackColor = Color.FromArgb(249, 249, 250)
            };
            var title = ReferenceUi.Text(baa.dvb.BDc() + number, 10f, true, ReferenceUi.Ink);
            title.Location = new System.Drawing.Point(12, 12);
            row.Controls.Add(title);
            var required = ReferenceUi.Text(baa.dvb.GG(), 10f, false, Color.FromArgb(245, 108, 108));
            required.Location = new System.Drawing.Point(36, 49);
            row.Controls.Add(required);
            var caption = ReferenceUi.Text(baa.dvb.aTP() + number, 10f, false, Color.FromArgb(96, 98, 102));
            caption.Location = new System.Drawing.Point(46, 49);
            row.Controls.Add(caption);
            var border = new Panel
            {
                Location = new System.Drawing.Point(122, 42),
                Size = new System.Drawing.Size(width - 138, 52),
                BackColor = Color.White
            };
            border.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(220, 223, 230));
                e.Graphics.DrawRectangle(pen, 0, 0, border.Width - 1, border.Height - 1);
            };
            input.SetBounds(8, 7, width - 154, 38);
            input.PlaceholderText = baa.dvb.BDD() + number + baa.dvb.BDd();
            border.Controls.Add(input);
            row.Controls.Add(border);
            if (_inputs.Count > 2)
            {
                var remove = ReferenceUi.Button(baa.dvb.It(), false, 48);
                remove.FlatAppearance.BorderSize = 0;
                remove.ForeColor = Color.FromArgb(245, 108, 108);
                remove.BackColor = row.BackColor;
                remove.SetBounds(width - 62, 6, 48, 26);
                // Removing updates the list, disposes the box, and then rebuilds all rows, which
                // renumbers the entries that remain.
                remove.Click += (_, _) =>
                {
                    _inputs.Remove(input);
                    input.Dispose();
                    RenderInputs();
                };
                row.Controls.Add(remove);
            }
            _items.Controls.Add(row);
        }
        // The height reaches the bottom of the last row: with 3 rows it is 396, which is 2 * 136 +
        // 124.
        _items.AutoScrollMinSize = new System.Drawing.Size(0, _inputs.Count * 136 - 12);
        // Entries are capped at 20, and OnAddClick checks the same limit again.
        _add.Enabled = _inputs.Count < 20;
        _items.ResumeLayout();
    }

    private void OnAddClick(object? sender, EventArgs e)
    {
        if (_inputs.Count >= 20)
        {
            return;
        }

        this.AddInput(baa.dvb.fH());
        this.RenderInputs();
        // The newest row was added last, so it is the final control in the panel.
        _items.ScrollControlIntoView(_items.Controls[_items.Controls.Count - 1]);
    }

    private void MoveCaretsToEnd(object? sender, EventArgs e)
    {
        foreach (var input in _inputs)
        {
            // Places each caret after the last character with no text selected.
            input.SelectionStart = input.TextLength;
            input.SelectionLength = 0;
        }
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        await SaveAsync(SaveInputsAsync);
    }

    private Task SaveInputsAsync()
    {
        // A blank box at index 2 becomes the base name, then baa.dvb.sC(), then 3; the number is
        // the box's current position after any removals.
        return _save(_inputs.Select<TextBox, string>((input, index) => string.IsNullOrWhiteSpace(input.Text) ? _baseName + baa.dvb.sC() + (index + 1) : input.Text.Trim()).ToArray());
    }
}

internal sealed partial class TicketClassificationDialog : TicketModalDialog
{
    private readonly ExpenseFormCombo _classification;
}
