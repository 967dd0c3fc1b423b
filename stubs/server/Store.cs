using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The stand-in's data: named collections of JSON rows kept in memory, seeded from the files in
/// seed/ (each an object of collections; "settings" is an object, not a collection).
/// Every row has a numeric "id"; new rows get the next id of the whole store.
/// </summary>
public sealed class Store
{
    private readonly Dictionary<string, List<JsonObject>> _collections = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private long _nextId = 1;

    public JsonObject Settings { get; private set; } = new();

    /// <summary>The user the last login token was answered for (the stand-in signs in one user at a time).</summary>
    public long SignedInId { get; set; }

    public static Store Load(string folder)
    {
        var store = new Store();
        foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(file => file, StringComparer.Ordinal))
        {
            foreach (var (name, value) in JsonNode.Parse(File.ReadAllText(file))!.AsObject())
            {
                if (name == "settings")
                {
                    foreach (var (key, setting) in value!.AsObject())
                        store.Settings[key] = setting?.DeepClone();
                    continue;
                }
                foreach (var row in value!.AsArray())
                    store.Add(name, row!.AsObject().DeepClone().AsObject());
            }
        }
        return store;
    }

    public List<JsonObject> All(string collection)
    {
        lock (_gate)
            return Rows(collection).Select(row => row.DeepClone().AsObject()).ToList();
    }

    public JsonObject? Find(string collection, long id)
    {
        lock (_gate)
            return Rows(collection).FirstOrDefault(row => Id(row) == id)?.DeepClone().AsObject();
    }

    public JsonObject Add(string collection, JsonObject row)
    {
        lock (_gate)
        {
            if (Id(row) is not { } id || id <= 0)
                row["id"] = id = _nextId;
            _nextId = Math.Max(_nextId, id + 1);
            Rows(collection).Add(row);
            return row.DeepClone().AsObject();
        }
    }

    /// <summary>Copies the given fields onto the row; returns null when no row has that id.</summary>
    public JsonObject? Update(string collection, long id, JsonObject changes)
    {
        lock (_gate)
        {
            var row = Rows(collection).FirstOrDefault(item => Id(item) == id);
            if (row is null)
                return null;
            foreach (var (key, value) in changes)
                if (key != "id")
                    row[key] = value?.DeepClone();
            return row.DeepClone().AsObject();
        }
    }

    public bool Remove(string collection, long id)
    {
        lock (_gate)
            return Rows(collection).RemoveAll(row => Id(row) == id) > 0;
    }

    private List<JsonObject> Rows(string collection)
    {
        if (!_collections.TryGetValue(collection, out var rows))
            _collections[collection] = rows = new List<JsonObject>();
        return rows;
    }

    private static long? Id(JsonObject row) =>
        row["id"] is JsonValue value && value.TryGetValue<long>(out var id) ? id : null;
}
