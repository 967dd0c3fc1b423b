namespace IntegratedManagement.Client;

/// <summary>
/// The receivables members the page's parts call that the logistics-info part does not hold, on
/// the routes it does: the detail's save (the remarks are what it edits) and a customer's records
/// and statements for the statement steps (from the customer's statement preview).
/// </summary>
internal sealed partial class ClientApi
{
    public Task UpdateReceivableAsync(ReceivableRow row, CancellationToken token = default) => UpdateReceivableRemarksAsync(row.Id, row.Remarks, token);

    public async Task<IReadOnlyList<ReceivableCustomerRecord>> GetReceivableCustomerRecordsAsync(long customerId, CancellationToken token = default) =>
        (await GetReceivableStatementPreviewAsync(customerId, token)).Entries.Select(entry => new ReceivableCustomerRecord(entry.Id, entry)).ToList();

    public async Task<IReadOnlyList<ReceivableStatement>> GetReceivableCustomerHistoryAsync(long customerId, CancellationToken token = default) =>
        (await GetReceivableStatementPreviewAsync(customerId, token)).History;
}

/// <summary>A customer's receivable record as the statement steps list it.</summary>
internal sealed record ReceivableCustomerRecord(long Id, ReceivableRow Record);
