/*
 * Builds GET requests for receivable lists, customers, rankings, statements, bills and single
 * receivables, sends them through the shared _http client, and unwraps the Data member of a
 * DataEnvelope read with the shared _json options. Every method follows the same order: send,
 * await EnsureSuccessAsync, then parse JSON, so no body is parsed before that check returns. List
 * results fall back to an empty collection when the envelope or Data is missing, while
 * single-record lookups return null instead.
 */
using System.Net.Http.Json;
using System.Text;
using System.Windows.Forms;
using baa.duT;
using baa.edH;
using baa.edK;
using baa.edO;
using baa.edV;
using baa.edX;
using baa.edY;
using SkiaSharp;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<ReceivablePage> GetReceivablesAsync(
        int page,
        int limit,
        string? keyword,
        string? customerName,
        string? businessType,
        long? responsibleUserId,
        long? agentUserId,
        string? status,
        bool overdueOnly,
        bool normalOnly,
        string? startDate,
        string? endDate,
        string? sortType,
        CancellationToken token)
    {
        // normalOnly takes precedence and forces status to "active" whatever was passed; only when
        // it is false does an exact "month_overdue" sortType clear status, so that sort ignores
        // any status filter.
        if (normalOnly)
        {
            status = "active";
        }
        else if (sortType == "month_overdue")
        {
            status = null;
        }

        // Each filter below is appended only when it has a value; text is trimmed and then escaped
        // with Uri.EscapeDataString, so a keyword of " a&b " is sent as a%26b.
        var url = new StringBuilder(baa.dvb.apx());
        url.Append(baa.dvb.apy() + page);
        url.Append(baa.dvb.apz() + limit);
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            url.Append(baa.dvb.apA() + Uri.EscapeDataString(keyword.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(customerName))
        {
            url.Append(baa.dvb.apB() + Uri.EscapeDataString(customerName.Trim()));
        }
        // A value equal to baa.dvb.fH() counts as no filter and is left out; status and sortType
        // use the same test.
        if (!string.IsNullOrWhiteSpace(businessType) && businessType != baa.dvb.fH())
        {
            url.Append(baa.dvb.apC() + Uri.EscapeDataString(businessType.Trim()));
        }
        // The pattern is > 0 fails for null, zero and negative ids, so only positive ids reach the
        // query.
        if (responsibleUserId is > 0)
        {
            url.Append(baa.dvb.apD() + responsibleUserId.Value);
        }
        if (agentUserId is > 0)
        {
            url.Append(baa.dvb.apE() + agentUserId.Value);
        }
        if (!string.IsNullOrWhiteSpace(status) && status != baa.dvb.fH())
        {
            url.Append(baa.dvb.apF() + Uri.EscapeDataString(status.Trim()));
        }
        // overdueOnly adds a fixed fragment with no value, independent of normalOnly, so both can
        // appear in one query.
        if (overdueOnly)
        {
            url.Append(baa.dvb.apG());
        }
        // The status value is compared with the apH() fragment itself; when they differ,
        // normalOnly appends apH() in addition to the status parameter added above.
        if (normalOnly && status != baa.dvb.apH())
        {
            url.Append(baa.dvb.apH());
        }
        if (!string.IsNullOrWhiteSpace(startDate))
        {
            url.Append(baa.dvb.apI() + Uri.EscapeDataString(startDate.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(endDate))
        {
            url.Append(baa.dvb.apJ() + Uri.EscapeDataString(endDate.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(sortType) && sortType != baa.dvb.fH())
        {
            url.Append(baa.dvb.apK() + Uri.EscapeDataString(sortType.Trim()));
        }

        using var response = await _http.GetAsync(url.ToString(), token);
        // The response is disposed when the method exits, after the body has been read.
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivablePage>>(_json, token);
        // A missing envelope or null Data yields an empty ReceivablePage rather than null.
        return envelope?.Data ?? new ReceivablePage();
    }

    public async Task<IReadOnlyList<ReceivableCustomer>> GetCustomersAsync(string? keyword, CancellationToken token)
    {
        // A blank or whitespace keyword sends only baa.dvb.fH() as the query; otherwise the
        // trimmed, escaped keyword follows baa.dvb.apZ().
        var query = string.IsNullOrWhiteSpace(keyword) ? baa.dvb.fH() : baa.dvb.apZ() + Uri.EscapeDataString(keyword.Trim());
        using var response = await _http.GetAsync(baa.dvb.apz() + query, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ReceivableCustomer>>>(_json, token);
        return envelope?.Data ?? new List<ReceivableCustomer>();
    }

    public async Task<IReadOnlyList<ReceivableRanking>> GetRankingAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(baa.dvb.aQA(), token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ReceivableRanking>>>(_json, token);
        return envelope?.Data ?? new List<ReceivableRanking>();
    }

    /// <summary>
    /// From here on, a missing envelope or Data returns null, so callers must handle an absent
    /// record.
    /// </summary>
    public async Task<ReceivableStatementPreview?> GetStatementPreviewAsync(long customerId, CancellationToken token)
    {
        using var response = await _http.GetAsync($"{baa.dvb.aQa()}{customerId}{baa.dvb.aQB()}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementPreview>>(_json, token);
        return envelope?.Data;
    }

    public async Task<ReceivableCustomerBills?> GetCustomerBillsAsync(long ledgerId, CancellationToken token)
    {
        using var response = await _http.GetAsync($"{baa.dvb.apY()}{ledgerId}{baa.dvb.apy()}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableCustomerBills>>(_json, token);
        return envelope?.Data;
    }

    public async Task<ReceivableStatementDetail?> GetStatementAsync(long id, CancellationToken token)
    {
        using var response = await _http.GetAsync($"{baa.dvb.anl()}{id}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementDetail>>(_json, token);
        return envelope?.Data;
    }

    public async Task<ReceivableRow?> GetReceivableAsync(long id, CancellationToken token)
    {
        // GetCustomerBillsAsync uses the same apY() prefix but adds apy() after the id; here the
        // id ends the path.
        using var response = await _http.GetAsync($"{baa.dvb.apY()}{id}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableRow>>(_json, token);
        return envelope?.Data;
    }
}
