namespace IntegratedManagement.Client;

/// <summary>
/// The shared look of pages and dialogs: the reference font family on every control (each keeps
/// its own size and style) and the reference background where the page or dialog left the system
/// default.
/// </summary>
internal static class CustomerUiTheme
{
    public static void Apply(Control page)
    {
        if (page.BackColor == SystemColors.Control) page.BackColor = ReferenceUi.Background;
        ApplyFont(page);
    }

    public static void ApplyDialog(Form form)
    {
        if (form.BackColor == SystemColors.Control) form.BackColor = Color.White;
        ApplyFont(form);
    }

    private static void ApplyFont(Control root)
    {
        // The name of the family the reference font resolved to, so a missing family compares
        // equal to the one that stands in for it.
        string family;
        using (var reference = ReferenceUi.Font()) family = reference.FontFamily.Name;
        void Visit(Control control)
        {
            // A child that inherits its parent's font already has the family once the parent does.
            var font = control.Font;
            if (font.FontFamily.Name != family) control.Font = new Font(family, font.Size, font.Style);
            foreach (Control child in control.Controls) Visit(child);
        }
        Visit(root);
    }
}
