/*
 * Immutable row where Id, SignedAmount and Balance may be null, while Amount always holds a value.
 */
using System;

namespace IntegratedManagement.Client {
    internal sealed record FinanceReconciliationRecord(
        long? Id,
        string RecordDate,
        string Remark,
        decimal Amount,
        string Type,
        bool TypeKnown,
        decimal? SignedAmount,
        decimal? Balance,
        string TempKey);
}
