using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The customer records and their follow-ups (ClientApi.CustomerManagement), on the "customers", "customerFollows"
/// and "customerFollowPlans" collections. Paths are as the client requests them.
/// </summary>
public static partial class Routes
{
    static void MapCustomers(WebApplication app, Store store)
    {
        app.MapGet("/api/customers", (HttpRequest request) => Api.CustomerList(store.All("customers"), request.Query));
        app.MapGet("/in{id:long}", (long id) => Api.Record(store.All("customers").Select(row => Api.WithRights(store, row)).ToList(), id));
        app.MapPost("/ig", (JsonObject body) => Api.Plain(new JsonObject { ["ih"] = Api.Number(store.Add("customers", Customer(body)), "id") }));
        app.MapPost("/ij{id:long}", (long id, JsonObject body) => store.Update("customers", id, Given(body)) is null ? Api.NotFound("customers", id) : Api.Plain(new JsonObject { ["ik"] = true }));
        app.MapGet("/uc{id:long}ud", (long id) => Api.Plain(Api.Array(store.All("customerFollows").Where(row => Api.Number(row, "customerId") == id))));
        app.MapPost("/uc{id:long}ud", (long id, JsonObject body) => store.Find("customers", id) is null ? Api.NotFound("customers", id) : Api.Ok(store.Add("customerFollows", new JsonObject { ["customerId"] = id, ["content"] = body["content"]?.DeepClone(), ["operatorName"] = Api.SignedInUser(store)["name"]?.DeepClone(), ["followTime"] = Api.Now() })));
        app.MapGet("/ue{id:long}ud", (long id) => Api.Plain(Api.Array(store.All("customerFollowPlans").Where(row => Api.Number(row, "customerId") == id))));
        app.MapPost("/uf{id:long}ug", (long id, JsonObject body) => store.Find("customers", id) is not { } customer ? Api.NotFound("customers", id) : Api.Ok(store.Add("customerFollowPlans", new JsonObject { ["customerId"] = id, ["customerName"] = customer["name"]?.DeepClone(), ["title"] = body["title"]?.DeepClone(), ["note"] = body["note"]?.DeepClone(), ["followAt"] = body["followAt"]?.DeepClone(), ["status"] = "待跟进" })));
        app.MapPost("/ue{id:long}ui{planId:long}uj", (long id, long planId) => store.Find("customerFollowPlans", planId) is { } plan && Api.Number(plan, "customerId") == id ? Api.Ok(store.Update("customerFollowPlans", planId, new JsonObject { ["status"] = "已完成" })) : Api.NotFound("customerFollowPlans", planId));
    }

    /// <summary>A new customer as sent, stamped with its creation time.</summary>
    static JsonObject Customer(JsonObject body)
    {
        body = Given(body);
        body["createdAt"] = Api.Now();
        return body;
    }

    /// <summary>The fields that were given: a null (an unset choice) is not stored.</summary>
    static JsonObject Given(JsonObject body)
    {
        foreach (var key in body.Where(pair => pair.Value is null || pair.Value.GetValueKind() == System.Text.Json.JsonValueKind.Null).Select(pair => pair.Key).ToList())
            body.Remove(key);
        return body;
    }
}
