using System.Globalization;
using System.Text.Json.Nodes;
using ExcelDataReader;

namespace StandIn.Server;

/// <summary>
/// The customer pages' answers, read from and written to the stored customers and the customer*
/// collections, in the shapes the client reads: the request-builder family's bare objects under
/// the key names of its hidden-string getters (each its own name), the common envelope for the
/// REST helpers. The stand-in signs in one user at a time: claims go to the signed-in user, and
/// the detail grants the rights of the "customerRights" setting.
/// </summary>
public static partial class Api
{
    static readonly string[] CustomerRowKeys = ["name", "level", "contactName", "contact", "managerName", "agentCompanyName", "createdAt", "taxLevel", "followStatus", "lastContactAt", "nextFollowAt", "serviceNo", "customerCode"];

    /// <summary>The attachment kinds the customer form uploads, and the customer field each fills.</summary>
    static readonly Dictionary<string, string> CustomerFileFields = new() { ["business_license"] = "businessLicenseUrl", ["id_front"] = "idCardFrontUrl", ["id_back"] = "idCardBackUrl" };

    /// <summary>Each stored customer as a list row: every text field present (empty when unset).</summary>
    public static JsonArray CustomerRows(IEnumerable<JsonObject> customers) => Array(customers.Select(customer =>
    {
        var row = new JsonObject { ["id"] = customer["id"]?.DeepClone(), ["isBookkeeping"] = customer["isBookkeeping"]?.GetValue<bool>() ?? false, ["status"] = customer["status"]?.GetValue<int>() ?? 1, ["isDelete"] = customer["isDelete"]?.GetValue<bool>() ?? false, ["sales"] = customer["sales"]?.DeepClone(), ["managerStaffId"] = customer["managerStaffId"]?.DeepClone() };
        foreach (var key in CustomerRowKeys)
            row[key] = customer[key]?.ToString() ?? "";
        return row;
    }));

    /// <summary>The counts of the statistics cards and the five-way split, and the customers per source.</summary>
    public static JsonObject CustomerStatistics(List<JsonObject> customers)
    {
        bool Active(JsonObject row) => (row["status"]?.GetValue<int>() ?? 1) == 1;
        return new JsonObject
        {
            ["totalCustomers"] = customers.Count,
            ["newThisMonth"] = customers.Count(NewThisMonth),
            ["keyCustomers"] = customers.Count(row => row["level"]?.ToString() == "A"),
            ["dealCustomers"] = customers.Count(Deal),
            ["activeCustomers"] = customers.Count(Active),
            ["inactiveCustomers"] = customers.Count(row => !Active(row)),
            ["newFollowUps"] = customers.Count(row => !string.IsNullOrEmpty(row["nextFollowAt"]?.ToString())),
            ["sources"] = new JsonObject(customers.GroupBy(row => row["source"]?.ToString() ?? "").Where(group => group.Key.Length > 0)
                .Select(group => KeyValuePair.Create(group.Key, (JsonNode?)group.Count())))
        };
    }

