/*
 * Supplies the expense screen's filter and form inputs as WinForms controls: placeholder combo
 * boxes, a date button with a pop-up calendar, a keyword box, an amount stepper and a customer
 * search box with a hint pop-up. The combo and keyword box let base processing run, then draw a
 * one-pixel frame through the window DC when NativeFrame.Drawn is true. ExpenseFormCombo and
 * ExpenseCustomerFilter build on ExpenseFilterCombo, which keeps its placeholder as real Text and
 * swaps it out on focus. ExpenseCustomerFilter overrides the OnEditClicked hook, which
 * EditClickWindow calls by posting it back to the UI thread.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// Combo box whose placeholder is stored as its actual Text, so any code reading Text sees the
/// placeholder until the user types.
/// </summary>
internal class ExpenseFilterCombo : ComboBox
{
    private const int GwlStyle = -16;

    private static readonly System.Drawing.Color HintColor = InputFieldText.HintColor;

    private readonly string _placeholder;

    /// <summary>
    /// Re-entrancy flag for OnTextChanged.
    /// </summary>
    private bool _changing;

    private EditClickWindow? _editWindow;

    public bool CenterText { get; set; } = true;

    public ExpenseFilterCombo(string placeholder)
    {
        _placeholder = placeholder;
        AccessibleName = placeholder;
        DropDownStyle = ComboBoxStyle.DropDown;
        FlatStyle = FlatStyle.Flat;
        Font = ReferenceUi.Font(9);
        Width = 134;
        Text = placeholder;
        ForeColor = HintColor;
        // Hint color is used both for the placeholder and for empty text; any other text gets the
        // normal ink color.
        TextChanged += (_, _) => ForeColor = Text == _placeholder || Text.Length == 0
            ? HintColor
            : ReferenceUi.Ink;
        // Entering clears only the exact placeholder, so text the user typed stays when focus
        // returns.
        Enter += (_, _) =>
        {
            if (Text == _placeholder)
            {
                Text = string.Empty;
            }
        };
        // Leaving with blank or whitespace-only text puts the placeholder back, so Text is never
        // left empty after focus leaves.
        Leave += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Text = _placeholder;
            }
        };
    }

    /// <summary>
    /// Hook with an empty body, run through BeginInvoke by EditClickWindow after base processing of
    /// the message it checks.
    /// </summary>
    protected virtual void OnEditClicked() { }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Releases the subclassed edit handle before base handling so the NativeWindow is no
        // longer attached when the native window goes away.
        _editWindow?.ReleaseHandle();
        _editWindow = null;
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Base processing runs first, then for the two checked messages a frame is drawn over the
    /// whole window DC, which includes the nonclient area.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if ((m.Msg == 0xF || m.Msg == 0x85) && IsHandleCreated && NativeFrame.Drawn)
        {
            var dc = GetWindowDC(Handle);
            try
            {
                using var g = Graphics.FromHdc(dc);
                using var pen = new Pen(System.Drawing.Color.FromArgb(213, 218, 227));
                // Width - 1 and Height - 1 keep the right and bottom edges inside the window.
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            finally
            {
                // ReleaseDC is in finally so the DC from GetWindowDC is released even if drawing
                // throws.
                ReleaseDC(Handle, dc);
            }
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // A nested call, such as a TextChanged handler setting Text again, returns here without
        // raising TextChanged or invalidating, which stops the handlers from recursing.
        if (_changing)
        {
            return;
        }

        _changing = true;
        try
        {
            base.OnTextChanged(e);
            Invalidate();
        }
        finally
        {
            _changing = false;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    [DllImport("user32.dll")]
    private static extern nint GetWindowDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("user32.dll")]
    private static extern bool GetComboBoxInfo(nint combo, ref ComboBoxInfo info);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLongW(nint window, int index, int style);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ComboBoxInfo
    {
        public int Size;
        public Rect Item, Button;
        public int ButtonState;
        public nint Combo, Edit, List;
    }

    /// <summary>
    /// Subclasses a native handle and, after normal processing of the checked message, posts the
    /// owner's OnEditClicked to the UI thread instead of calling it inside the message loop.
    /// </summary>
    private sealed class EditClickWindow : NativeWindow
    {
        private readonly ExpenseFilterCombo _owner;

        public EditClickWindow(ExpenseFilterCombo owner, nint handle)
        {
            _owner = owner;
            AssignHandle(handle);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x0201 && !_owner.IsDisposed && _owner.IsHandleCreated)
            {
                _owner.BeginInvoke(() =>
                {
                    // Checked again because the owner may be disposed between posting and running.
                    if (!_owner.IsDisposed)
                    {
                        _owner.OnEditClicked();
                    }
                });
            }
        }
    }
}

/// <summary>
/// Owner-drawn button that shows either a chosen date or a placeholder and opens a calendar pop-up;
/// Checked decides which text is painted.
/// </summary>
internal sealed class ExpenseDateFilter : Control
{
    private DateTime _value = DateTime.Today;

    private bool _checked;

    /// <summary>
    /// Defaults to the current year followed by a dot.
    /// </summary>
    private string placeholder = $"{DateTime.Today.Year}.";

    private bool center = true;

    public string Placeholder
    {
        get => placeholder;
        set => placeholder = value;
    }

    public event EventHandler? ValueChanged;

    public event EventHandler? CheckedChanged;

    public DateTime Value
    {
        get => _value;
        set
        {
            // Only the date part is kept, so a value on the same day with a different time raises
            // no ValueChanged.
            if (_value == value.Date)
            {
                return;
            }

            _value = value.Date;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CenterText
    {
        get => center;
        set => center = value;
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value)
            {
                return;
            }

            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ExpenseDateFilter()
    {
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "날짜";
        Width = 132;
        Height = 25;
        BackColor = System.Drawing.Color.White;
        Font = ReferenceUi.Font(9);
        TabStop = true;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(FilterFieldFrame.LineColor);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        // Vertically centers the 12-pixel calendar icon; with Height 25, y is 6 and the icon spans
        // rows 6 to 18.
        var y = (Height - 12) / 2;
        using var calendar = new Pen(System.Drawing.Color.FromArgb(158, 165, 177), 1.2f);
        e.Graphics.DrawRectangle(calendar, 9, y + 2, 12, 10);
        e.Graphics.DrawLine(calendar, 9, y + 5, 21, y + 5);
        e.Graphics.DrawLine(calendar, 12, y, 12, y + 4);
        e.Graphics.DrawLine(calendar, 18, y, 18, y + 4);
        // Text starts at x 26, to the right of the icon; with Width 132 the text box is 98 wide,
        // and Math.Max keeps the width from going negative on a narrow control.
        TextRenderer.DrawText(e.Graphics, Checked ? Value.ToString("yyyy.M.d(ddd)") : Placeholder,
            Font, new System.Drawing.Rectangle(26, 0, Math.Max(0, Width - 34), Height),
            InputFieldText.HintColor,
            System.Windows.Forms.TextFormatFlags.VerticalCenter |
            System.Windows.Forms.TextFormatFlags.SingleLine |
            System.Windows.Forms.TextFormatFlags.NoPrefix |
            (CenterText ? System.Windows.Forms.TextFormatFlags.HorizontalCenter : System.Windows.Forms.TextFormatFlags.Left));
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        ShowPicker();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The two key checks are independent: Delete or Back clears the filter, and Enter, Space
        // or Down opens the picker.
        if (e.KeyCode is Keys.Delete or Keys.Back)
        {
            Checked = false;
            e.Handled = true;
        }
        if (e.KeyCode is Keys.Enter or Keys.Space or Keys.Down)
        {
            ShowPicker();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds a new pop-up on every call, holding a single-selection calendar and a reset button,
    /// and shows it under the control.
    /// </summary>
    private void ShowPicker()
    {
        var popup = new ToolStripDropDown { Padding = Padding.Empty };
        var calendar = new MonthCalendar
        {
            MaxSelectionCount = 1,
            ShowTodayCircle = true,
            Font = ReferenceUi.Font(9)
        };
        // The calendar is created before its single-month size is read and applied, and before the
        // current Value is set on it.
        calendar.CreateControl();
        calendar.Size = calendar.SingleMonthSize;
        calendar.SetDate(Value);
        // The panel leaves 8 pixels each side of the calendar and 50 below it for the button,
        // which sits 12 pixels under the calendar and is 32 tall.
        var panel = new Panel
        {
            Size = new Size(calendar.Width + 16, calendar.Height + 50),
            BackColor = System.Drawing.Color.White,
            Font = calendar.Font
        };
        calendar.Location = new Point(8, 8);
        panel.Controls.Add(calendar);
        var clear = ReferenceUi.Button("필터 초기화", false, calendar.Width);
        clear.SetBounds(8, calendar.Height + 12, calendar.Width, 32);
        clear.Click += (_, _) => { Checked = false; popup.Close(); };
        // Value is set before Checked, so ValueChanged fires before CheckedChanged on a pick.
        calendar.DateSelected += (_, e) => { Value = e.Start; Checked = true; popup.Close(); };
        panel.Controls.Add(clear);
        popup.Items.Add(new ToolStripControlHost(panel)
        {
            AutoSize = false,
            Size = panel.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        });
        // Disposal is posted so the pop-up is not disposed while its own Closed event is still
        // running.
        popup.Closed += (_, _) => BeginInvoke(popup.Dispose);
        popup.Show(this, new Point(0, Height));
    }
}

internal sealed class ExpenseKeywordFilter : TextBox
{
    [DllImport("user32.dll")]
    private static extern nint GetWindowDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Draws the same one-pixel frame as ExpenseFilterCombo over the window DC after base
        // processing.
        if ((m.Msg == 0xF || m.Msg == 0x85) && IsHandleCreated && NativeFrame.Drawn)
        {
            var dc = GetWindowDC(Handle);
            try
            {
                using var g = Graphics.FromHdc(dc);
                using var pen = new Pen(System.Drawing.Color.FromArgb(213, 218, 227));
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            finally
            {
                ReleaseDC(Handle, dc);
            }
        }
    }
}

internal sealed partial class ExpenseFormCombo : ExpenseFilterCombo
{
    public string Hint { get; set; }

    /// <summary>
    /// The base constructor sets the hint as Text in DropDown style; switching to DropDownList
    /// afterwards limits Text to the listed items.
    /// </summary>
    public ExpenseFormCombo(string hint) : base(hint)
    {
        Hint = hint;
        CenterText = false;
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 24;
        Font = ReferenceUi.Font(9);
        DropDownStyle = ComboBoxStyle.DropDownList;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The selected-row highlight applies only to list rows, not the edit area; otherwise the
        // background is white when enabled and grey when disabled.
        using var background = new SolidBrush((e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0
            ? System.Drawing.Color.FromArgb(237, 244, 255)
            : Enabled
            ? System.Drawing.Color.White
            : System.Drawing.Color.FromArgb(245, 247, 250));
        e.Graphics.FillRectangle(background, e.Bounds);
        var item = e.Index >= 0 && e.Index < Items.Count ? Items[e.Index] : null;
        // Index -1, meaning no item, draws the Hint text.
        var value = item is null ? Hint : GetItemText(item);
        // In DropDownList style the first item is treated as a placeholder and drawn in hint
        // color.
        var placeholder = DropDownStyle == ComboBoxStyle.DropDownList && e.Index == 0;
        var color = item is null || placeholder ? InputFieldText.HintColor : ReferenceUi.Ink;
        // Text is inset 8 pixels on the left and 6 on the right, and long items end with an
        // ellipsis.
        TextRenderer.DrawText(e.Graphics, value, Font,
            new System.Drawing.Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height),
            color, System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.EndEllipsis | (CenterText ? System.Windows.Forms.TextFormatFlags.HorizontalCenter : System.Windows.Forms.TextFormatFlags.Left));
    }
}

/// <summary>
/// Numeric amount field between minus and plus buttons, kept in the range 0.01 to 100,000,000.
/// </summary>
internal sealed class ExpenseAmountInput : UserControl
{
    private readonly TextBox _input = new()
    {
        BorderStyle = BorderStyle.None,
        TextAlign = HorizontalAlignment.Right,
        Font = ReferenceUi.Font(10)
    };

    /// <summary>
    /// Last accepted amount, returned whenever the text does not parse.
    /// </summary>
    private decimal _value = 1;

    private void AcceptText()
    {
        // Text that fails to parse leaves the previous value; an out-of-range number is clamped,
        // so "0" becomes 0.01.
        if (decimal.TryParse(_input.Text, out var parsed))
        {
            _value = Math.Clamp(parsed, 0.01m, 100000000m);
        }
    }

    public bool HasValidValue
    {
        get
        {
            // Unlike the Value getter, this does not clamp: it is false for empty, unparsable or
            // out-of-range text.
            return decimal.TryParse(_input.Text, out var parsed) && parsed >= 0.01m && parsed <= 100000000m;
        }
    }

    public void Clear()
    {
        _input.Clear();
    }

    public decimal Value
    {
        get
        {
            // Reads the text on every get, so a typed value counts without waiting for Leave.
            AcceptText();
            return _value;
        }
        set
        {
            _value = Math.Clamp(value, 0.01m, 100000000m);
            // Formats with group separators and up to two decimals, so 1234.5 shows as "1,234.5".
            _input.Text = _value.ToString("#,0.##");
        }
    }

    public ExpenseAmountInput()
    {
        Height = 32;
        BackColor = System.Drawing.Color.White;
        var decrement = ReferenceUi.Button("−", false, 32);
        var increment = ReferenceUi.Button("+", false, 32);
        decrement.Dock = DockStyle.Left;
        increment.Dock = DockStyle.Right;
        decrement.BackColor = increment.BackColor = System.Drawing.Color.FromArgb(245, 247, 251);
        decrement.Height = increment.Height = 32;
        decrement.Margin = increment.Margin = Padding.Empty;
        // Steps down by 100 but not below 0.01; from 50 the result is -50, raised to 0.01.
        decrement.Click += (_, _) => Value = Math.Max(0.01m, Value - 100);
        // The setter clamps, so stepping up stops at 100,000,000.
        increment.Click += (_, _) => Value += 100;
        _input.Text = "1";
        // Assigning Value to itself rewrites valid text in canonical form, such as "2500" to
        // "2,500"; invalid text is left as typed.
        _input.Leave += (_, _) => { if (HasValidValue) Value = Value; };
        Controls.AddRange(new Control[] { _input, decrement, increment });
        // Leaves 36 pixels on each side for the 32-pixel buttons, with the edit at least 20 wide
        // and vertically centered at least 3 pixels from the top.
        Resize += (_, _) => _input.SetBounds(36, Math.Max(3, (Height - _input.PreferredHeight) / 2), Math.Max(20, Width - 72), _input.PreferredHeight);
        Paint += (_, e) => { using var pen = new Pen(ReferenceUi.Border); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };
    }
}

internal sealed class ExpenseCustomerFilter : ExpenseFilterCombo
{
    private ToolStripDropDown? _hint;

    /// <summary>
    /// The placeholder text counts as empty because the base class stores it as Text.
    /// </summary>
    private bool IsEmptyKeyword => string.IsNullOrWhiteSpace(Text) || Text == "거래처명 검색";

    public ExpenseCustomerFilter() : base("거래처명 검색")
    {
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        // Posted so the base Enter handler has already cleared the placeholder; the hint shows
        // only if focus is still here and nothing was typed.
        BeginInvoke(() => { if (!IsDisposed && Focused && IsEmptyKeyword) ShowHint(); });
    }

    protected override void OnEditClicked()
    {
        if (IsEmptyKeyword)
        {
            ShowHint();
        }
    }

    protected override void OnDropDown(EventArgs e)
    {
        base.OnDropDown(e);
        // With no keyword the list is closed again after opening and the hint pop-up is shown
        // instead.
        if (IsEmptyKeyword)
        {
            BeginInvoke(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                DroppedDown = false;
                ShowHint();
            });
        }
    }

    protected override void OnTextUpdate(EventArgs e)
    {
        // Any user typing hides the hint before the text update is processed.
        HideHint();
        base.OnTextUpdate(e);
    }

    protected override void OnLeave(EventArgs e)
    {
        HideHint();
        base.OnLeave(e);
    }

    private void ShowHint()
    {
        // A visible hint is left as it is; otherwise any old pop-up is disposed and a new one is
        // built.
        if (_hint?.Visible == true)
        {
            return;
        }

        _hint?.Dispose();
        var label = new Label
        {
            Text = "거래처의 포함 키워드 검색 가능",
            AccessibleName = "거래처의 포함 키워드 검색 가능",
            AutoSize = false,
            Size = new Size(174, 48),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            BackColor = System.Drawing.Color.White,
            ForeColor = System.Drawing.Color.FromArgb(148, 163, 184),
            Font = ReferenceUi.Font(9)
        };
        // AutoClose is off so the hint stays open until HideHint closes it on typing or leaving.
        _hint = new ToolStripDropDown
        {
            AutoClose = false,
            BackColor = System.Drawing.Color.FromArgb(226, 232, 240),
            Padding = new Padding(1)
        };
        _hint.Items.Add(new ToolStripControlHost(label)
        {
            AutoSize = false,
            Size = label.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        });
        // Shown 5 pixels below the combo's bottom edge.
        _hint.Show(this, new Point(0, Height + 5));
    }

    private void HideHint() => _hint?.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hint?.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// The frames drawn through the window DC need user32, which Windows has and Mono does not; under
/// Mono the managed paint draws the control and the frame is left out.
/// </summary>
internal static class NativeFrame
{
    /// <summary>
    /// Checked once at type initialization by looking for the Mono.Runtime type.
    /// </summary>
    public static readonly bool Drawn = Type.GetType("Mono.Runtime") is null;
}
