namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    /// <summary>
    /// The fields of one attendance or leave record, in the order they are shown, for the detail a
    /// route opens on the attendance pages.
    /// </summary>
    public async Task<Dictionary<string, string>> GetMediaRecordInfoAsync(string recordType, long id, CancellationToken token = default)
    {
        var response = await GetSqlAsync<Dictionary<string, string>>("attendance.detail", new { type = recordType, id }, token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? "记录不存在");
        return response.Payload;
    }
}
