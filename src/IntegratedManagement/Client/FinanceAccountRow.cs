using System;

namespace IntegratedManagement.Client {
    /// <summary>
    /// Holds Balance and CurrentBalance as separate decimals; Status is an int code.
    /// </summary>
    internal sealed record FinanceAccountRow(
        long Id,
        string Name,
        string Type,
        decimal Balance,
        decimal CurrentBalance,
        string Description,
        int Status)
    {
        /// <summary>The account's short code, shown first in the accounts grid.</summary>
        public string Code { get; init; } = "";
    }
}
