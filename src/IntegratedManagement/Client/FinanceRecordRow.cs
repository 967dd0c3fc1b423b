/*
 * One finance record row, carrying names beside ids; the subject, account and customer ids and the
 * account balance after the record are nullable.
 */
namespace IntegratedManagement.Client;

internal sealed record FinanceRecordRow(long Id, decimal Amount, string Type, string Category, string Remark, string RecordDate, long OperatorId, string OperatorName, long? SubjectId, string Level1Subject, string Level2Subject, long? AccountId, string AccountName, decimal? AccountBalanceAfter, long? CustomerId, string CustomerName);
