namespace IntegratedManagement.Client;

/// <summary>
/// The kinds of the inventory area: the operation kinds a document is created as (and the source
/// documents a return picks from), and the lookup kinds of the catalog.
/// </summary>
internal sealed partial class ClientApi
{
    internal const string Sale = nameof(Sale);
    internal const string SaleReturn = nameof(SaleReturn);
    internal const string Purchase = nameof(Purchase);
    internal const string PurchaseReturn = nameof(PurchaseReturn);
    internal const string Warehouse = nameof(Warehouse);
    internal const string Channel = nameof(Channel);
    internal const string Customer = LookupKind.Customer;
}
