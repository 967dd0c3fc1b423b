using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The inventory area (and the order-sale area, which reads the same data): the catalog, products,
/// stock by warehouse, movements, documents (sales, purchases and their returns) with their lines,
/// and uploaded files. Kinds are the client's constants (ClientApi.Sale ..., LookupKind.Customer),
/// each its own name; the movement directions are the client's getters kf (in) and Jv (out).
/// </summary>
public static partial class Api
{
    const int InventoryPageSize = 30;
    const string Sale = "Sale", SaleReturn = "SaleReturn", Purchase = "Purchase", PurchaseReturn = "PurchaseReturn";
    const string CustomerKind = "Customer", CategoryKind = "Category", UnitKind = "product-unit", SalesKind = "sales", In = "kf", Out = "Jv";

    /// <summary>The rights of the signed-in user and the catalog lookups (pick lists of people and customers left out).</summary>
    public static IResult InventoryCatalog(Store store)
    {
        var rights = store.Settings["inventoryRights"]?.DeepClone() as JsonObject ?? new JsonObject();
        rights["lookups"] = Array(store.All("inventoryLookups").Where(row => Inv.Text(row, "kind") is not (SalesKind or CustomerKind)));
        return Ok(rights);
    }

    /// <summary>A page of products (goods or services), or, without the service flag, a product saved.</summary>
    public static IResult Products(Store store, HttpRequest request, JsonObject body) =>
        request.Query.ContainsKey("service")
            ? Ok(InventoryPage(ProductRows(store, body).Where(row => Inv.Bool(row, "service") == string.Equals(request.Query["service"], "True", StringComparison.OrdinalIgnoreCase)), body))
            : SaveProduct(store, body);

