namespace IntegratedManagement.Client;

/// <summary>
/// A customer picker: type part of a name and press Enter (or open the list) to search, then pick a
/// customer from the list. SelectedCustomerId is the picked customer, null while none is. Where
/// QuickCreateCustomer is set, a search that finds nothing offers to create the typed customer.
/// </summary>
internal sealed class CustomerLookupBox : ComboBox
{
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<CustomerLookupOption>>> _search;
    private CancellationTokenSource? _pending;

    public CustomerLookupBox(Func<string, CancellationToken, Task<IReadOnlyList<CustomerLookupOption>>> search, string placeholder)
    {
        _search = search;
        DropDownStyle = ComboBoxStyle.DropDown;
        AccessibleDescription = placeholder;
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            await SearchAsync();
        };
        DropDown += async (_, _) =>
        {
            if (Items.Count == 0)
                await SearchAsync();
        };
        SelectedIndexChanged += (_, _) => SelectedCustomerId = (SelectedItem as CustomerLookupOption)?.Id;
        TextUpdate += (_, _) => SelectedCustomerId = null;
    }

    public long? SelectedCustomerId { get; private set; }

    public Func<string, Task<CustomerLookupOption>>? QuickCreateCustomer { get; set; }

    /// <summary>Shows the given customer as picked, or clears the pick when id is null.</summary>
    public void SetCustomer(long? id, string? name)
    {
        Items.Clear();
        if (id is > 0)
        {
            var option = new CustomerLookupOption(id.Value, name ?? string.Empty, string.Empty);
            Items.Add(option);
            SelectedItem = option;
        }
        else
        {
            Text = string.Empty;
        }
        SelectedCustomerId = id is > 0 ? id : null;
    }

    /// <summary>Searches the typed text; a newer search cancels an older one still running.</summary>
    public async Task SearchAsync()
    {
        _pending?.Cancel();
        var pending = _pending = new CancellationTokenSource();
        var keyword = Text.Trim();
        try
        {
            var options = await _search(keyword, pending.Token);
            if (pending.IsCancellationRequested || IsDisposed)
                return;
            if (options.Count == 0 && QuickCreateCustomer is not null && keyword.Length > 0
                && MessageBox.Show(FindForm(), keyword, AccessibleName ?? string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                options = [await QuickCreateCustomer(keyword)];
            Items.Clear();
            Items.AddRange(options.Cast<object>().ToArray());
            if (options.Count == 1)
                SelectedIndex = 0;
            else
            {
                Text = keyword;
                SelectionStart = keyword.Length;
                if (options.Count > 1 && Focused)
                    DroppedDown = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MainForm.Message(AccessibleName ?? string.Empty, ex.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _pending?.Cancel();
        base.Dispose(disposing);
    }
}
