/*
 * Positional records holding one business report's fields, a batch request pairing a report with
 * integer classes, and a batch result that carries only a count.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client
{
    internal sealed record BusinessReportInput(
        string ReportDate,
        string Category,
        string Applicant,
        string Name,
        string Number,
        string Class,
        string Contact,
        string BusinessType,
        string Salesperson,
        string Reporter,
        bool IsPaid,
        string Remark,
        Dictionary<string, string>? Values = null)
    {
        /// <summary>
        /// Init-only, so it can be set only at creation or through a with expression; ReporterId
        /// below stays settable afterwards.
        /// </summary>
        public long? SalespersonId { get; init; }

        public long? ReporterId { get; set; }
    }

    internal sealed record BusinessReportBatchInput(BusinessReportInput Report, List<int> Classes);

    internal sealed record BusinessReportBatchResult(int Count);
}