    /// <summary>A customer created this month (the month of its creation time).</summary>
    public static bool NewThisMonth(JsonObject row) => row["createdAt"]?.ToString().StartsWith(DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture)) == true;

    /// <summary>A customer that has bookkeeping opened: a deal.</summary>
    public static bool Deal(JsonObject row) => row["isBookkeeping"]?.GetValue<bool>() == true;

    /// <summary>The customer with its industry's name and the rights the stand-in's signed-in user holds on it.</summary>
    public static JsonObject WithRights(Store store, JsonObject customer)
    {
        customer["industryName"] = store.Find("industries", Long(customer, "industryId"))?["name"]?.DeepClone();
        foreach (var (key, value) in store.Settings["customerRights"]?.AsObject() ?? [])
            customer[key] = value?.DeepClone();
        return customer;
    }

    /// <summary>The users as options: id and name.</summary>
    public static JsonArray UserOptions(Store store) =>
        Array(store.All("users").Select(user => new JsonObject { ["id"] = user["id"]?.DeepClone(), ["name"] = user["name"]?.DeepClone() }));

    /// <summary>The customers whose name holds the keyword (all for none).</summary>
    public static IEnumerable<JsonObject> CustomersNamed(Store store, string? keyword) =>
        store.All("customers").Where(row => string.IsNullOrWhiteSpace(keyword) || Contains(row, "name", keyword.Trim()));

    /// <summary>The rows of a collection that belong to the customer.</summary>
    public static IEnumerable<JsonObject> OfCustomer(Store store, string collection, long customerId) =>
        store.All(collection).Where(row => Long(row, "customerId") == customerId);

    /// <summary>Gives a customer without a manager to the signed-in user; one that has a manager is refused.</summary>
    public static IResult Claim(Store store, long id)
    {
        if (store.Find("customers", id) is not { } customer)
            return NotFound("customers", id);
        if (Long(customer, "managerId") != 0)
            return Results.Json(new { code = 409, message = $"customers {id} already has a manager" }, statusCode: 409);
        var user = SignedInUser(store);
        return Ok(store.Update("customers", id, new JsonObject { ["managerId"] = user["id"]?.DeepClone(), ["managerName"] = user["name"]?.DeepClone() }));
    }

    /// <summary>Moves the customers to the new manager, or, when an agent is given, to that agent; answers the count moved.</summary>
    public static IResult Transfer(Store store, JsonObject body)
    {
        var agentId = Long(body, "newAgentUserId");
        var changes = agentId > 0
            ? store.Find("customerAgents", agentId) is { } agent ? new JsonObject { ["agentUserId"] = agentId, ["agentCompanyName"] = agent["companyName"]?.DeepClone() } : null
            : store.Find("users", Long(body, "newManagerId")) is { } manager ? new JsonObject { ["managerId"] = manager["id"]?.DeepClone(), ["managerName"] = manager["name"]?.DeepClone() } : null;
        if (changes is null)
            return Results.Json(new { code = 400, message = "no such manager or agent" }, statusCode: 400);
        var ids = body["customerIds"]?.AsArray().Select(id => id!.GetValue<long>()) ?? [];
        return Plain(new JsonObject { ["ia"] = ids.Count(id => store.Update("customers", id, changes) is not null) });
    }

    /// <summary>Merges the other customers into the primary one: their follow-ups and plans move to it, then they are removed.</summary>
    public static IResult Merge(Store store, JsonObject body)
    {
        var primary = Long(body, "primaryCustomerId");
        var ids = (body["customerIds"]?.AsArray().Select(id => id!.GetValue<long>()) ?? []).Distinct().ToList();
        if (!ids.Contains(primary) || ids.Count < 2 || ids.Any(id => store.Find("customers", id) is null))
            return Results.Json(new { code = 400, message = "the primary customer and at least one other stored customer are needed" }, statusCode: 400);
        var merged = ids.Where(id => id != primary).ToList();
        foreach (var collection in new[] { "customerFollows", "customerFollowPlans" })
            foreach (var row in store.All(collection).Where(row => merged.Contains(Long(row, "customerId"))))
                store.Update(collection, Long(row, "id"), new JsonObject { ["customerId"] = primary });
        merged.ForEach(id => store.Remove("customers", id));
        return Plain(new JsonObject { ["primaryCustomerId"] = primary, ["mergedCustomerIds"] = new JsonArray(merged.Select(id => (JsonNode)id).ToArray()) });
    }

    /// <summary>
    /// Reads the first sheet of the workbook: the header row names the customer fields, each later
    /// row is a customer; a row without a name fails.
    /// </summary>
    public static IResult Import(Store store, IFormFile? file)
    {
        if (file is null)
            return Results.Json(new { code = 400, message = "no file" }, statusCode: 400);
        // The reader asks for the Windows code pages, which .NET holds apart.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateReader(file.OpenReadStream());
        var errors = new JsonArray();
        var header = new List<string>();
        var success = 0;
        for (var line = 1; reader.Read(); line++)
        {
            var values = Enumerable.Range(0, reader.FieldCount).Select(column => Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture)?.Trim() ?? "").ToList();
            if (line == 1)
            {
                header = values;
                continue;
            }
            var customer = new JsonObject();
            for (var column = 0; column < header.Count && column < values.Count; column++)
                if (header[column].Length > 0 && values[column].Length > 0)
                    customer[header[column]] = values[column];
            if (customer.Count == 0)
                continue;
            if (customer["name"] is null)
            {
                errors.Add($"row {line}: name is required");
                continue;
            }
            customer["createdAt"] = Now();
            customer["status"] = 1;
            store.Add("customers", customer);
            success++;
        }
        return Plain(new JsonObject { ["successCount"] = success, ["failedCount"] = errors.Count, ["errors"] = errors });
    }

    /// <summary>Keeps an uploaded file of the customer; a form attachment becomes the customer's link to it.</summary>
    public static IResult Upload(Store store, long customerId, IFormCollection form)
    {
        if (store.Find("customers", customerId) is null || form.Files["iz"] is not { } file)
            return NotFound("customers", customerId);
        using var content = new MemoryStream();
        file.CopyTo(content);
        var kind = form["iy"].ToString();
        var stored = store.Add("customerFiles", new JsonObject { ["customerId"] = customerId, ["kind"] = kind, ["fileName"] = file.FileName, ["contentType"] = file.ContentType, ["content"] = Convert.ToBase64String(content.ToArray()) });
        if (CustomerFileFields.TryGetValue(kind, out var field))
            store.Update("customers", customerId, new JsonObject { [field] = $"gj{customerId}gK{Long(stored, "id")}" });
        return Ok(new JsonObject { ["id"] = stored["id"]?.DeepClone() });
    }

    public static IResult CustomerFile(Store store, long customerId, long fileId) =>
        store.Find("customerFiles", fileId) is { } file && Long(file, "customerId") == customerId
            ? Results.File(Convert.FromBase64String(file["content"]!.ToString()), file["contentType"]?.ToString() ?? "application/octet-stream", file["fileName"]?.ToString())
            : NotFound("customerFiles", fileId);

    /// <summary>The detail's totals: sales from the orders, payments, and the counts of orders and of the stored tickets.</summary>
    public static IResult CustomerStats(Store store, long id)
    {
        if (store.Find("customers", id) is null)
            return Plain(new JsonObject { ["io"] = "ip" });
        decimal Sum(string collection) => OfCustomer(store, collection, id).Sum(row => row["amount"]?.GetValue<decimal>() ?? 0);
        return Plain(new JsonObject
        {
            ["io"] = "ok",
            ["is"] = new JsonObject { ["totalSales"] = Sum("customerOrders"), ["totalPayment"] = Sum("customerPayments"), ["orderCount"] = OfCustomer(store, "customerOrders", id).Count(), ["ticketCount"] = OfCustomer(store, "tickets", id).Count() }
        });
    }

    /// <summary>The customer's records per tab (its tickets as the ticket pages list them); a received document's id is a text key.</summary>
    public static JsonObject BusinessRecords(Store store, long id) => new()
    {
        ["orders"] = Array(OfCustomer(store, "customerOrders", id)),
        ["contracts"] = Array(OfCustomer(store, "customerContracts", id).Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["contractNumber"] = row["contractNumber"]?.DeepClone(), ["contractName"] = row["contractName"]?.DeepClone(), ["amount"] = row["amount"]?.DeepClone(), ["status"] = row["status"]?.DeepClone(), ["signingDate"] = row["startDate"]?.DeepClone() })),
        ["tickets"] = Array(OfCustomer(store, "tickets", id).Select(ticket => TicketView(store, ticket, false))),
        ["payments"] = Array(OfCustomer(store, "customerPayments", id)),
        ["reportBusinesses"] = Array(OfCustomer(store, "customerReportBusinesses", id)),
        ["archives"] = Array(OfCustomer(store, "customerArchives", id)),
        ["receivedDocuments"] = Array(OfCustomer(store, "customerReceivedDocuments", id).Select(row =>
        {
            row["id"] = Long(row, "id").ToString(CultureInfo.InvariantCulture);
            row.Remove("content");
            return row;
        }))
    };

    /// <summary>The download address of a received document of the customer that has a file.</summary>
    public static IResult ReceivedDocumentLink(Store store, long customerId, JsonObject body)
    {
        var key = long.TryParse(body["documentKey"]?.ToString(), out var id) ? id : 0;
        return OfCustomer(store, "customerReceivedDocuments", customerId).FirstOrDefault(row => Long(row, "id") == key && row["hasFile"]?.GetValue<bool>() == true) is null
            ? Plain(new JsonObject { ["nc"] = "failed", ["nf"] = $"customerReceivedDocuments {key} has no file" })
            : Plain(new JsonObject { ["nc"] = "nd", ["jo"] = new JsonObject { ["ni"] = $"/customer-documents/{key}" } });
    }

    /// <summary>
    /// Stands in for the company registry: each stored customer keeps its registration status and
    /// is stamped as synced now; an id the store lacks fails.
    /// </summary>
    public static IResult SyncCompanyStatus(Store store, JsonObject body)
    {
        var items = new JsonArray();
        foreach (var id in body["customerIds"]?.AsArray().Select(id => id!.GetValue<long>()) ?? [])
        {
            var synced = store.Update("customers", id, new JsonObject { ["companyStatusSyncedAt"] = Now() });
            items.Add(synced is null
                ? new JsonObject { ["id"] = id, ["success"] = false, ["message"] = $"customers {id} not found" }
                : new JsonObject { ["id"] = id, ["success"] = true, ["message"] = "", ["registrationStatus"] = synced["registrationStatus"]?.ToString() ?? "", ["companyStatusSyncedAt"] = synced["companyStatusSyncedAt"]?.DeepClone() });
        }
        return Plain(new JsonObject { ["de1"] = new JsonObject { ["ml"] = items } });
    }

    /// <summary>
    /// The contracts with their customers' names, filtered by keyword (customer, number or name) and
    /// status ("all" for any), one page of them; a contract id asks for that one contract alone (none
    /// when there is no such contract).
    /// </summary>
    public static IResult CustomerContracts(Store store, IQueryCollection query)
    {
        var customers = store.All("customers").ToDictionary(row => Long(row, "id"), row => row["name"]?.ToString() ?? "");
        var rows = store.All("customerContracts").Select(row =>
        {
            row["customerName"] = customers.GetValueOrDefault(Long(row, "customerId"), "");
            row["contractAmount"] = (row["amount"]?.GetValue<decimal>() ?? 0).ToString("0.00", CultureInfo.InvariantCulture);
            row.Remove("amount");
            return row;
        }).ToList();
        if (long.TryParse(query["contractId"], out var contractId) && contractId > 0)
        {
            if (rows.FirstOrDefault(row => Long(row, "id") == contractId) is not { } contract)
                return Plain(new JsonObject { ["0"] = new JsonArray() });
            contract["ua"] = contractId;
            return Plain(new JsonObject { ["tz"] = contract });
        }
        var keyword = query["keyword"].ToString().Trim();
        var status = query["status"].ToString();
        var page = int.TryParse(query["page"], out var number) ? Math.Max(1, number) : 1;
        var limit = int.TryParse(query["limit"], out var size) && size > 0 ? size : rows.Count;
        var found = rows.Where(row => (keyword.Length == 0 || Contains(row, "customerName", keyword) || Contains(row, "contractNumber", keyword) || Contains(row, "contractName", keyword))
            && (status is "" or "all" || row["status"]?.ToString() == status));
        return Plain(new JsonObject { ["0"] = Array(found.Skip((page - 1) * limit).Take(limit)) });
    }
}
