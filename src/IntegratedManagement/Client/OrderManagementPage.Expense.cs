namespace IntegratedManagement.Client;

// Moved out of OrderManagementPage.RowActions.cs unchanged: an expense request for the order, in
// ExpenseRequestEditor; the order menu offers it beside the ticket and the inventory operation.
internal sealed partial class OrderManagementPage : UserControl
{
    private async Task CreateExpenseRequestAsync(OrderManagement.OrderItem order)
    {
        using ExpenseRequestEditor editor = new(_api, null, order.CustomerId, order.Customer, order.Id);
        await editor.LoadOptionsAsync();
        if (editor.ShowDialog(this) == DialogResult.OK && _detailHost.Visible)
            await LoadPage(order.Id, 3);
    }
}
