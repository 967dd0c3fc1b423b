namespace IntegratedManagement.Client;

// Moved out of OrderManagementPage.11.cs unchanged: it opens ExpenseRequestEditor, which does not
// compile yet (the expenses pages' file); this part joins the build when that editor does.
internal sealed partial class OrderManagementPage : UserControl
{
    private async Task CreateExpenseRequestAsync(OrderManagement.OrderItem order)
    {
        using ExpenseRequestEditor editor = new(_api, null, order.CustomerId, order.Customer, order.Id);
        await editor.LoadOptionsAsync();
        if (editor.ShowDialog(this) == DialogResult.OK && _detailHost.Visible)
            await A(order.Id, 3);
    }
}
