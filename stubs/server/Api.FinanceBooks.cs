using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The finance books on the stored transactions (financeTransactions, the rows the finance gateway
/// lists): a record written through the logistics-info routes, an account's balances, the ledger
/// of a year by subject and month, and the bank reconciliation of an uploaded CSV sheet.
/// </summary>
public static partial class Api
{
    /// <summary>
    /// A finance record as written (amount, type, category, remark, recordDate, level1/level2SubjectId,
    /// accountId, operatorId, customer) kept in the transaction's form: its date, subject, account and
    /// operator with their names.
    /// </summary>
    public static JsonObject FinanceRecord(Store store, JsonObject body)
    {
        long? level1 = FieldLong(body, "level1SubjectId"), level2 = FieldLong(body, "level2SubjectId"), account = FieldLong(body, "accountId"), operatorId = FieldLong(body, "operatorId");
        string? Name(string collection, long? id, string field = "name") => id is { } value && store.Find(collection, value) is { } row ? FieldText(row, field) : null;
        return WithFields(body, ("entryDate", FieldText(body, "recordDate")), ("subjectId", level2 ?? level1), ("subjectName", Name("financeSubjects", level1)),
            ("level2Subject", Name("financeSubjects", level2)), ("accountName", Name("financeAccounts", account)), ("operatorName", Name("users", operatorId)));
    }

    /// <summary>An account as written (its balance is the opening amount the gateway reads); a new one starts with that as its current balance.</summary>
    public static JsonObject FinanceAccount(JsonObject body, bool created)
    {
        body["amount"] = body["balance"]?.DeepClone();
        if (created)
            body["currentBalance"] = body["balance"]?.DeepClone();
        return body;
    }

    /// <summary>
    /// The ledger of a year: income and expense, each by level-1 subject with its level-2 subjects,
    /// every amount by month, from the year's transactions. A transaction counts under its subject,
    /// or under its subject's parent and that subject as a child row.
    /// </summary>
    public static JsonObject Ledger(Store store, int year)
    {
        var subjects = store.All("financeSubjects").ToDictionary(row => FieldLong(row, "id")!.Value);
        var rows = store.All("financeTransactions").Where(row => FieldText(row, "entryDate")?.StartsWith($"{year:0000}-", StringComparison.Ordinal) == true).ToList();
        JsonObject Category(string type)
        {
            var groups = new SortedDictionary<long, (string Name, decimal[] Amounts, SortedDictionary<long, (string Name, decimal[] Amounts)> Children)>();
            var totals = new decimal[12];
            foreach (var row in rows.Where(row => FieldText(row, "type") == type))
            {
                long id = FieldLong(row, "subjectId") ?? 0;
                int month = int.Parse(FieldText(row, "entryDate")![5..7], CultureInfo.InvariantCulture) - 1;
                decimal amount = FieldMoney(row, "amount");
                subjects.TryGetValue(id, out var subject);
                long? parentId = subject is null ? null : FieldLong(subject, "parentId");
                long groupId = parentId ?? id;
                if (!groups.TryGetValue(groupId, out var group))
                    groups[groupId] = group = (subjects.TryGetValue(groupId, out var parent) ? FieldText(parent, "name") ?? "" : FieldText(row, "subjectName") ?? "", new decimal[12], new());
                group.Amounts[month] += amount;
                totals[month] += amount;
                if (parentId is null)
                    continue;
                if (!group.Children.TryGetValue(id, out var child))
                    group.Children[id] = child = (FieldText(subject!, "name") ?? "", new decimal[12]);
                child.Amounts[month] += amount;
            }
            JsonObject Subject(long key, string name, decimal[] amounts, JsonArray children) =>
                new() { ["key"] = key.ToString(CultureInfo.InvariantCulture), ["name"] = name, ["amounts"] = Amounts(amounts), ["children"] = children };
            return new JsonObject
            {
                ["rows"] = new JsonArray(groups.Select(group => (JsonNode)Subject(group.Key, group.Value.Name, group.Value.Amounts,
                    new JsonArray(group.Value.Children.Select(child => (JsonNode)Subject(child.Key, child.Value.Name, child.Value.Amounts, new JsonArray())).ToArray()))).ToArray()),
                ["totals"] = Amounts(totals)
            };
        }
        return new JsonObject { ["year"] = year, ["income"] = Category("income"), ["expense"] = Category("expense") };
    }

    static JsonArray Amounts(decimal[] amounts) => new(amounts.Select(amount => (JsonNode)amount).ToArray());

    /// <summary>
    /// Checks an uploaded bank sheet (CSV: a header row naming date and amount, and type, remark and
    /// balance where the sheet has them) against the account's stored transactions of the period,
    /// as the reconciliation check and the CSV import answer it.
    /// </summary>
    public static async Task<IResult> ReconcileUpload(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.GetFile("file") is not { } file)
            return FinanceRefusal(400, "file is required");
        using var reader = new StreamReader(file.OpenReadStream());
        var lines = (await reader.ReadToEndAsync()).Replace("\r", "").Split('\n');
        string Form(string key) => form[key].ToString();
        decimal Number(string key) => decimal.TryParse(Form(key), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
        long accountId = (long)Number("accountId");
        if (store.Find("financeAccounts", accountId) is not { } account)
            return FinanceRefusal(404, $"financeAccounts {accountId} not found");
        var result = Reconcile(store, account, Form("startDate"), Form("endDate"), Form("isQrSettlement") == "true", (int)Number("settlementDelayDays"), Number("feeRate"), file.FileName, lines);
        return result is null ? FinanceRefusal(400, "no header row naming date and amount") : Gateway(result);
    }

    /// <summary>A refusal both transports read: the gateway's msg and the core's message.</summary>
    static IResult FinanceRefusal(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["msg"] = message, ["message"] = message }, statusCode: status);

    static JsonObject? Reconcile(Store store, JsonObject account, string start, string end, bool qr, int delayDays, decimal feeRate, string fileName, string[] lines)
    {
        var cells = lines.Select(line => line.Split(',').Select(cell => cell.Trim().Trim('"').Trim()).ToArray()).ToList();
        int header = cells.FindIndex(row => row.Contains("date", StringComparer.OrdinalIgnoreCase) && row.Contains("amount", StringComparer.OrdinalIgnoreCase));
        if (header < 0)
            return null;
        int Column(string name) => System.Array.FindIndex(cells[header], cell => cell.Equals(name, StringComparison.OrdinalIgnoreCase));
        int date = Column("date"), amount = Column("amount"), type = Column("type"), remark = Column("remark"), balance = Column("balance");
        string Cell(string[] row, int index) => index >= 0 && index < row.Length ? row[index] : "";
        bool Money(string text, out decimal value) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        // With QR settlement the bank pays a day's takings some days later, so the sheet is read that much past the period.
        string comparisonEnd = qr && DateTime.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate) ? endDate.AddDays(delayDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : end;
        bool InPeriod(string day, string last) => string.CompareOrdinal(day, start) >= 0 && string.CompareOrdinal(day, last) <= 0;
        int skipped = 0, skippedUnknown = 0, unknown = 0;
        decimal? finalBalance = null;
        var excel = new List<JsonObject>();
        for (int index = header + 1; index < cells.Count; index++)
        {
            var row = cells[index];
            string kind = Cell(row, type).ToLowerInvariant();
            bool known = kind is "income" or "expense";
            if (!DateTime.TryParse(Cell(row, date), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) || !Money(Cell(row, amount), out var value))
            {
                if (row.Any(cell => cell.Length > 0)) skipped++;
                continue;
            }
            string dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!InPeriod(dayText, comparisonEnd))
            {
                skipped++;
                if (!known) skippedUnknown++;
                continue;
            }
            if (!known) unknown++;
            decimal? rowBalance = Money(Cell(row, balance), out var b) ? b : null;
            finalBalance = rowBalance ?? finalBalance;
            excel.Add(ReconciliationRecord(null, dayText, Cell(row, remark), Math.Abs(value), known ? kind : Cell(row, type), known, known ? (kind == "income" ? 1 : -1) * Math.Abs(value) : null, rowBalance, $"excel-{index + 1}"));
        }

        long accountId = FieldLong(account, "id")!.Value;
        var transactions = store.All("financeTransactions").Where(row => FieldLong(row, "accountId") == accountId).ToList();
        string Day(JsonObject row) => new string((FieldText(row, "entryDate") ?? "").Take(10).ToArray());
        var system = transactions.Where(row => InPeriod(Day(row), end))
            .Select(row => ReconciliationRecord(FieldLong(row, "id"), Day(row), FieldText(row, "remark") ?? "", FieldMoney(row, "amount"), FieldText(row, "type") ?? "", true,
                (FieldText(row, "type") == "income" ? 1 : -1) * FieldMoney(row, "amount"), null, $"system-{FieldLong(row, "id")}")).ToList();
        var systemOnly = system.ToList();
        var excelOnly = excel.ToList();
        int matched = 0;
        foreach (var row in excel.Where(row => row["typeKnown"]!.GetValue<bool>()))
        {
            var match = systemOnly.FirstOrDefault(item => FieldText(item, "recordDate") == FieldText(row, "recordDate") && FieldText(item, "type") == FieldText(row, "type") && FieldMoney(item, "amount") == FieldMoney(row, "amount"));
            if (match is null) continue;
            systemOnly.Remove(match);
            excelOnly.Remove(row);
            matched++;
        }
        int matchedSystem = matched;
        var settlements = new JsonArray();
        decimal gross = 0, fees = 0, net = 0;
        foreach (var day in qr ? systemOnly.Where(row => FieldText(row, "type") == "income").GroupBy(row => FieldText(row, "recordDate")!).ToList() : [])
        {
            decimal dayGross = day.Sum(row => FieldMoney(row, "amount")), fee = Math.Round(dayGross * feeRate, 2), expected = dayGross - fee;
            string paid = DateTime.Parse(day.Key, CultureInfo.InvariantCulture).AddDays(delayDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var payment = excelOnly.FirstOrDefault(row => FieldText(row, "type") == "income" && FieldText(row, "recordDate") == paid && FieldMoney(row, "amount") == expected);
            if (payment is null) continue;
            excelOnly.Remove(payment);
            foreach (var row in day) systemOnly.Remove(row);
            matchedSystem += day.Count();
            gross += dayGross; fees += fee; net += expected;
            settlements.Add(new JsonObject
            {
                ["sourceDate"] = day.Key, ["settlementDate"] = paid, ["systemRecordCount"] = day.Count(), ["grossAmount"] = dayGross, ["feeRate"] = feeRate,
                ["feeAmount"] = fee, ["expectedNetAmount"] = expected, ["excelAmount"] = FieldMoney(payment, "amount"), ["excelRemark"] = FieldText(payment, "remark")
            });
        }

        decimal current = FieldMoney(account, "currentBalance");
        decimal periodEnd = FieldMoney(account, "amount") + transactions.Where(row => string.CompareOrdinal(Day(row), end) <= 0)
            .Sum(row => (FieldText(row, "type") == "income" ? 1 : -1) * FieldMoney(row, "amount"));
        var summary = new JsonObject
        {
            ["excelRecordCount"] = excel.Count, ["systemRecordCount"] = system.Count, ["matchedCount"] = matched + settlements.Count, ["matchedSystemCount"] = matchedSystem,
            ["systemOnlyCount"] = systemOnly.Count, ["excelOnlyCount"] = excelOnly.Count, ["excelFinalBalance"] = finalBalance, ["systemCurrentBalance"] = current,
            ["systemPeriodEndBalance"] = periodEnd, ["currentBalanceDifference"] = finalBalance - current, ["periodEndBalanceDifference"] = finalBalance - periodEnd,
            ["qrSettlementEnabled"] = qr, ["settlementDelayDays"] = delayDays, ["feeRate"] = feeRate, ["qrSettlementMatchCount"] = settlements.Count,
            ["qrMatchedGrossAmount"] = gross, ["qrMatchedFeeAmount"] = fees, ["qrMatchedNetAmount"] = net,
            // The bank keeps the fees of the settled takings, so the books' period end less those fees is what the sheet should show.
            ["adjustedSystemPeriodEndBalance"] = periodEnd - fees, ["adjustedPeriodEndBalanceDifference"] = finalBalance - (periodEnd - fees)
        };
        return new JsonObject
        {
            ["account"] = new JsonObject { ["id"] = accountId, ["name"] = FieldText(account, "name"), ["type"] = FieldText(account, "type"), ["status"] = FieldInt(account, "status") ?? 0 },
            ["startDate"] = start, ["endDate"] = end, ["summary"] = summary, ["settlementMatches"] = settlements,
            ["systemOnlyRecords"] = Array(systemOnly), ["excelOnlyRecords"] = Array(excelOnly),
            ["parseInfo"] = new JsonObject
            {
                ["fileName"] = fileName, ["sheetName"] = Path.GetFileNameWithoutExtension(fileName), ["headerRowNumber"] = header + 1, ["skippedRowCount"] = skipped,
                ["skippedUnknownTypeRowCount"] = skippedUnknown, ["unknownTypeRowCount"] = unknown, ["comparisonEndDate"] = comparisonEnd,
                ["warnings"] = balance < 0 ? new JsonArray("the sheet has no balance column") : new JsonArray()
            }
        };
    }

    static JsonObject ReconciliationRecord(long? id, string date, string remark, decimal amount, string type, bool known, decimal? signed, decimal? balance, string key) => new()
    {
        ["id"] = id, ["recordDate"] = date, ["remark"] = remark, ["amount"] = amount, ["type"] = type, ["typeKnown"] = known,
        ["signedAmount"] = signed, ["balance"] = balance, ["tempKey"] = key
    };
}
