namespace IntegratedManagement.Client;

/// <summary>A blocking notice of the finance pages: a title and a text, answered with OK.</summary>
internal static class FinanceBlockDialog
{
    internal static void Show(IWin32Window? owner, string title, string text) =>
        MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
