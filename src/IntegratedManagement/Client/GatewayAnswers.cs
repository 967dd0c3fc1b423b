/*
 * Turns the gateway's JSON answers into the client's model types. Read and the shared Web options
 * deserialize the text, and HttpPayload turns an error status into ClientApiException. The
 * envelope and wrapper classes carry code, msg, data and list totals. Nested raw classes map their
 * server shape to a model row through static ToModel or ToRow methods, filling missing strings
 * with empty text and missing numbers with zero. FinanceRaw also builds record pages, summary and
 * account rows, and the sales summary report from person and cost rows. LooseRow keeps every field
 * it is sent, so a row can be read later as any model type.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

/// <summary>
/// The answer shapes that the gateway parts of ClientApi read, and how each becomes the client's
/// model. Rows come in the model's own shape (camelCase) unless a field is named here.
/// </summary>
internal static class GatewayAnswers
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively and accept numbers sent as strings.
    /// Every reader here shares this one instance, so it must not be changed once it has been used.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Gives default (null for classes) for null, blank or malformed JSON instead of throwing, so
    /// callers can fall back with ??.
    /// </summary>
    public static T? Read<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(json!, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    internal static class HttpPayload
    {
        /// <summary>An error status throws ClientApiException with the answer's msg, else the reason phrase.</summary>
        public static void EnsureHttpSuccess(HttpResponseMessage response, string raw)
        {
            // When the status is a success, the body is not looked at.
            if (response.IsSuccessStatusCode) return;
            string? message = null;
            try
            {
                // A body that is not JSON, such as an HTML error page, fails to parse here and
                // leaves message null.
                using var document = JsonDocument.Parse(raw);
                message = DynamicLooseCodec.ReadString(document.RootElement, "msg");
            }
            catch (JsonException)
            {
            }

            int status = (int)response.StatusCode;
            // The text is the answer's msg if it is not blank, else the reason phrase, else the
            // bare number. For example, a 502 with no msg and no reason phrase gives "502".
            throw new ClientApiException(status, !string.IsNullOrWhiteSpace(message) ? message! : response.ReasonPhrase ?? status.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The envelope {code, msg, data}; code 200 is success.</summary>
    internal class ApiEnvelope<T>
    {
        /// <summary>
        /// This is 0 when the answer has no code field, so IsSuccess is then false.
        /// </summary>
        public int Code { get; set; }

        [JsonPropertyName("msg")]
        public string? Message { get; set; }

        public T? Data { get; set; }

        public bool IsSuccess => Code == 200;
    }

    internal sealed class QtyMsg<T> : ApiEnvelope<T>
    {
        /// <summary>
        /// Never returns null: an empty or unreadable answer gives a blank envelope whose IsSuccess
        /// is false.
        /// </summary>
        public static QtyMsg<T> Deserialize(string raw) => Read<QtyMsg<T>>(raw) ?? new QtyMsg<T>();
    }

    /// <summary>A list answer: {code, msg, data: [rows], total}; a list of amounts also answers their totalAmount.</summary>
    internal sealed class FinanceWrapper<T> : ApiEnvelope<List<T>>
    {
        /// <summary>
        /// Total is nullable so that an answer without a total can be told apart from a total of
        /// zero.
        /// </summary>
        public int? Total { get; set; }

        public decimal? TotalAmount { get; set; }
    }

    internal static class FinanceSubject
    {
        public static IReadOnlyList<FinanceSubjectRow> ParseSubjects(string raw)
        {
            // Malformed text throws JsonException here, because this parse is not guarded. A
            // missing or non-array data field gives an empty list.
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.Deserialize<List<FinanceSubjectRow>>(Json) ?? []
                : [];
        }

        /// <summary>A row without a parent code or name takes them from its parent, found among the rows and the given parents.</summary>
        public static IReadOnlyList<FinanceStandardSubjectRow> ParseStandardSubjects(IEnumerable<JsonElement> rows, IReadOnlyList<JsonElement> parents)
        {
            // Rows are materialised once, so the lookup below and the result share the same
            // instances.
            var list = rows.Select(row => row.Deserialize<FinanceStandardSubjectRow>(Json)!).ToList();
            // The given parents come first and the rows last, so for a duplicate Id the row from
            // the list wins through group.Last().
            var byId = parents.Select(row => row.Deserialize<FinanceStandardSubjectRow>(Json)!).Concat(list)
                .GroupBy(row => row.Id).ToDictionary(group => group.Key, group => group.Last());
            // Only missing values are filled. For example, with parent 5 coded "1001", a row with
            // ParentId 5 and no ParentCode gets "1001". A row whose parent is found in neither
            // source is returned unchanged.
            return list.Select(row => row.ParentId is { } parentId && byId.TryGetValue(parentId, out var parent)
                ? row with { ParentCode = row.ParentCode ?? parent.Code, ParentName = row.ParentName ?? parent.Name }
                : row).ToList();
        }
    }

    internal static class FinanceReconciliationCriteriaSnapshot
    {
        /// <summary>
        /// A with-expression on a record gives a copy whose own properties can be replaced without
        /// touching the form. Reference-type members stay shared.
        /// </summary>
        public static FinanceReconciliationForm From(FinanceReconciliationForm form) => form with { };
    }

    /// <summary>One finance transaction as the server sends it; the nested types are the other finance answers.</summary>
    internal sealed class FinanceRaw
    {
        public long Id { get; set; }
        public decimal Amount { get; set; }
        public string? Type { get; set; }
        public string? Category { get; set; }
        public string? Remark { get; set; }
        public string? EntryDate { get; set; }
        public string? EntryNo { get; set; }
        public long OperatorId { get; set; }
        public string? OperatorName { get; set; }
        public long? SubjectId { get; set; }
        public long? DocumentType { get; set; }
        public string? SubjectName { get; set; }
        public string? Level2Subject { get; set; }
        public long? AccountId { get; set; }
        public string? AccountName { get; set; }
        public decimal? AccountBalanceAfter { get; set; }
        public long? CustomerId { get; set; }
        public string? CustomerName { get; set; }

        /// <summary>
        /// SubjectId falls back to DocumentType when the server sends no subject id. Null strings
        /// become empty text, and the nullable ids and balance stay null.
        /// </summary>
        public static FinanceRecordRow ToModel(FinanceRaw raw) => new(raw.Id, raw.Amount, raw.Type ?? "", raw.Category ?? "", raw.Remark ?? "",
            raw.EntryDate ?? "", raw.OperatorId, raw.OperatorName ?? "", raw.SubjectId ?? raw.DocumentType, raw.SubjectName ?? "", raw.Level2Subject ?? "",
            raw.AccountId, raw.AccountName ?? "", raw.AccountBalanceAfter, raw.CustomerId, raw.CustomerName ?? "");

        /// <summary>Income and expense are the sums of this page's rows of type "income" and "expense".</summary>
        public static FinanceRecordPage Page(List<FinanceRecordRow> rows, long total, int page, int pageSize) =>
            new(rows, total, rows.Where(row => row.Type == "income").Sum(row => row.Amount), rows.Where(row => row.Type == "expense").Sum(row => row.Amount), page, pageSize);

        /// <summary>A summary row: label (deptName), income, expense and net (amount).</summary>
        public static FinanceSummaryRow SummaryRow(JsonElement e) => new(DynamicLooseCodec.ReadString(e, "deptName") ?? "",
            DynamicLooseCodec.ReadDecimal(e, "income") ?? 0, DynamicLooseCodec.ReadDecimal(e, "expense") ?? 0, DynamicLooseCodec.ReadDecimal(e, "amount") ?? 0);

        /// <summary>An account row: the balance is its amount.</summary>
        public static FinanceAccountRow Account(JsonElement e) => new(DynamicLooseCodec.ReadLong(e, "id") ?? 0, DynamicLooseCodec.ReadString(e, "name") ?? "",
            DynamicLooseCodec.ReadString(e, "type") ?? "", DynamicLooseCodec.ReadDecimal(e, "amount") ?? 0, DynamicLooseCodec.ReadDecimal(e, "currentBalance") ?? 0,
            DynamicLooseCodec.ReadString(e, "description") ?? "", DynamicLooseCodec.TryReadInt(e, "status") ?? 0) { Code = DynamicLooseCodec.ReadString(e, "code") ?? "" };

        /// <summary>
        /// Builds the sales summary: the months shown (all twelve, or the chosen one), one profit and one
        /// payroll row per person with amounts by month, the cost tree, and the month totals. A person's
        /// profit is income plus the profit adjustment, the payroll expend plus the payroll adjustment.
        /// Rows without a month count for the chosen month. Cost totals add up the top-level subjects.
        /// </summary>
        public static SalesSummaryReport SalesReport(int year, int? month, List<SalesYearRow> people, List<SalesMonthRow> costs, WrapperData? data)
        {
            // A month of 0, a negative month or null all mean the whole year.
            int? selected = month is > 0 ? month : null;
            // These keys are the only months that the totals below add up.
            List<int> months = selected is { } only ? [only] : Enumerable.Range(1, 12).ToList();
            // A row with month 0 is filed under the chosen month. With no chosen month its key
            // stays 0, so its amount counts in the row's total but in none of the month totals.
            int MonthOf(int rowMonth) => rowMonth > 0 ? rowMonth : selected ?? 0;
            // Rows are grouped by UserId, and the name shown is taken from the group's first row.
            List<SalesSummaryPersonRow> Person(Func<SalesYearRow, decimal> amount) => people.GroupBy(row => row.UserId).Select(group =>
            {
                // Several rows for one person and month are summed. For example, income 100 with
                // profit adjustment -20 plus income 50 in the same month gives 130.
                var amounts = group.GroupBy(row => MonthOf(row.Month)).ToDictionary(byMonth => byMonth.Key, byMonth => byMonth.Sum(amount));
                return new SalesSummaryPersonRow(group.Key, group.First().UserName, amounts, amounts.Values.Sum());
            }).ToList();
            // Recurses through children, which are the rows whose ParentId is this subject's Id. A
            // subject's amounts hold only its own rows; its children's amounts are not added in.
            SalesSummaryCostRow Cost(IGrouping<long, SalesMonthRow> group)
            {
                var amounts = group.GroupBy(row => MonthOf(row.Month)).ToDictionary(byMonth => byMonth.Key, byMonth => byMonth.Sum(row => row.Amount));
                var children = costs.Where(row => row.ParentId == group.Key).GroupBy(row => row.Id).Select(Cost).ToList();
                return new SalesSummaryCostRow(group.Key, group.First().SubjectName, amounts, amounts.Values.Sum(), children);
            }
            // A month missing from a row adds 0, so every listed month gets a total.
            Dictionary<int, decimal> Totals(IEnumerable<Dictionary<int, decimal>> rows) => months.ToDictionary(m => m, m => rows.Sum(row => row.GetValueOrDefault(m)));
            var profit = Person(row => row.Income + row.AdjustProfit);
            var payroll = Person(row => row.Expend + row.AdjustPayroll);
            // A ParentId of null or 0 marks a top-level subject. Only these feed the cost totals,
            // so a child's amount is never counted twice.
            var costRows = costs.Where(row => row.ParentId is null or 0).GroupBy(row => row.Id).Select(Cost).ToList();
            // The edit rights are false when no wrapper data was read.
            return new SalesSummaryReport(year, selected, months, profit, payroll, costRows, Totals(profit.Select(row => row.Amounts)),
                Totals(payroll.Select(row => row.Amounts)), Totals(costRows.Select(row => row.Amounts)), data?.CanEditProfit ?? false, data?.CanEditPayroll ?? false);
        }

        internal sealed class WrapperData
        {
            public List<SalesYearItem> salesCategoryStatISticInfo { get; set; } = [];
            public List<SalesMonthItem> salesMonthManagerInfo { get; set; } = [];
            /// <summary>
            /// These are the rights that SalesReport copies into the report.
            /// </summary>
            public bool CanEditProfit { get; set; }
            public bool CanEditPayroll { get; set; }
        }

        /// <summary>One person's sales figures for a month.</summary>
        internal sealed class SalesYearItem
        {
            public long UserId { get; set; }
            public string? UserName { get; set; }
            public int Month { get; set; }
            public decimal Income { get; set; }
            public decimal Expend { get; set; }
            public decimal AdjustProfit { get; set; }
            public decimal AdjustPayroll { get; set; }

            /// <summary>
            /// Month is set through its init property because it is not a constructor parameter of
            /// the row. A missing name becomes empty text.
            /// </summary>
            public static SalesYearRow ToRow(SalesYearItem item) =>
                new(item.UserId, item.UserName ?? "", item.Income, item.Expend, item.AdjustProfit, item.AdjustPayroll) { Month = item.Month };
        }

        /// <summary>One cost subject's amount for a month.</summary>
        internal sealed class SalesMonthItem
        {
            public long Id { get; set; }
            public string? SubjectName { get; set; }
            public long? ParentId { get; set; }
            public int Month { get; set; }
            public decimal Amount { get; set; }

            public static SalesMonthRow ToRow(SalesMonthItem item) => new(item.Id, item.SubjectName ?? "", item.ParentId, item.Month, item.Amount);
        }

        internal sealed class RemarkRaw
        {
            public long Id { get; set; }
            public string? Remark { get; set; }
            public string? Type { get; set; }
            public string? CreatedAt { get; set; }
            public string? UpdatedAt { get; set; }

            public static FinanceRemarkRow ToModel(RemarkRaw raw) => new(raw.Id, raw.Remark ?? "", raw.Type ?? "", raw.CreatedAt ?? "", raw.UpdatedAt ?? "");
        }

        internal sealed class RequestRaw : LooseRow
        {
            /// <summary>
            /// The fields kept by LooseRow are written back into a JSON object and read as an
            /// ExpenseRequestRow.
            /// </summary>
            public static ExpenseRequestRow ToModel(RequestRaw raw) => ExpenseRequest.ToModel(raw.Value);
        }

        internal sealed class PayApplyRow : LooseRow
        {
        }

        /// <summary>A page of payment applications with the totals and counts of the whole filtered list.</summary>
        internal sealed class PayApplyWrapper
        {
            /// <summary>
            /// Nullable data and total can be told apart from empty ones. The amounts and counts
            /// read as 0 when they are absent.
            /// </summary>
            public PaymentApplicationRow[]? data { get; set; }
            public int? total { get; set; }
            public decimal totalAmount { get; set; }
            public decimal pendingAmount { get; set; }
            public long pendingCount { get; set; }
            public long approvedCount { get; set; }
            public long rejectedCount { get; set; }
            public long cancelledCount { get; set; }
        }

        internal sealed class FinanceReconciliationVerifyRaw
        {
            /// <summary>
            /// One shared all-zero summary stands in for a missing summary in every result.
            /// </summary>
            private static readonly FinanceReconciliationSummary EmptySummary = new(0, 0, 0, 0, 0, 0, null, 0, 0, null, null, false, 0, 0, 0, 0, 0, 0, 0, null);

            public FinanceReconciliationAccount? Account { get; set; }
            public string? StartDate { get; set; }
            public string? EndDate { get; set; }
            public FinanceReconciliationSummary? Summary { get; set; }
            public List<FinanceReconciliationSettlement>? SettlementMatches { get; set; }
            public List<FinanceReconciliationRecord>? SystemOnlyRecords { get; set; }
            public List<FinanceReconciliationRecord>? ExcelOnlyRecords { get; set; }
            public FinanceReconciliationParseInfo? ParseInfo { get; set; }

            /// <summary>A missing answer or part gives an empty result.</summary>
            public static FinanceReconciliationResult ToModel(FinanceReconciliationVerifyRaw? raw) => new(
                raw?.Account ?? new FinanceReconciliationAccount(0, "", "", 0), raw?.StartDate ?? "", raw?.EndDate ?? "", raw?.Summary ?? EmptySummary,
                raw?.SettlementMatches ?? [], raw?.SystemOnlyRecords ?? [], raw?.ExcelOnlyRecords ?? [],
                raw?.ParseInfo ?? new FinanceReconciliationParseInfo("", "", 0, 0, 0, 0, "", []));

            /// <summary>
            /// The reverse of ToModel. ToList gives the raw object its own lists, although their
            /// items are still shared.
            /// </summary>
            public static FinanceReconciliationVerifyRaw From(FinanceReconciliationResult result) => new()
            {
                Account = result.Account,
                StartDate = result.StartDate,
                EndDate = result.EndDate,
                Summary = result.Summary,
                SettlementMatches = result.SettlementMatches.ToList(),
                SystemOnlyRecords = result.SystemOnlyRecords.ToList(),
                ExcelOnlyRecords = result.ExcelOnlyRecords.ToList(),
                ParseInfo = result.ParseInfo
            };
        }

        /// <summary>A saved draft: the criteria, result and excluded keys are each stored as JSON text.</summary>
        internal sealed class FinanceReconciliationDraftRaw
        {
            public string? CriteriaJson { get; set; }
            public string? ResultJson { get; set; }
            public string? ExcludedSystemKeysJson { get; set; }
            public string? ExcludedExcelKeysJson { get; set; }
            public DateTime? UpdatedAt { get; set; }

            /// <summary>
            /// Missing or malformed criteria give a blank form, missing key lists give empty lists,
            /// and a missing time gives DateTime.MinValue.
            /// </summary>
            public static FinanceReconciliationDraft ToModel(FinanceReconciliationDraftRaw raw) => new(
                Read<FinanceReconciliationForm>(raw.CriteriaJson) ?? new FinanceReconciliationForm(0, "", "", false, 0, 0),
                FinanceReconciliationVerifyRaw.ToModel(null),
                Read<List<string>>(raw.ExcludedSystemKeysJson) ?? [],
                Read<List<string>>(raw.ExcludedExcelKeysJson) ?? [],
                raw.UpdatedAt ?? DateTime.MinValue);
        }
    }
}

/// <summary>A row read field by field: it keeps every field it was sent.</summary>
internal class LooseRow
{
    /// <summary>
    /// Because LooseRow declares no other data members, every property of the incoming object lands
    /// in this dictionary.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Fields { get; set; } = new();

    /// <summary>
    /// This builds a new JSON object from the dictionary on every read, so callers that use it more
    /// than once should keep the result.
    /// </summary>
    public DynamicLooseValue Value => new(JsonSerializer.SerializeToElement(Fields));

    /// <summary>
    /// The stored fields are read as any model type with the shared Web options. Properties the
    /// model lacks are ignored, and any the answer lacks keep their defaults.
    /// </summary>
    public T? As<T>() => Value.JsonValue.Deserialize<T>(GatewayAnswers.Json);
}