    /// <summary>Everything that can be sold, goods and services, with its stock.</summary>
    public static IResult SaleProducts(Store store, JsonObject query) =>
        Ok(InventoryPage(ProductRows(store, query).Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["unitId"] = row["unitId"]?.DeepClone(), ["salePrice"] = row["salePrice"]?.DeepClone(), ["stock"] = row["stock"]?.DeepClone(), ["service"] = row["service"]?.DeepClone() }), query));

    /// <summary>Stock of each product in each warehouse; warningOnly keeps those at or below their warning quantity.</summary>
    public static IResult Balances(Store store, JsonObject query)
    {
        var names = LookupNames(store);
        var products = store.All("inventoryProducts").ToDictionary(row => Inv.Key(row, "id"));
        var rows = store.All("inventoryStocks")
            .Where(stock => products.ContainsKey(Inv.Key(stock, "productId")))
            .Select(stock => (Stock: stock, Product: products[Inv.Key(stock, "productId")]))
            .Where(item => ProductMatches(store, item.Product, query) && (Inv.Id(query, "warehouseId") is not > 0 || Inv.Id(item.Stock, "warehouseId") == Inv.Id(query, "warehouseId")))
            .Where(item => !Inv.Bool(query, "warningOnly") || Inv.Num(item.Stock, "quantity") <= Inv.Num(item.Product, "warningQuantity"))
            .Select(item => new JsonObject
            {
                ["product"] = Inv.Text(item.Product, "name"), ["code"] = Inv.Text(item.Product, "code"),
                ["category"] = NameOf(names, Inv.Id(item.Product, "categoryId")), ["warehouse"] = NameOf(names, Inv.Id(item.Stock, "warehouseId")),
                ["unit"] = NameOf(names, Inv.Id(item.Product, "unitId")), ["quantity"] = Inv.Num(item.Stock, "quantity"),
                ["costPrice"] = Inv.Num(item.Product, "costPrice"), ["amount"] = Inv.Num(item.Stock, "quantity") * Inv.Num(item.Product, "costPrice"),
                ["warningQuantity"] = Inv.Num(item.Product, "warningQuantity")
            }).ToList();
        return Ok(InventoryPage(rows, query, rows.Sum(row => Inv.Num(row, "quantity")), rows.Sum(row => Inv.Num(row, "amount"))));
    }

    /// <summary>Movements, newest first; quantity sums what came in and outgoing what went out.</summary>
    public static IResult Movements(Store store, JsonObject query)
    {
        var names = LookupNames(store);
        var products = store.All("inventoryProducts").ToDictionary(row => Inv.Key(row, "id"));
        var direction = Inv.Text(query, "direction");
        var from = Inv.Text(query, "from");
        var to = Inv.Text(query, "to");
        var rows = store.All("inventoryMovements")
            .Where(move => products.TryGetValue(Inv.Key(move, "productId"), out var product) && ProductMatches(store, product, query))
            .Where(move => (Inv.Id(query, "warehouseId") is not > 0 || Inv.Id(move, "warehouseId") == Inv.Id(query, "warehouseId"))
                && (Inv.Id(query, "customerId") is not > 0 || Inv.Id(move, "customerId") == Inv.Id(query, "customerId"))
                && (Inv.Id(query, "productId") is not > 0 || Inv.Id(move, "productId") == Inv.Id(query, "productId"))
                && (direction != In || Inv.Num(move, "incoming") > 0) && (direction != Out || Inv.Num(move, "outgoing") > 0)
                && (from == "" || string.CompareOrdinal(Inv.Text(move, "date"), from) >= 0) && (to == "" || string.CompareOrdinal(Inv.Text(move, "date"), to) <= 0))
            .OrderByDescending(move => Inv.Text(move, "date")).ThenByDescending(move => Inv.Id(move, "id"))
            .Select(move => new JsonObject
            {
                ["date"] = Inv.Text(move, "date"), ["product"] = Inv.Text(products[Inv.Key(move, "productId")], "name"),
                ["warehouse"] = NameOf(names, Inv.Id(move, "warehouseId")), ["customer"] = NameOf(names, Inv.Id(move, "customerId"), null),
                ["salesperson"] = NameOf(names, Inv.Id(move, "salesId")), ["kind"] = Inv.Text(move, "kind"),
                ["incoming"] = Inv.Num(move, "incoming"), ["outgoing"] = Inv.Num(move, "outgoing"),
                ["category"] = NameOf(names, Inv.Id(products[Inv.Key(move, "productId")], "categoryId")),
                ["orderId"] = move["orderId"]?.DeepClone(), ["expenseId"] = move["expenseId"]?.DeepClone()
            }).ToList();
        return Ok(InventoryPage(rows, query, rows.Sum(row => Inv.Num(row, "incoming")), 0, rows.Sum(row => Inv.Num(row, "outgoing"))));
    }

    /// <summary>
    /// The documents a kind works on: sales for sales and sale returns, purchases for purchases and
    /// purchase returns; a return sees only documents with something left to return.
    /// </summary>
    public static IResult InventorySources(Store store, string? kind, string? keyword, string? from, string? to)
    {
        var names = LookupNames(store);
        var rows = store.All("inventoryOperations")
            .Where(doc => Inv.Text(doc, "kind") == BaseKind(kind))
            .Where(doc => string.IsNullOrEmpty(keyword) || DocumentName(doc, names).Contains(keyword, StringComparison.OrdinalIgnoreCase) || NameOf(names, Inv.Id(doc, "customerId")).Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .Where(doc => (string.IsNullOrEmpty(from) || string.CompareOrdinal(Inv.Text(doc, "date"), from) >= 0) && (string.IsNullOrEmpty(to) || string.CompareOrdinal(Inv.Text(doc, "date"), to) <= 0))
            .Where(doc => !IsReturn(kind) || DocumentLines(store, Inv.Id(doc, "id")).Any(line => Remaining(store, line) > 0))
            .Select(doc => new JsonObject
            {
                ["id"] = Inv.Id(doc, "id"), ["referenceId"] = Inv.Id(doc, "id"), ["name"] = DocumentName(doc, names),
                ["customer"] = NameOf(names, Inv.Id(doc, "customerId")), ["warehouse"] = NameOf(names, Inv.Id(doc, "warehouseId")),
                ["amount"] = Inv.Num(doc, "total"), ["discount"] = Inv.Num(doc, "discount"), ["gross"] = Inv.Num(doc, "gross"),
                ["businessDate"] = Inv.Text(doc, "date"), ["paymentDate"] = ""
            });
        return Ok(Array(rows));
    }

    /// <summary>A document's lines; for a return kind, what is left to return of each.</summary>
    public static IResult InventorySourceLines(Store store, long id, string? kind)
    {
        if (store.Find("inventoryOperations", id) is not { } doc || Inv.Text(doc, "kind") != BaseKind(kind))
            return NotFound("inventoryOperations", id);
        var products = store.All("inventoryProducts").ToDictionary(row => Inv.Key(row, "id"));
        var fractional = store.All("inventoryLookups").Where(row => Inv.Text(row, "kind") == UnitKind && Inv.Bool(row, "fractional")).Select(row => Inv.Id(row, "id")).ToHashSet();
        var rows = DocumentLines(store, id)
            .Select(line => (Line: line, Quantity: IsReturn(kind) ? Remaining(store, line) : Inv.Num(line, "quantity"), Product: products.GetValueOrDefault(Inv.Key(line, "productId")) ?? new JsonObject()))
            .Where(item => item.Quantity > 0)
            .Select(item => new JsonObject
            {
                ["id"] = Inv.Id(item.Line, "id"), ["productId"] = Inv.Id(item.Line, "productId"), ["name"] = Inv.Text(item.Product, "name"),
                ["quantity"] = item.Quantity, ["unitPrice"] = Inv.Num(item.Line, "unitPrice"), ["total"] = Math.Round(item.Quantity * Inv.Num(item.Line, "unitPrice"), 2, MidpointRounding.AwayFromZero),
                ["categoryId"] = Inv.Id(item.Product, "categoryId"), ["searchText"] = Inv.Text(item.Product, "name") + " " + Inv.Text(item.Product, "code"),
                ["fractional"] = fractional.Contains(Inv.Id(item.Product, "unitId")), ["stock"] = StockOf(store, Inv.Id(item.Line, "productId"), Inv.Id(doc, "warehouseId"))
            });
        return Ok(Array(rows));
    }

    /// <summary>
    /// Creates a document: a sale or purchase return takes its customer and warehouse from the source
    /// and may return no more than is left; sales and purchase returns need the stock. Stock and
    /// movements follow. The same request key answers the document it already created.
    /// </summary>
    public static IResult CreateInventoryOperation(Store store, JsonObject input)
    {
        var kind = Inv.Text(input, "kind");
        if (store.All("inventoryOperations").FirstOrDefault(doc => Inv.Text(doc, "requestKey") == Inv.Text(input, "requestKey") && Inv.Text(input, "requestKey") != "") is { } done)
            return Ok(new JsonObject { ["id"] = Inv.Id(done, "id"), ["orderId"] = null, ["expenseId"] = null });
        if (kind is not (Sale or SaleReturn or Purchase or PurchaseReturn))
            return InventoryError("unknown kind " + kind);
        var lines = (input["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (lines.Count == 0 || lines.Any(line => Inv.Num(line, "quantity") <= 0))
            return InventoryError("no lines to book");
        JsonObject? source = null;
        if (IsReturn(kind))
        {
            source = store.Find("inventoryOperations", Inv.Id(input, "sourceId") ?? 0);
            if (source is null || Inv.Text(source, "kind") != BaseKind(kind))
                return InventoryError("the source document does not exist");
            var sourceLines = DocumentLines(store, Inv.Id(source, "id")).ToDictionary(line => Inv.Key(line, "id"));
            if (lines.Any(line => !sourceLines.TryGetValue(Inv.Key(line, "sourceLineId"), out var sourceLine) || Inv.Id(sourceLine, "productId") != Inv.Id(line, "productId") || Remaining(store, sourceLine) < Inv.Num(line, "quantity")))
                return InventoryError("more returned than is left on the source document");
        }
        else if (Inv.Id(input, "customerId") is not > 0 || Inv.Id(input, "warehouseId") is not > 0)
            return InventoryError("customer and warehouse are required");
        var customerId = source is null ? Inv.Id(input, "customerId") : Inv.Id(source, "customerId");
        var warehouseId = source is null ? Inv.Id(input, "warehouseId") : Inv.Id(source, "warehouseId");
        var outgoing = kind is Sale or PurchaseReturn;
        var products = store.All("inventoryProducts").ToDictionary(row => Inv.Key(row, "id"));
        if (lines.Any(line => !products.ContainsKey(Inv.Key(line, "productId"))))
            return InventoryError("unknown product");
        if (outgoing && lines.Where(line => !Inv.Bool(products[Inv.Key(line, "productId")], "service")).GroupBy(line => Inv.Key(line, "productId")).Any(group => StockOf(store, group.Key, warehouseId) < group.Sum(line => Inv.Num(line, "quantity"))))
            return InventoryError("not enough stock");
        var gross = lines.Sum(line => Math.Round(Inv.Num(line, "quantity") * Inv.Num(line, "unitPrice"), 2, MidpointRounding.AwayFromZero));
        var date = Inv.Text(input, "date");
        var doc = store.Add("inventoryOperations", new JsonObject
        {
            ["kind"] = kind, ["requestKey"] = Inv.Text(input, "requestKey"), ["sourceId"] = source?["id"]?.DeepClone(), ["customerId"] = customerId, ["warehouseId"] = warehouseId,
            ["salesId"] = input["salesId"]?.DeepClone(), ["channelId"] = input["channelId"]?.DeepClone(), ["date"] = date, ["remark"] = Inv.Text(input, "remark"),
            ["freight"] = Inv.Num(input, "freight"), ["discount"] = Inv.Num(input, "discount"), ["gross"] = gross, ["total"] = gross + Inv.Num(input, "freight") - Inv.Num(input, "discount"),
            ["orderName"] = input["orderName"]?.DeepClone(), ["paymentTerms"] = input["paymentTerms"]?.DeepClone(), ["attachments"] = input["attachments"]?.DeepClone()
        });
        var id = Inv.Id(doc, "id");
        foreach (var line in lines)
        {
            var productId = Inv.Key(line, "productId");
            var quantity = Inv.Num(line, "quantity");
            store.Add("inventoryOperationLines", new JsonObject { ["operationId"] = id, ["productId"] = productId, ["quantity"] = quantity, ["unitPrice"] = Inv.Num(line, "unitPrice"), ["sourceLineId"] = line["sourceLineId"]?.DeepClone() });
            if (Inv.Bool(products[productId], "service"))
                continue;
            ChangeStock(store, productId, warehouseId, outgoing ? -quantity : quantity);
            store.Add("inventoryMovements", new JsonObject { ["date"] = date, ["productId"] = productId, ["warehouseId"] = warehouseId, ["customerId"] = customerId, ["salesId"] = input["salesId"]?.DeepClone(), ["kind"] = kind, ["incoming"] = outgoing ? 0 : quantity, ["outgoing"] = outgoing ? quantity : 0, ["operationId"] = id });
        }
        return Ok(new JsonObject { ["id"] = id, ["orderId"] = null, ["expenseId"] = null });
    }

    /// <summary>A customer created from a name typed in the sale dialog (the existing one when the name is taken).</summary>
    public static IResult QuickInventoryCustomer(Store store, JsonObject body)
    {
        var name = Inv.Text(body, "name").Trim();
        if (name == "")
            return InventoryError("name is required");
        var row = store.All("inventoryLookups").FirstOrDefault(item => Inv.Text(item, "kind") == CustomerKind && Inv.Text(item, "name") == name)
            ?? store.Add("inventoryLookups", new JsonObject { ["kind"] = CustomerKind, ["name"] = name, ["managerName"] = "" });
        return Ok(new JsonObject { ["id"] = Inv.Id(row, "id"), ["name"] = name, ["managerName"] = Inv.Text(row, "managerName") });
    }

    /// <summary>Keeps an uploaded file (its name and size) and answers where it lies.</summary>
    public static async Task<IResult> UploadInventoryFile(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.GetFile("file") is not { Length: > 0 } file)
            return InventoryError("no file");
        var row = store.Add("inventoryFiles", new JsonObject { ["name"] = file.FileName, ["size"] = file.Length });
        return Ok(new JsonObject { ["url"] = "/api/desktop/inventory/files/" + Inv.Id(row, "id"), ["name"] = file.FileName });
    }

    static IResult SaveProduct(Store store, JsonObject input)
    {
        if (input["product"] is not JsonObject product || Inv.Text(product, "name").Trim() == "")
            return InventoryError("a product needs a name");
        foreach (var computed in new[] { "stock", "category", "unit", "supplier" })
            product.Remove(computed);
        var id = Inv.Id(product, "id") ?? 0;
        if (id > 0)
            return store.Update("inventoryProducts", id, product) is null ? NotFound("inventoryProducts", id) : Ok(id);
        product.Remove("id");
        id = Inv.Id(store.Add("inventoryProducts", product), "id") ?? 0;
        if (Inv.Id(input, "warehouseId") is > 0 && Inv.Num(input, "initialStock") > 0)
            ChangeStock(store, id, Inv.Id(input, "warehouseId"), Inv.Num(input, "initialStock"));
        return Ok(id);
    }

    static IEnumerable<JsonObject> ProductRows(Store store, JsonObject query)
    {
        var names = LookupNames(store);
        return store.All("inventoryProducts").Where(product => ProductMatches(store, product, query)).Select(product =>
        {
            product["stock"] = StockOf(store, Inv.Id(product, "id"), Inv.Id(query, "warehouseId"));
            product["category"] = NameOf(names, Inv.Id(product, "categoryId"));
            product["unit"] = NameOf(names, Inv.Id(product, "unitId"));
            product["supplier"] = NameOf(names, Inv.Id(product, "supplierId"));
            return product;
        });
    }

    /// <summary>Keyword over name, code, barcode and model; a category filter takes its sub-categories too.</summary>
    static bool ProductMatches(Store store, JsonObject product, JsonObject query)
    {
        var keyword = Inv.Text(query, "keyword").Trim();
        return (keyword == "" || new[] { "name", "code", "barcode", "model" }.Any(key => Inv.Text(product, key).Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            && InCategory(store, Inv.Id(product, "categoryId"), Inv.Id(query, "secondaryCategoryId") is > 0 ? Inv.Id(query, "secondaryCategoryId") : Inv.Id(query, "categoryId"));
    }

    static bool InCategory(Store store, long? category, long? filter)
    {
        for (var depth = 0; filter is > 0 && depth < 4; depth++)
        {
            if (category is null)
                return false;
            if (category == filter)
                return true;
            category = store.Find("inventoryLookups", category.Value) is { } row ? Inv.Id(row, "parentId") : null;
        }
        return filter is not > 0;
    }

    static JsonObject InventoryPage(IEnumerable<JsonObject> rows, JsonObject query, decimal quantity = 0, decimal amount = 0, decimal outgoing = 0)
    {
        var list = rows.ToList();
        var page = (int)Math.Max(1, Inv.Id(query, "page") ?? 1);
        return new JsonObject { ["items"] = Array(list.Skip((page - 1) * InventoryPageSize).Take(InventoryPageSize)), ["total"] = list.Count, ["quantity"] = quantity, ["amount"] = amount, ["outgoing"] = outgoing };
    }

    static Dictionary<long, string> LookupNames(Store store) =>
        store.All("inventoryLookups").GroupBy(row => Inv.Id(row, "id") ?? 0).ToDictionary(group => group.Key, group => Inv.Text(group.First(), "name"));

    static string? NameOf(Dictionary<long, string> names, long? id, string? fallback = "") => id is { } key && names.TryGetValue(key, out var name) ? name : fallback;

    static decimal StockOf(Store store, long? productId, long? warehouseId) =>
        store.All("inventoryStocks").Where(stock => Inv.Id(stock, "productId") == productId && (warehouseId is not > 0 || Inv.Id(stock, "warehouseId") == warehouseId)).Sum(stock => Inv.Num(stock, "quantity"));

    static void ChangeStock(Store store, long? productId, long? warehouseId, decimal change)
    {
        if (store.All("inventoryStocks").FirstOrDefault(stock => Inv.Id(stock, "productId") == productId && Inv.Id(stock, "warehouseId") == warehouseId) is { } row)
            store.Update("inventoryStocks", Inv.Id(row, "id")!.Value, new JsonObject { ["quantity"] = Inv.Num(row, "quantity") + change });
        else
            store.Add("inventoryStocks", new JsonObject { ["productId"] = productId, ["warehouseId"] = warehouseId, ["quantity"] = change });
    }

    static IEnumerable<JsonObject> DocumentLines(Store store, long? documentId) =>
        store.All("inventoryOperationLines").Where(line => Inv.Id(line, "operationId") == documentId);

    static decimal Remaining(Store store, JsonObject line) =>
        Inv.Num(line, "quantity") - store.All("inventoryOperationLines").Where(other => Inv.Id(other, "sourceLineId") == Inv.Id(line, "id")).Sum(other => Inv.Num(other, "quantity"));

    static string DocumentName(JsonObject doc, Dictionary<long, string> names) =>
        Inv.Text(doc, "orderName") is { Length: > 0 } name ? name : Inv.Text(doc, "date") + " " + NameOf(names, Inv.Id(doc, "customerId"));

    static string BaseKind(string? kind) => kind is SaleReturn ? Sale : kind is PurchaseReturn ? Purchase : kind ?? "";

    static bool IsReturn(string? kind) => kind is SaleReturn or PurchaseReturn;

    static IResult InventoryError(string message) => Results.Json(new JsonObject { ["code"] = 400, ["message"] = message }, statusCode: 400);

    /// <summary>Reads a row's values whatever JSON form they were stored in.</summary>
    static class Inv
    {
        public static string Text(JsonObject row, string key) => row[key] switch { JsonValue value when value.TryGetValue<string>(out var text) => text, null => "", var node => node.ToJsonString() };

        public static decimal Num(JsonObject row, string key) => decimal.TryParse(Text(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

        public static long? Id(JsonObject row, string key) => decimal.TryParse(Text(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (long)value : null;

        public static long Key(JsonObject row, string key) => Id(row, key) ?? 0;

        public static bool Bool(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
    }
}
