/*
 * Carries one flag saying whether finance records may be deleted.
 */
namespace IntegratedManagement.Client;

internal sealed record FinanceRecordPermissions(bool CanDelete);
