namespace IntegratedManagement.Client;

/// <summary>
/// The common height of single-line inputs and the buttons beside them: 34 px, or more when the
/// control's font (which carries the display scale) needs it.
/// </summary>
internal static class InputFieldHeight
{
    public static int Pixels(Control control) => Math.Max(34, control.Font.Height + 16);

    /// <summary>Gives every single-line input and button in the tree the common height.</summary>
    public static void ApplyTree(Control root)
    {
        var height = Pixels(root);
        void Apply(Control control)
        {
            switch (control)
            {
                case TextBox { Multiline: false } box:
                    box.AutoSize = false;
                    box.Height = height;
                    break;
                case ComboBox or DateTimePicker or UpDownBase or ButtonBase or CustomerRoundedTextBox:
                    control.Height = height;
                    break;
                default:
                    foreach (Control child in control.Controls) Apply(child);
                    break;
            }
        }
        Apply(root);
    }
}
