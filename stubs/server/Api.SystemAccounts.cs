using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The answers of user, role and menu management (ClientApi.UserManagement under the REST helpers' inventory
/// area). Users are the stored "users" rows (status 1 or 0, shown as 正常 or 禁用; a status stored as a
/// word is shown as it is), roles the "roles"
/// rows with their permissions, menus the stored "menus" tree (children nested in their parent).
/// </summary>
public static partial class Api
{
    const string Enabled = "正常", Disabled = "禁用";

    /// <summary>A page of rows in the common envelope: { data, pagination: { total, page, limit } }.</summary>
    static IResult PageOk(List<JsonObject> rows, int page, int limit)
    {
        page = Math.Max(1, page);
        limit = limit > 0 ? limit : Math.Max(1, rows.Count);
        return Ok(new JsonObject { ["data"] = Array(rows.Skip((page - 1) * limit).Take(limit)), ["pagination"] = new JsonObject { ["total"] = rows.Count, ["page"] = page, ["limit"] = limit } });
    }

    /// <summary>The users (UserListResponse) whose user or real name holds the keyword, of one department when one is given.</summary>
    public static IResult ManagedUsers(Store store, string? keyword, long? departmentId, int page, int limit) =>
        PageOk(store.All("users").Where(user => FieldHas(user, keyword, "username", "name") && (departmentId is null || FieldLong(user, "departmentId") == departmentId)).Select(ManagedUser).ToList(), page, limit);

    static JsonObject ManagedUser(JsonObject user)
    {
        var row = user.DeepClone().AsObject();
        row.Remove("password");
        row["realName"] = user["name"]?.DeepClone();
        row["status"] = FieldInt(user, "status") is { } status ? status == 0 ? Disabled : Enabled : FieldText(user, "status");
        return row;
    }

    public static IResult UserManagementOptions(Store store) => Ok(new JsonObject
    {
        ["departments"] = Array(store.All("departments")),
        ["positions"] = Array(store.All("positions")),
        ["roles"] = Array(store.All("roles").Select(role => new JsonObject { ["id"] = role["id"]?.DeepClone(), ["name"] = role["name"]?.DeepClone() })),
    });

    public static IResult UserStatistics(Store store) => Ok(new JsonObject
    {
        ["total"] = store.All("users").Count,
        ["active"] = store.All("users").Count(user => FieldInt(user, "status") != 0),
        ["departmentNodes"] = store.All("departments").Count,
        ["positionCount"] = store.All("positions").Count,
        ["roleCount"] = store.All("roles").Count,
    });

    /// <summary>
    /// Adds (id 0) or updates a user from ManagedUserInput: its names of department, position and
    /// role are looked up; a blank password on an edit keeps the old one.
    /// </summary>
    public static IResult SaveManagedUser(Store store, long id, JsonObject input)
    {
        var user = input.DeepClone().AsObject();
        user.Remove("id");
        user.Remove("realName");
        user["name"] = input["realName"]?.DeepClone();
        user["status"] = FieldText(input, "status") == Disabled ? 0 : 1;
        if (string.IsNullOrEmpty(FieldText(input, "password"))) user.Remove("password");
        foreach (var (key, collection) in new[] { ("department", "departments"), ("position", "positions"), ("role", "roles") })
            user[key + "Name"] = FieldLong(input, key + "Id") is { } refId ? store.Find(collection, refId)?["name"]?.DeepClone() : null;
        if (id <= 0) return Ok(ManagedUser(store.Add("users", user)));
        return store.Update("users", id, user) is { } saved ? Ok(ManagedUser(saved)) : NotFound("users", id);
    }

    public static IResult SetUserStatus(Store store, long id, JsonObject input) =>
        store.Update("users", id, new JsonObject { ["status"] = input["enabled"]?.GetValue<bool>() == true ? 1 : 0 }) is { } user ? Ok(ManagedUser(user)) : NotFound("users", id);

    /// <summary>A user's salary or commission settings, kept under the user's id; all zeros until saved.</summary>
    public static IResult UserSettings(Store store, string collection, long userId) =>
        store.Find("users", userId) is null ? NotFound("users", userId) : Ok(store.Find(collection, userId) ?? new JsonObject { ["userId"] = userId });

    public static IResult SaveUserSettings(Store store, string collection, long userId, JsonObject settings)
    {
        if (store.Find("users", userId) is null) return NotFound("users", userId);
        settings["id"] = userId;
        settings["userId"] = userId;
        return Ok(store.Update(collection, userId, settings) ?? store.Add(collection, settings));
    }

    public static IResult ManagedRoles(Store store, string? keyword, int page, int limit) =>
        PageOk(store.All("roles").Where(role => FieldHas(role, keyword, "name", "code")).ToList(), page, limit);

    public static IResult RolePermissions(Store store, long id) => store.Find("roles", id) is { } role
        ? Ok(new JsonObject { ["userScope"] = role["userScope"]?.DeepClone(), ["dataScope"] = role["dataScope"]?.DeepClone(), ["menuPermissions"] = role["menuPermissions"]?.DeepClone() ?? new JsonArray(), ["menuPermissionLevels"] = role["menuPermissionLevels"]?.DeepClone() ?? new JsonObject() })
        : NotFound("roles", id);

    /// <summary>
    /// One PUT on a role both edits it (ManagedRoleInput) and sets its permissions (RolePermissions):
    /// a body with menu permissions is the latter.
    /// </summary>
    public static IResult SaveRole(Store store, long id, JsonObject body)
    {
        body.Remove("id");
        if (id <= 0) return Ok(store.Add("roles", body));
        return store.Update("roles", id, body) is { } role ? Ok(role) : NotFound("roles", id);
    }

    /// <summary>The menus as the role permission tree (RoleMenuNode: id, name, path, children).</summary>
    public static IResult RoleMenuTree(Store store) => Ok(Array(store.All("menus").Select(menu => MenuNode(menu, 0, false))));

    /// <summary>The menus as the management tree (ManagedMenuNode), each with its parent, order and status.</summary>
    public static IResult ManagedMenuTree(Store store) => Ok(Array(store.All("menus").Select(menu => MenuNode(menu, 0, true))));

    static JsonObject MenuNode(JsonObject menu, long parentId, bool managed)
    {
        var node = new JsonObject { ["id"] = menu["id"]?.DeepClone(), ["name"] = menu["name"]?.DeepClone(), ["path"] = menu["path"]?.DeepClone() };
        if (managed)
        {
            node["icon"] = menu["icon"]?.DeepClone();
            node["parentId"] = parentId;
            node["sort"] = FieldInt(menu, "sort") ?? 0;
            node["status"] = FieldInt(menu, "status") ?? 1;
        }
        node["children"] = Array(Children(menu).Select(child => MenuNode(child, FieldLong(menu, "id") ?? 0, managed)));
        return node;
    }

    static IEnumerable<JsonObject> Children(JsonObject menu) => (menu["children"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// Adds a menu (id null) under its parent, or edits one in its place, moving it when its parent
    /// changed; a new menu may be seen and managed, as the menus of the signed-in user are.
    /// </summary>
    public static IResult SaveMenu(Store store, long? id, JsonObject input)
    {
        var parentId = FieldLong(input, "parentId") ?? 0;
        void Fields(JsonObject menu) { foreach (var key in new[] { "name", "path", "icon", "sort", "status" }) menu[key] = input[key]?.DeepClone(); }
        if (id is { } known && MenuPlace(store, known) is { } place)
        {
            var (top, parent, found) = place;
            if ((parent is null ? 0 : FieldLong(parent, "id")) == parentId)
            {
                Fields(found);
                store.Update("menus", FieldLong(top, "id") ?? 0, parent is null ? found : new JsonObject { ["children"] = top["children"]?.DeepClone() });
                return Ok(null);
            }
        }
        var menu = id is { } moved ? DetachMenu(store, moved) : new JsonObject { ["id"] = store.All("menus").SelectMany(Flatten).Max(row => FieldLong(row, "id") ?? 0) + 1, ["children"] = new JsonArray(), ["canView"] = true, ["canManage"] = true, ["canApprove"] = false };
        if (menu is null) return NotFound("menus", id ?? 0);
        Fields(menu);
        if (parentId == 0) { store.Add("menus", menu); return Ok(null); }
        foreach (var row in store.All("menus"))
            if (Flatten(row).FirstOrDefault(item => FieldLong(item, "id") == parentId) is { } target)
            {
                (target["children"] as JsonArray ?? (JsonArray)(target["children"] = new JsonArray())).Add(menu);
                store.Update("menus", FieldLong(row, "id") ?? 0, new JsonObject { ["children"] = row["children"]?.DeepClone() });
                return Ok(null);
            }
        return NotFound("menus", parentId);
    }

    /// <summary>Where a menu stands: the top menu (a copy) that holds it, its parent in that copy (null at the top) and the menu itself.</summary>
    static (JsonObject Top, JsonObject? Parent, JsonObject Menu)? MenuPlace(Store store, long id)
    {
        foreach (var row in store.All("menus"))
        {
            if (FieldLong(row, "id") == id) return (row, null, row);
            foreach (var parent in Flatten(row))
                if (Children(parent).FirstOrDefault(child => FieldLong(child, "id") == id) is { } menu)
                    return (row, parent, menu);
        }
        return null;
    }

    public static IResult DeleteMenu(Store store, long id) => DetachMenu(store, id) is null ? NotFound("menus", id) : Ok(null);

    /// <summary>Takes a menu (with its children) out of the tree and gives it back; null when no menu has that id.</summary>
    static JsonObject? DetachMenu(Store store, long id)
    {
        if (MenuPlace(store, id) is not { } place) return null;
        var (top, parent, menu) = place;
        if (parent is null) return store.Remove("menus", id) ? menu : null;
        ((JsonArray)parent["children"]!).Remove(menu);
        store.Update("menus", FieldLong(top, "id") ?? 0, new JsonObject { ["children"] = top["children"]?.DeepClone() });
        return menu;
    }

    static IEnumerable<JsonObject> Flatten(JsonObject menu) => Children(menu).SelectMany(Flatten).Prepend(menu);

    /// <summary>Keeps an uploaded menu icon under the stand-in's uploads and answers its address ({ url }).</summary>
    public static async Task<IResult> UploadMenuIcon(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.Count == 0) return Results.Json(new { code = 400, message = "no file" }, statusCode: 400);
        var file = form.Files[0];
        var folder = Path.Combine(Path.GetTempPath(), "stand-in-uploads", "menu-icons");
        Directory.CreateDirectory(folder);
        var name = Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(file.FileName);
        await using (var stream = File.Create(Path.Combine(folder, name)))
            await file.CopyToAsync(stream);
        return Results.Json(new { url = "/uploads/menu-icons/" + name });
    }
}
