/*
 * Immutable record holding a sync status, processed/total/success/failed counts and a message.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed record ArchiveTrademarkSyncStatus(
    string Status,
    int ProcessedCount,
    int TotalCount,
    int SuccessCount,
    int FailedCount,
    string Message);
