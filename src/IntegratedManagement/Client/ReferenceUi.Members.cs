namespace IntegratedManagement.Client;

/// <summary>The reference controls, texts and measures that pages use beyond ReferenceUi.cs.</summary>
internal static partial class ReferenceUi
{
    /// <summary>The family of the reference font, for pages that build their own fonts.</summary>
    public static string FontFamily => baa.dvb.kB();

    // Texts, each holding its own name.
    public const string ActionDialog = nameof(ActionDialog);
    public const string OrderProcessing = nameof(OrderProcessing);
    public const string OrderRejection = nameof(OrderRejection);
    public const string Cancel = nameof(Cancel);
    public const string Required = nameof(Required);
    public const string Optional = nameof(Optional);

    // Icon kinds: the kinds ReferenceIcon draws whose shape is what the name says (the circle with
    // an exclamation mark, the clock, the wallet); a cart has no shape of its own and gets the
    // default one.
    public static string IconDanger => baa.dvb.jL();
    public static string Warning => baa.dvb.jL();
    public static string Clock => baa.dvb.jl();
    public static string Yuan => baa.dvb.vX();
    public const string IconCart = nameof(IconCart);

    private static float? _dpiScale;

    /// <summary>A length given at 96 dpi, in pixels of the screen.</summary>
    public static int Scaled(int pixels)
    {
        if (_dpiScale is null)
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            _dpiScale = graphics.DpiX / 96f;
        }
        return (int)Math.Round(pixels * _dpiScale.Value);
    }

    public static int VirtualWidth(int pixels) => Scaled(pixels);
    public static int VirtualHeight(int pixels) => Scaled(pixels);

    /// <summary>The width of a text in the reference button font.</summary>
    public static int Control(string text)
    {
        using var font = Font(9);
        return TextRenderer.MeasureText(text, font).Width;
    }

    /// <summary>A Yes/No question; true only for Yes.</summary>
    public static bool Ask(string question) =>
        MessageBox.Show(question, string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Asks for one file of the given patterns ("*.jpg;*.png"), described by the title; false when
    /// none is picked.
    /// </summary>
    public static bool Pick(string title, string patterns, out string file)
    {
        using var dialog = new OpenFileDialog { Title = title, Filter = title + "|" + patterns, Multiselect = false };
        file = dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : string.Empty;
        return file.Length > 0;
    }

    public static ReferenceMonthPicker MonthInput() => new();

    public static ComboBox Combo(int width = 160) => new()
    {
        Width = width,
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Font = Font(9),
        Margin = new Padding(0, 0, 10, 0),
    };

    /// <summary>A pill label: the text in the colour on a light tint of it.</summary>
    public static Label Badge(string text, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Font(9, true),
        ForeColor = color,
        BackColor = Color.FromArgb(28, color),
        Padding = new Padding(8, 3, 8, 3),
    };
}
