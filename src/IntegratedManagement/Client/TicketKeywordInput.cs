namespace IntegratedManagement.Client;

/// <summary>The keyword box of the ticket filter bar: a text box whose text and changes are the control's own.</summary>
internal sealed class TicketKeywordInput : UserControl
{
    public TextBox Input { get; } = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };

    public TicketKeywordInput()
    {
        Controls.Add(Input);
        Input.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);
    }

    public string PlaceholderText
    {
        get => Input.PlaceholderText;
        set => Input.PlaceholderText = value;
    }

    [System.ComponentModel.Browsable(true)]
    public override string Text
    {
        get => Input.Text;
        set => Input.Text = value;
    }

    public void Clear() => Input.Clear();
}
