/*
 * Drives the system administration pages through their real controls and checks each result both
 * on screen and on the server. Every test runs on the one UI thread through AdminUi.Run. It gets a
 * ClientApi from SignedInAsync, hosts the page in a window, and waits with Until for the page's
 * asynchronous load. It registers answers for the dialogs a click will open before making that
 * click, because a modal dialog holds the click until it closes. It reads private controls and
 * state by reflection with Field, and confirms persistence through the same ClientApi. AdminUi
 * answers windows in the order they were asked for, and Run's cleanup drops leftover answers and
 * disposes the forms after each test.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using IntegratedManagement.Client.I18n;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The system administration pages against the stand-in: settings, departments, positions, users,
/// roles, menus, knowledge base, agents, AI tools and AI billing. Each page is created as the main
/// window creates it, with a ClientApi pointed at the stand-in whose menus were loaded (sign-in
/// itself stops at the licence check, so the tests begin behind it); dialogs are answered as a user
/// would answer them.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class SystemAdminPagesTests(StandInServer server)
{
    // ---- settings ----

    [Fact]
    public void Settings_load_the_software_group_and_save_a_changed_field() => AdminUi.Run(async () =>
    {
        // The ClientApi is disposed when the test ends; every test builds its own from
        // SignedInAsync.
        using var api = await SignedInAsync();
        var page = new SystemConfigPage(api, true);
        var saved = false;
        // The page saves asynchronously, so the test watches this event, not the server, to know
        // the click has finished.
        page.BrandingSaved += (_, _) => saved = true;
        using var host = AdminUi.Host(page);
        // Inputs are found by their accessible name, which here is the localized hint text the
        // page gives the box.
        var execute = AdminUi.Input<TextBox>(page, R.Strings.WorkspaceSoftwareExecuteHint);
        // Waiting for the loaded value keeps the edit below from being overwritten by the load
        // that runs once the page is shown.
        await AdminUi.Until(() => execute.Text == "每日执行");

        execute.Text = "每周执行";
        await AdminUi.ClickAsync(page, baa.dvb.aKE(), () => saved);

        // Reading the settings back from the server proves the changed field was stored, not only
        // shown.
        var stored = await api.GetWorkspaceSettingsAsync(baa.dvb.Cv());
        Assert.Equal("每周执行", stored.Single(item => item.Key == "Workspace:SoftwarePolicyExecute").Value);
    });

    // ---- departments ----

    [Fact]
    public void Departments_show_as_a_tree_under_their_parents() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new DepartmentPage(api);
        using var host = AdminUi.Host(page);
        var tree = AdminUi.Field<TreeView>(page, "_tree");
        // The tree fills only after the page's load finishes, so nothing can be checked until it
        // has nodes.
        await AdminUi.Until(() => tree.Nodes.Count > 0);

        // Single fails if that name appears more than once among the top-level nodes, so the
        // served data must hold exactly one such root.
        var root = tree.Nodes.Cast<TreeNode>().Single(node => node.Text == "总经办");
        Assert.Contains("财税服务部", root.Nodes.Cast<TreeNode>().Select(node => node.Text));
        // The private label is read by reflection; the expected text follows from the departments
        // the server serves.
        Assert.Equal("2", AdminUi.Field<Label>(page, "_level").Text);
    });

    [Fact]
    public void Departments_add_edit_and_delete() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new DepartmentPage(api);
        using var host = AdminUi.Host(page);
        var tree = AdminUi.Field<TreeView>(page, "_tree");
        await AdminUi.Until(() => tree.Nodes.Count > 0);

        // The answer has to be waiting before the click: the dialog the click opens is modal, so
        // the test code does not run again until it closes.
        AdminUi.Answer<OrderActionDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "➡️ Department Name").Text = "测试部"; AdminUi.Button(dialog, "Save").PerformClick(); });
        // With no node selected, this button opens the editor that the answer above fills and
        // saves, which creates a department.
        await AdminUi.ClickAsync(page, "▰ Edit", async () => (await api.GetDepartmentsAsync()).Any(item => item.Name == "测试部"));
        // Waiting for _loading to clear makes sure the tree's reload has finished; a node found
        // earlier could belong to the tree being replaced.
        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_loading") && Nodes(tree).Any(node => node.Text == "测试部"));

        tree.SelectedNode = Nodes(tree).Single(node => node.Text == "测试部");
        AdminUi.Answer<OrderActionDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "➡️ Department Name").Text = "测试二部"; AdminUi.Button(dialog, "Save").PerformClick(); });
        // F2 is raised through the protected OnKeyDown, as a key press would be, and it opens the
        // editor for the selected node.
        AdminUi.Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.F2));
        await AdminUi.Until(async () => (await api.GetDepartmentsAsync()).Any(item => item.Name == "测试二部"));

        // Each change reloads the tree, so the renamed node is looked up again rather than reused.
        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_loading") && Nodes(tree).Any(node => node.Text == "测试二部"));
        var node = Nodes(tree).Single(node => node.Text == "测试二部");
        // The confirmation box the next click opens is answered Yes.
        AdminUi.AnswerBox(DialogResult.Yes);
        // The left click lands 10 px inside the tree's right edge on the node's own row; the waits
        // below expect the department to be gone, so the page acts on a click at that spot.
        AdminUi.Raise(tree, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, tree.ClientSize.Width - 10, node.Bounds.Top + 5, 0));
        await AdminUi.Until(async () => (await api.GetDepartmentsAsync()).All(item => item.Name != "测试二部"));
        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_loading") && Nodes(tree).All(node => node.Text != "测试二部"));
    });

    [Fact]
    public void A_department_added_beside_another_gets_its_parent() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new DepartmentPage(api);
        using var host = AdminUi.Host(page);
        var tree = AdminUi.Field<TreeView>(page, "_tree");
        await AdminUi.Until(() => tree.Nodes.Count > 0);
        var node = Nodes(tree).Single(item => item.Text == "财税服务部");
        long? parent = null;

        // The answer reads the parent chosen in the combo and closes the dialog without saving, so
        // nothing is created on the server.
        AdminUi.Answer<OrderActionDialog>(dialog => { parent = ((OrderManagement.OrderOption)AdminUi.Input<ComboBox>(dialog, "⌄ Parent Department").SelectedItem).Id; dialog.Close(); });
        // A right click at x = 60 on the node's row opens the page's context menu for that node.
        AdminUi.Raise(tree, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 60, node.Bounds.Top + 5, 0));
        await AdminUi.Until(() => Ui.MenuItem("➡️ Add Same-Level Department") is not null);
        Ui.MenuItem("➡️ Add Same-Level Department")!.PerformClick();
        // parent is set only inside the answer, so this waits until the dialog has shown and been
        // read.
        await AdminUi.Until(() => parent is not null);

        // A department added beside this one must get this node's own parent; the node is a child
        // of a root, so node.Parent is not null.
        Assert.Equal(((DepartmentItem)node.Parent.Tag).Id, parent);
    });

    [Fact]
    public void A_department_without_a_name_is_not_saved_and_the_editor_stays_open() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new DepartmentPage(api);
        using var host = AdminUi.Host(page);
        await AdminUi.Until(() => AdminUi.Field<TreeView>(page, "_tree").Nodes.Count > 0);
        // Counting before the attempt lets the test show that the refused save added nothing.
        var before = (await api.GetDepartmentsAsync()).Count;
        string? refusal = null;

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            // The box answer is queued inside the dialog's answer; that answer is taken off the
            // list before it acts, so the box is next in order. The box title is kept, and 100 ms
            // later the test checks that the editor is still open and closes it itself.
            AdminUi.AnswerBox(DialogResult.OK, box => { refusal = box.Text; AdminUi.Later(() => { Assert.True(dialog.Visible); dialog.Close(); }); });
            AdminUi.Button(dialog, "Save").PerformClick();
        });
        AdminUi.Button(page, "▰ Edit").PerformClick();
        // Both conditions are needed: the refusal has been seen, and the editor the test closed is
        // gone.
        await AdminUi.Until(() => refusal is not null && Application.OpenForms.OfType<OrderActionDialog>().Count() == 0);

        // The refusal box carries the editor's title as its own title.
        Assert.Equal("Create Department", refusal);
        Assert.Equal(before, (await api.GetDepartmentsAsync()).Count);
    });

    // ---- positions ----

    [Fact]
    public void Positions_list_from_the_server() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new PositionPage(api);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");

        // The row is waited for by both name and department, so the department column has also
        // been filled in.
        await AdminUi.Until(() => Rows<PositionItem>(grid).Any(row => row.Name == "会计" && row.DepartmentName == "财税服务部"));
        var index = Rows<PositionItem>(grid).ToList().FindIndex(row => row.Name == "会计");
        // The code column shows the position's Id converted to text.
        Assert.Equal(Rows<PositionItem>(grid).ElementAt(index).Id.ToString(), Shown(grid, index, FrontUi.Strings.PositionGridCode));
    });

    [Fact]
    public void Positions_add_edit_and_delete() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new PositionPage(api);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => grid.Rows.Count > 0);

        AdminUi.Answer<PositionEditDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, FrontUi.Strings.PositionGridName).Text = "出纳";
            var department = AdminUi.Input<ComboBox>(dialog, FrontUi.Strings.PositionGridDepartment);
            // The combo holds OrderOption items, so the department is chosen by its Name rather
            // than by its text.
            department.SelectedItem = department.Items.Cast<OrderManagement.OrderOption>().Single(option => option.Name == "财税服务部");
            AdminUi.Button(dialog, FrontUi.Strings.CommonConfirm).PerformClick();
        });
        // Positions reads only the first 100 positions, enough for the served data.
        await AdminUi.ClickAsync(page, FrontUi.Strings.PositionAdd, async () => (await Positions(api)).Any(item => item.Name == "出纳" && item.DepartmentName == "财税服务部"));

        AdminUi.Field<TextBox>(page, "_keyword").Text = "出纳";
        // The search leaves one row, so row 0 is the new position in the edit and delete clicks
        // below.
        await AdminUi.ClickAsync(page, FrontUi.Strings.CustomerSearch, () => Rows<PositionItem>(grid).Count() == 1);
        AdminUi.Answer<PositionEditDialog>(dialog => { AdminUi.Input<TextBox>(dialog, FrontUi.Strings.PositionGridDescription).Text = "现金收付"; AdminUi.Button(dialog, FrontUi.Strings.CommonConfirm).PerformClick(); });
        // CellClick finds the column by its name and raises the content click on row 0.
        AdminUi.CellClick(grid, "Edit", 0);
        await AdminUi.Until(async () => (await Positions(api)).Any(item => item.Name == "出纳" && item.Description == "现金收付"));

        // The delete asks first; Yes goes to the confirmation box the next click opens.
        AdminUi.AnswerBox(DialogResult.Yes);
        AdminUi.CellClick(grid, "Delete", 0);
        await AdminUi.Until(async () => (await Positions(api)).All(item => item.Name != "出纳"));
        // The grid reloads after the delete, so its rows are checked as well as the server.
        await AdminUi.Until(() => Rows<PositionItem>(grid).All(row => row.Name != "出纳"));
    });

    // ---- users ----

    [Fact]
    public void Users_list_and_search_by_keyword() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        // The user is saved through the API before the page exists, so the page's first load
        // already lists it.
        await api.SaveManagedUserAsync(new ManagedUserInput(0, "qianqi", "qian1234", "钱七", null, null, null, "正常", "", ""));
        // The page gets the signed-in user from the session that sign-in makes.
        var page = new UserManagementPage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        // More than one row means the list holds more than the signed-in admin alone.
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Count() > 1);
        // The row index is taken from the bound items and then used to read the shown cells of
        // that same row.
        var li = Rows<ManagedUser>(grid).ToList().FindIndex(row => row.Username == "li");
        // Each header is matched against the column's header text, so the expected texts are read
        // from the same row in header order.
        Assert.Equal(["李四", "财务主管", "会计", "财税服务部"], new[] { "真实姓名", "角色", "岗位", "所属机构" }.Select(header => Shown(grid, li, header)));

        AdminUi.Field<TextBox>(page, "_keyword").Text = "qianqi";
        // SequenceEqual makes the search result exactly one row, the seeded account.
        await AdminUi.ClickAsync(page, "搜索", () => Rows<ManagedUser>(grid).Select(row => row.Username).SequenceEqual(["qianqi"]));
    });

    [Fact]
    public void Users_add_and_edit_an_account() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new UserManagementPage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => grid.Rows.Count > 0);

        AdminUi.Answer<ManagedUserDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, "用户名").Text = "wang";
            AdminUi.Input<TextBox>(dialog, "密码").Text = "wang1234";
            AdminUi.Input<TextBox>(dialog, "真实姓名").Text = "王五";
            AdminUi.Button(dialog, "保存").PerformClick();
        });
        // The property pattern is false when UserAsync finds no user, so the wait goes on until
        // the account exists with that real name.
        await AdminUi.ClickAsync(page, "新增用户", async () => (await UserAsync(api, "wang")) is { RealName: "王五" });

        // FindIndex would give -1 before the grid has reloaded, so the new row is waited for
        // first.
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.Username == "wang"));
        AdminUi.Answer<ManagedUserDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "真实姓名").Text = "王五一"; AdminUi.Button(dialog, "保存").PerformClick(); });
        // The column named action opens the edit dialog that the answer above saves.
        AdminUi.CellClick(grid, "action", Rows<ManagedUser>(grid).ToList().FindIndex(row => row.Username == "wang"));
        await AdminUi.Until(async () => (await UserAsync(api, "wang")) is { RealName: "王五一" });
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.RealName == "王五一"));
    });

    [Fact]
    public void Users_disable_enable_and_delete_an_account() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        await api.SaveManagedUserAsync(new ManagedUserInput(0, "zhao", "zhao1234", "赵六", null, null, null, "正常", "", ""));
        var page = new UserManagementPage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.Username == "zhao"));
        // The index is looked up again before each click, because each change reloads the grid and
        // may move the row.
        int Row() => Rows<ManagedUser>(grid).ToList().FindIndex(row => row.Username == "zhao");

        AdminUi.AnswerBox(DialogResult.Yes);
        // The status column asks before it toggles; Yes above lets the change through.
        AdminUi.CellClick(grid, "status", Row());
        await AdminUi.Until(async () => (await UserAsync(api, "zhao"))?.Status == "禁用");
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.Username == "zhao" && row.Status == "禁用"));
        AdminUi.AnswerBox(DialogResult.Yes);
        AdminUi.CellClick(grid, "status", Row());
        // A second Yes and click turns the account back to its normal status.
        await AdminUi.Until(async () => (await UserAsync(api, "zhao"))?.Status == "正常");

        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.Username == "zhao" && row.Status == "正常"));
        AdminUi.AnswerBox(DialogResult.Yes);
        // The delete column also asks first, answered Yes on the line above.
        AdminUi.CellClick(grid, "delete", Row());
        // UserAsync gives null once the account is gone from the first 100 users matching the
        // name.
        await AdminUi.Until(async () => await UserAsync(api, "zhao") is null);
        await AdminUi.Until(() => Rows<ManagedUser>(grid).All(row => row.Username != "zhao"));
    });

    [Fact]
    public void Users_salary_and_commission_are_saved_for_the_account() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new UserManagementPage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.Username == "li"));
        var row = Rows<ManagedUser>(grid).ToList().FindIndex(user => user.Username == "li");
        // The id is taken from the bound row, so the server is asked about the same account the
        // grid shows.
        var id = Rows<ManagedUser>(grid).ElementAt(row).Id;

        AdminUi.Answer<SalaryDialog>(dialog => { AdminUi.Input<NumericUpDown>(dialog, "基本工资").Value = 6500m; AdminUi.Button(dialog, "保存").PerformClick(); });
        AdminUi.CellClick(grid, "salary", row);
        // The salary is read back from the server by user id, so the dialog's value is proven
        // stored.
        await AdminUi.Until(async () => (await api.GetUserSalaryAsync(id)).BaseSalary == 6500m);

        AdminUi.Answer<CommissionDialog>(dialog => { AdminUi.Input<NumericUpDown>(dialog, "销售任务").Value = 120000m; AdminUi.Button(dialog, "保存").PerformClick(); });
        AdminUi.CellClick(grid, "commission", row);
        // The commission dialog saves separately, so it is checked through its own read.
        await AdminUi.Until(async () => (await api.GetUserCommissionAsync(id)).SalesTask == 120000m);
    });

    [Fact]
    public void A_super_administrator_is_not_deleted_or_disabled_from_the_list() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new UserManagementPage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => Rows<ManagedUser>(grid).Any(row => row.IsSuperAdmin));
        var row = Rows<ManagedUser>(grid).ToList().FindIndex(user => user.IsSuperAdmin);
        var user = Rows<ManagedUser>(grid).ElementAt(row);

        // No answers are waiting: had either click shown a modal box, the test would stop at that
        // click until Run's 60-second limit.
        AdminUi.CellClick(grid, "delete", row);
        AdminUi.CellClick(grid, "status", row);
        // The fixed pause gives any asynchronous handler time to open a window before the check.
        await Task.Delay(300);

        // Message boxes are recognized by their type name, as AnswerBox also finds them.
        Assert.Empty(Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name.Contains("MessageBox")));
        // The status on the server must match the status the grid showed before the clicks.
        Assert.Equal(user.Status, (await UserAsync(api, user.Username))!.Status);
    });

    // ---- roles ----

    [Fact]
    public void Roles_list_add_edit_and_delete() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new RoleManagementPage(api);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        // The role list loads asynchronously; a known role marks the load as done.
        await AdminUi.Until(() => Rows<ManagedRole>(grid).Any(row => row.Name == "财务主管"));

        AdminUi.Answer<ManagedRoleDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, "角色名称").Text = "出纳员";
            AdminUi.Input<TextBox>(dialog, "角色编码").Text = "cashier";
            AdminUi.Button(dialog, "保存").PerformClick();
        });
        // The new row must also carry status 1, the value the grid shows for the role just
        // created.
        await AdminUi.ClickAsync(page, "添加角色", () => Rows<ManagedRole>(grid).Any(row => row.Name == "出纳员" && row.Code == "cashier" && row.Status == 1));

        AdminUi.Answer<ManagedRoleDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "描述").Text = "现金"; AdminUi.Button(dialog, "保存").PerformClick(); });
        // The index is looked up at the moment of the click, after the grid reloaded with the new
        // role.
        AdminUi.CellClick(grid, "op_edit", Rows<ManagedRole>(grid).ToList().FindIndex(row => row.Name == "出纳员"));
        await AdminUi.Until(() => Rows<ManagedRole>(grid).Any(row => row.Name == "出纳员" && row.Description == "现金"));

        // The role delete asks first; Yes goes to that box.
        AdminUi.AnswerBox(DialogResult.Yes);
        AdminUi.CellClick(grid, "op_delete", Rows<ManagedRole>(grid).ToList().FindIndex(row => row.Name == "出纳员"));
        await AdminUi.Until(() => Rows<ManagedRole>(grid).All(row => row.Name != "出纳员"));
    });

    [Fact]
    public void Roles_permissions_are_saved_from_the_menu_tree() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new RoleManagementPage(api);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => Rows<ManagedRole>(grid).Any(row => row.Name == "财务主管"));
        var role = Rows<ManagedRole>(grid).Single(row => row.Name == "财务主管");
        // The menu tree is fetched up front, so the first root's Id is known for the check below.
        var menus = await api.GetRoleMenuTreeAsync();

        // Checking the dialog's first root node stands for granting the first menu of the tree.
        AdminUi.Answer<RolePermissionsDialog>(dialog => { AdminUi.Find<TreeView>(dialog)!.Nodes[0].Checked = true; AdminUi.Button(dialog, "保存").PerformClick(); });
        AdminUi.CellClick(grid, "op_permissions", Rows<ManagedRole>(grid).ToList().IndexOf(role));

        // MenuPermissions may be null; the == true comparison treats null as not yet granted.
        await AdminUi.Until(async () => (await api.GetRolePermissionsAsync(role.Id)).MenuPermissions?.Contains(menus[0].Id) == true);
    });

    // ---- menus ----

    [Fact]
    public void Menus_show_as_a_tree() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new MenuManagementPage(api);
        using var host = AdminUi.Host(page);
        var tree = AdminUi.Field<TreeView>(page, "_tree");
        var menus = await api.GetManagedMenuTreeAsync();

        // Only the top-level nodes are counted, one for each root menu the API returns.
        await AdminUi.Until(() => tree.Nodes.Count == menus.Count);
        // The tree shows the roots by ascending Sort, so the root with the smallest Sort is the
        // first node.
        var first = menus.OrderBy(menu => menu.Sort).First();
        Assert.Equal(first.Name, tree.Nodes[0].Text);
        Assert.Equal(first.Children.Count, tree.Nodes[0].Nodes.Count);
    });

    [Fact]
    public void Menus_add_a_child_with_an_uploaded_icon_edit_and_delete_it() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new MenuManagementPage(api);
        using var host = AdminUi.Host(page);
        var tree = AdminUi.Field<TreeView>(page, "_tree");
        await AdminUi.Until(() => tree.Nodes.Count > 0);
        var parent = (ManagedMenuNode)tree.Nodes[0].Tag;
        // A unique name under the temp folder keeps repeated runs from clashing.
        var icon = Path.Combine(Path.GetTempPath(), $"icon-{Guid.NewGuid():N}.png");
        // A small image file is written, so the page's icon upload has a real file to send.
        File.WriteAllBytes(icon, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAAAAADhZOFXAAAAE0lEQVR4nGP4zwCBDAz/0SBJIgB8BB/hqRvM5AAAAABJRU5ErkJggg=="));
        // Selecting the root first makes the new menu its child.
        tree.SelectedNode = tree.Nodes[0];

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, "菜单名称").Text = "操作日志";
            AdminUi.Input<TextBox>(dialog, "路由路径").Text = "/system/logs";
            // The file dialog answer is queued inside the editor's answer, so it is next when the
            // upload button opens the file dialog.
            AdminUi.AnswerFile(icon);
            AdminUi.Button(dialog, "上传图标").PerformClick();
            // Saving waits a second, so the upload has time to finish and set the icon before the
            // menu is stored.
            AdminUi.Later(() => AdminUi.Button(dialog, "保存").PerformClick(), 1000);
        });
        // Flatten searches the whole menu tree, because the new menu is a child, not a root.
        await AdminUi.ClickAsync(page, "新增子菜单", async () => Flatten(await api.GetManagedMenuTreeAsync()).Any(menu => menu.Name == "操作日志"));
        var added = Flatten(await api.GetManagedMenuTreeAsync()).Single(menu => menu.Name == "操作日志");
        // The new menu must sit under the selected root with the path typed.
        Assert.Equal((parent.Id, "/system/logs"), (added.ParentId, added.Path));
        // The stored icon only has to end with the uploaded file's name; the path before it comes
        // from the server.
        Assert.EndsWith(Path.GetFileName(icon), added.Icon);

        // The tree reloads after the save; the node is matched by the Id the server gave it.
        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_loading") && Nodes(tree).Any(node => (node.Tag as ManagedMenuNode)?.Id == added.Id));
        tree.SelectedNode = Nodes(tree).Single(node => (node.Tag as ManagedMenuNode)?.Id == added.Id);
        AdminUi.Answer<OrderActionDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "菜单名称").Text = "审计日志"; AdminUi.Button(dialog, "保存").PerformClick(); });
        // The edit is matched by Id, so the rename is checked on this menu and not on one that has
        // the same name.
        await AdminUi.ClickAsync(page, "编辑", async () => Flatten(await api.GetManagedMenuTreeAsync()).Any(menu => menu.Id == added.Id && menu.Name == "审计日志"));

        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_loading") && Nodes(tree).Any(node => (node.Tag as ManagedMenuNode)?.Name == "审计日志"));
        tree.SelectedNode = Nodes(tree).Single(node => (node.Tag as ManagedMenuNode)?.Id == added.Id);
        AdminUi.AnswerBox(DialogResult.Yes);
        // The delete asks first; Yes was queued on the line above.
        await AdminUi.ClickAsync(page, "删除", async () => Flatten(await api.GetManagedMenuTreeAsync()).All(menu => menu.Id != added.Id));
        await AdminUi.Until(() => Nodes(tree).All(node => (node.Tag as ManagedMenuNode)?.Id != added.Id));
    });

    // ---- knowledge base ----

    [Fact]
    public void Knowledge_lists_the_entries_with_the_departments_to_filter_by() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        // The knowledge page gets the signed-in user from the session, as the main window would
        // pass it.
        var page = new SystemKnowledgePage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");

        await AdminUi.Until(() => Rows<SystemWorkspace.KnowledgeItem>(grid).Any(row => row.Title == "发票开具流程"));
        // The department column of an entry other than the one waited for shows that every row is
        // filled in.
        Assert.Equal("财税服务部", Shown(grid, Rows<SystemWorkspace.KnowledgeItem>(grid).ToList().FindIndex(row => row.Title == "商标注册指南"), "所属部门"));
        // The department filter holds the departments as items whose text is the department name.
        Assert.Contains("总经办", AdminUi.Field<ComboBox>(page, "_department").Items.Cast<object>().Select(item => item.ToString()));
    });

    [Fact]
    public void Knowledge_add_edit_and_delete_a_manual_entry() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemKnowledgePage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => grid.Rows.Count > 0);

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, "标题").Text = "报销须知";
            AdminUi.Input<TextBox>(dialog, "正文").Text = "报销需附发票原件。";
            // The manual entry dialog saves with the button whose text is given here.
            AdminUi.Button(dialog, "保存修改").PerformClick();
        });
        // A plain click is enough here; the new row is then waited for on its own.
        AdminUi.Button(page, "上传知识").PerformClick();
        await AdminUi.Until(() => Rows<SystemWorkspace.KnowledgeItem>(grid).Any(row => row.Title == "报销须知"));

        // The index is taken after the grid shows the new entry, so it points at that row.
        var index = Rows<SystemWorkspace.KnowledgeItem>(grid).ToList().FindIndex(row => row.Title == "报销须知");
        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            // The editor opens with the stored body, which shows the edit loads the entry in full.
            Assert.Equal("报销需附发票原件。", AdminUi.Input<TextBox>(dialog, "正文").Text);
            AdminUi.Input<TextBox>(dialog, "标题").Text = "报销须知（新）";
            AdminUi.Button(dialog, "保存修改").PerformClick();
        });
        AdminUi.CellClick(grid, "编辑", index);
        await AdminUi.Until(() => Rows<SystemWorkspace.KnowledgeItem>(grid).Any(row => row.Title == "报销须知（新）"));

        // The grid has reloaded after the edit, so the row index is looked up again.
        index = Rows<SystemWorkspace.KnowledgeItem>(grid).ToList().FindIndex(row => row.Title == "报销须知（新）");
        AdminUi.AnswerBox(DialogResult.Yes);
        AdminUi.CellClick(grid, "删除", index);
        await AdminUi.Until(() => Rows<SystemWorkspace.KnowledgeItem>(grid).All(row => row.Title != "报销须知（新）"));
    });

    [Fact]
    public void Knowledge_uploads_a_document_as_a_text_entry() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemKnowledgePage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => grid.Rows.Count > 0);
        var file = Path.Combine(Path.GetTempPath(), $"guide-{Guid.NewGuid():N}.txt");
        File.WriteAllText(file, "开户流程：提交资料，银行审核。");

        // The file dialog opens before the entry dialog, so its answer is queued first; answers
        // are given in order.
        AdminUi.AnswerFile(file);
        AdminUi.Answer<OrderActionDialog>(dialog => { AdminUi.Input<TextBox>(dialog, "标题").Text = "开户指南"; AdminUi.Button(dialog, "上传并分片").PerformClick(); });
        await AdminUi.ClickAsync(page, "上传文档", () => Rows<SystemWorkspace.KnowledgeItem>(grid).Any(row => row.Title == "开户指南"));

        var row = Rows<SystemWorkspace.KnowledgeItem>(grid).Single(row => row.Title == "开户指南");
        // A text file becomes an entry whose source type is TXT.
        Assert.Equal("TXT", row.SourceType);
        // The entry is read by Id through the workspace route, so the stored body can be compared
        // with the file's text.
        var entry = await api.GetSystemWorkspaceAsync<SystemWorkspace.KnowledgeEntry>("/api/system/knowledge/" + row.Id);
        Assert.Equal("开户流程：提交资料，银行审核。", entry.Content);
    });

    [Fact]
    public void An_imported_knowledge_entry_is_not_opened_for_editing() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemKnowledgePage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        var grid = AdminUi.Field<DataGridView>(page, "_grid");
        await AdminUi.Until(() => Rows<SystemWorkspace.KnowledgeItem>(grid).Any(row => row.Title == "商标注册指南"));
        string? refusal = null;

        // The box's title is kept, which is the refusal the test expects.
        AdminUi.AnswerBox(DialogResult.OK, box => refusal = box.Text);
        AdminUi.CellClick(grid, "编辑", Rows<SystemWorkspace.KnowledgeItem>(grid).ToList().FindIndex(row => row.Title == "商标注册指南"));
        await AdminUi.Until(() => refusal is not null);

        Assert.Equal("无法编辑", refusal);
        // No entry dialog may have opened for the imported entry.
        Assert.Empty(Application.OpenForms.OfType<OrderActionDialog>());
    });

    [Fact]
    public void A_document_over_15_MB_is_refused_before_anything_is_sent() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemKnowledgePage(api, (await server.SessionAsync(api)).User);
        using var host = AdminUi.Host(page);
        await AdminUi.Until(() => AdminUi.Field<DataGridView>(page, "_grid").Rows.Count > 0);
        var file = Path.Combine(Path.GetTempPath(), $"large-{Guid.NewGuid():N}.txt");
        // Setting the length makes a file of 15,000,001 bytes, one over 15,000,000, without
        // writing its content.
        using (var stream = File.Create(file)) stream.SetLength(15_000_001);
        // The total number of entries before the upload is the baseline for the check below.
        var total = (await api.GetSystemWorkspaceAsync<SystemWorkspace.KnowledgePage>("/api/system/knowledge?page=1&type=&keyword=")).Total;
        string? error = null;

        AdminUi.AnswerFile(file);
        AdminUi.AnswerBox(DialogResult.OK, box => error = box.Text);
        AdminUi.Button(page, "上传文档").PerformClick();
        // The error box, answered OK, is the sign the page has refused the file.
        await AdminUi.Until(() => error is not null);

        // The refusal must come before the entry dialog would open.
        Assert.Empty(Application.OpenForms.OfType<OrderActionDialog>());
        // The same total proves nothing reached the server.
        Assert.Equal(total, (await api.GetSystemWorkspaceAsync<SystemWorkspace.KnowledgePage>("/api/system/knowledge?page=1&type=&keyword=")).Total);
        File.Delete(file);
    });

    // ---- agents and levels ----

    [Fact]
    public void Agents_list_the_accounts_and_levels_with_their_counts() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemAgentPage(api);
        using var host = AdminUi.Host(page);
        var accounts = AdminUi.Field<DataGridView>(page, "_accounts");

        // Waiting for the account with its level name shows both lists have loaded and been
        // joined.
        await AdminUi.Until(() => Rows<SystemWorkspace.AgentAccount>(accounts).Any(row => row.Username == "agent01" && row.LevelName == "金牌代理"));
        // _data holds what the page loaded, so the counts can be compared with it.
        var data = AdminUi.Field<SystemWorkspace.AgentWorkspace>(page, "_data");
        // The first stat label shows the number of accounts, formatted with the same format string
        // the page uses.
        Assert.Equal(data.Accounts.Count.ToString(baa.dvb.Kk()), AdminUi.Field<Label[]>(page, "_stats")[0].Text);
        // Exactly one account has the gold level, so its level row counts 1.
        Assert.Contains(Rows<SystemWorkspace.AgentLevel>(AdminUi.Field<DataGridView>(page, "_levels")), level => level.Name == "金牌代理" && level.Count == 1);
        Assert.Equal("金牌代理", Shown(accounts, Rows<SystemWorkspace.AgentAccount>(accounts).ToList().FindIndex(row => row.Username == "agent01"), baa.dvb.Bbr()));
    });

    [Fact]
    public void Agents_save_an_account_and_a_level_and_delete_the_account() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemAgentPage(api);
        using var host = AdminUi.Host(page);
        var accounts = AdminUi.Field<DataGridView>(page, "_accounts");
        var levels = AdminUi.Field<DataGridView>(page, "_levels");
        await AdminUi.Until(() => accounts.Rows.Count > 0);

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            // The dialog's inputs are found by captions that the page's strings supply.
            AdminUi.Input<TextBox>(dialog, baa.dvb.aDn()).Text = "agent02";
            AdminUi.Input<TextBox>(dialog, baa.dvb.BHj()).Text = "secret88";
            AdminUi.Input<TextBox>(dialog, baa.dvb.BHK()).Text = "华南代理";
            AdminUi.Button(dialog, baa.dvb.Ix()).PerformClick();
        });
        await AdminUi.ClickAsync(page, baa.dvb.BbV(), () => Rows<SystemWorkspace.AgentAccount>(accounts).Any(row => row.Username == "agent02" && row.Company == "华南代理"));

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            AdminUi.Input<TextBox>(dialog, baa.dvb.BbT()).Text = "银牌代理";
            // A price per product, typed into the price column of the grid (moving on commits each).
            var prices = AdminUi.Find<DataGridView>(dialog)!;
            // Each product has a row in the price grid; the price cell of every row is edited in
            // turn.
            foreach (DataGridViewRow row in prices.Rows)
            {
                prices.CurrentCell = row.Cells[baa.dvb.BHn()];
                prices.BeginEdit(true);
                // The editing control's text is set directly, as typing would set it.
                prices.EditingControl!.Text = "900";
            }
            AdminUi.Button(dialog, baa.dvb.Ix()).PerformClick();
        });
        // The new level must appear in the grid marked active.
        await AdminUi.ClickAsync(page, baa.dvb.BbW(), () => Rows<SystemWorkspace.AgentLevel>(levels).Any(row => row.Name == "银牌代理" && row.Active));
        var level = Rows<SystemWorkspace.AgentLevel>(levels).Single(row => row.Name == "银牌代理");
        // The level's Count matches the number of products the page loaded, one price for each
        // product.
        Assert.Equal(AdminUi.Field<SystemWorkspace.AgentWorkspace>(page, "_data").Products.Count, level.Count);
        // Every price saved must be the 900 typed into the grid.
        Assert.All(level.Prices, price => Assert.Equal(900m, price.Price));

        AdminUi.AnswerBox(DialogResult.Yes);
        // The delete column of the accounts grid is found by the name the page's strings give it.
        AdminUi.CellClick(accounts, baa.dvb.It(), Rows<SystemWorkspace.AgentAccount>(accounts).ToList().FindIndex(row => row.Username == "agent02"));
        await AdminUi.Until(() => Rows<SystemWorkspace.AgentAccount>(accounts).All(row => row.Username != "agent02"));
    });

    // ---- AI tools ----

    [Fact]
    public void Ai_tools_list_the_sources_and_the_tools_in_their_order() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemAiToolsPage(api);
        using var host = AdminUi.Host(page);
        var tools = AdminUi.Field<DataGridView>(page, "_tools");

        // The tool grid loads asynchronously, so its first row is waited for.
        await AdminUi.Until(() => tools.Rows.Count > 0);
        // The first two tools come in the order the server keeps them.
        Assert.Equal(["合同审查助手", "发票识别"], Rows<SystemWorkspace.WorkspaceCatalogEntry>(tools).Select(row => row.Name).Take(2));
        // The name column is found by its JSON key and shows the tool's name as its formatted
        // value.
        Assert.Equal("合同审查助手", tools.Rows[0].Cells[WorkspaceJsonKeys.NaM].FormattedValue);
        // The source grid loads with the tool grid, so a known source shows it is filled.
        Assert.Contains(Rows<SystemWorkspace.WorkspaceCatalogEntry>(AdminUi.Field<DataGridView>(page, "_sources")), row => row.Name == "行业资讯源");
    });

    [Fact]
    public void Ai_tools_save_a_source_and_delete_it() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new SystemAiToolsPage(api);
        using var host = AdminUi.Host(page);
        var sources = AdminUi.Field<DataGridView>(page, "_sources");
        await AdminUi.Until(() => sources.Rows.Count > 0);

        AdminUi.Answer<OrderActionDialog>(dialog =>
        {
            // The inputs are found by the accessible names the dialog gives them.
            AdminUi.Input<TextBox>(dialog, "AiSd0TdEC7OC7oFKgHk88").Text = "政策法规源";
            AdminUi.Input<TextBox>(dialog, "AiSd0TdECbPr1YgctoSpY").Text = "https://law.example.com";
            AdminUi.Button(dialog, "AiSd0TdECZ5I4rICXhdLy").PerformClick();
        });
        // A saved source must show its name, its address and the enabled flag.
        await AdminUi.ClickAsync(page, "AiSd0TdECQ9ckSAWOWjVv", () => Rows<SystemWorkspace.WorkspaceCatalogEntry>(sources).Any(row => row.Name == "政策法规源" && row.Address == "https://law.example.com" && row.Enabled));

        AdminUi.AnswerBox(DialogResult.Yes);
        // The delete column is found by its name in the source grid.
        AdminUi.CellClick(sources, "AiSd0TdECOIcqRA6lxAnf", Rows<SystemWorkspace.WorkspaceCatalogEntry>(sources).ToList().FindIndex(row => row.Name == "政策法规源"));
        await AdminUi.Until(() => Rows<SystemWorkspace.WorkspaceCatalogEntry>(sources).All(row => row.Name != "政策法规源"));
    });

    [Fact]
    public void Deleting_a_catalog_entry_the_server_no_longer_holds_shows_the_error_and_keeps_the_list() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        // A tool is stored through the API before the page loads, so the page lists it.
        await api.SaveSystemWorkspaceAsync(WorkspaceJsonKeys.WcIa + WorkspaceJsonKeys.Ti, new SystemWorkspace.WorkspaceCatalogEntry(0, "临时工具", "https://tmp.example.com", "", "", "", "", 9, true));
        var page = new SystemAiToolsPage(api);
        using var host = AdminUi.Host(page);
        var tools = AdminUi.Field<DataGridView>(page, "_tools");
        await AdminUi.Until(() => Rows<SystemWorkspace.WorkspaceCatalogEntry>(tools).Any(row => row.Name == "临时工具"));
        var entry = Rows<SystemWorkspace.WorkspaceCatalogEntry>(tools).Single(row => row.Name == "临时工具");
        // Deleting it through the API leaves the page's grid still showing an entry the server no
        // longer holds.
        await api.DeleteSystemWorkspaceAsync(WorkspaceJsonKeys.WcIa + WorkspaceJsonKeys.Ti + WorkspaceJsonKeys.ItemSeparator + entry.Id);
        string? error = null;

        // Two answers are queued in order: Yes for the confirmation, then OK for the error that
        // follows.
        AdminUi.AnswerBox(DialogResult.Yes);
        // Message reads the box's body text, because the box's Text is only its title.
        AdminUi.AnswerBox(DialogResult.OK, box => error = AdminUi.Message(box));
        // IndexOf finds the row by record equality with the entry read before.
        AdminUi.CellClick(tools, "AiSd0TdECOIcqRA6lxAnf", Rows<SystemWorkspace.WorkspaceCatalogEntry>(tools).ToList().IndexOf(entry));
        await AdminUi.Until(() => error is not null);

        // The error must carry the server's message, which names the missing Id.
        Assert.Contains("Ti " + entry.Id + " not found", error);
        // The failed delete must leave the row in the grid.
        Assert.Contains(Rows<SystemWorkspace.WorkspaceCatalogEntry>(tools), row => row.Name == "临时工具");
    });

    // ---- AI billing ----

    [Fact]
    public void Ai_billing_shows_the_balance_todays_use_and_the_bills() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new AiBillingPage(api);
        using var host = AdminUi.Host(page);
        var bills = AdminUi.Field<DataGridView>(page, "_bills");
        // The bills grid fills last, so its rows mark the page as loaded.
        await AdminUi.Until(() => bills.Rows.Count > 0);

        // Account 1 is the account the page shows.
        var account = await api.GetAiBillingAccountAsync(1);
        // The balance label shows the cents divided by 100 with two decimals: 2000 cents shows as
        // 20.00 元.
        Assert.Equal($"{account.BalanceCents / 100m:0.00} 元", AdminUi.Field<Label>(page, "_balance").Text);
        // Today's use is a fixed figure from the served data.
        Assert.Equal("0.35 元", AdminUi.Field<Label>(page, "_today").Text);
        // The grid must list the same bills in the same order as the account.
        Assert.Equal(account.Bills.Select(bill => bill.AmountCents), Rows<AiBillRow>(bills).Select(bill => bill.AmountCents));
        // The first recharge is found by its note.
        var first = Rows<AiBillRow>(bills).ToList().FindIndex(bill => bill.Note == "首充");
        // Each money column is formatted from cents, so 2000 cents shows as ¥20.00.
        Assert.Equal(["¥20.00", "充值", "¥20.00", "¥20.00"], new[] { "账户余额", "类型", "金额", "变动后余额" }.Select(header => Shown(bills, first, header)));
        Assert.Equal(account.ApiKey, AdminUi.Field<TextBox>(page, "_key").Text);
    });

    [Fact]
    public void Ai_recharge_creates_an_order_that_stays_unpaid() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new AiBillingPage(api);
        using var host = AdminUi.Host(page);
        // The recharge button is enabled once the page has loaded.
        await AdminUi.Until(() => AdminUi.Field<Button>(page, "_recharge").Enabled);
        var balance = (await api.GetAiBillingAccountAsync(1)).BalanceCents;
        // Counting the orders before lets the new one be picked out with Skip below.
        var before = (await RechargesAsync()).Count;
        var stillOpen = false;

        // Form answers match by title, so the recharge and payment windows are told apart.
        AdminUi.Answer<Form>(form => form.Text == "充值", form => { AdminUi.Find<NumericUpDown>(form)!.Value = 25.5m; AdminUi.Button(form, "创建订单").PerformClick(); });
        AdminUi.Answer<Form>(form => form.Text == "扫码支付", form =>
        {
            AdminUi.Button(form, "确认支付").PerformClick();
            // The window is checked 1.5 s after the confirm click; an unpaid order must leave it
            // open.
            AdminUi.Later(() => { stillOpen = form.Visible; form.Close(); }, 1500);
        });
        AdminUi.Field<Button>(page, "_recharge").PerformClick();
        // _working clears once the recharge flow has ended.
        await AdminUi.Until(() => !AdminUi.Field<bool>(page, "_working"));

        Assert.True(stillOpen);
        // Orders come oldest first, so after Skip exactly one new order must remain.
        var order = (await RechargesAsync()).Skip(before).Single();
        // 25.5 yuan entered becomes 2550 cents in the order.
        Assert.Equal(2550, (long)order["amountCents"]!);
        Assert.Equal("unpaid", (string)order["status"]!);
        // An unpaid order must not change the balance.
        Assert.Equal(balance, (await api.GetAiBillingAccountAsync(1)).BalanceCents);
    });

    [Fact]
    public void A_recharge_paid_at_the_payment_service_closes_the_window_and_adds_to_the_balance() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new AiBillingPage(api);
        using var host = AdminUi.Host(page);
        await AdminUi.Until(() => AdminUi.Field<Button>(page, "_recharge").Enabled);
        var balance = (await api.GetAiBillingAccountAsync(1)).BalanceCents;
        var before = (await RechargesAsync()).Count;

        AdminUi.Answer<Form>(form => form.Text == "充值", form => { AdminUi.Find<NumericUpDown>(form)!.Value = 10m; AdminUi.Button(form, "创建订单").PerformClick(); });
        // The payment window answer runs later with an async action, so the order can be marked
        // paid before confirming.
        AdminUi.Answer<Form>(form => form.Text == "扫码支付", form => AdminUi.Later(async () =>
        {
            // The new order is the one after the orders counted before the click.
            var order = (await RechargesAsync()).Skip(before).Single();
            using var http = new HttpClient();
            (await http.PostAsync($"{server.Url}/stand-in/ai-recharges/{order["orderNo"]}/paid", null)).EnsureSuccessStatusCode();
            // Confirming after the paid mark leads the page to refresh the balance.
            AdminUi.Button(form, "确认支付").PerformClick();
        }));
        AdminUi.Field<Button>(page, "_recharge").PerformClick();
        // The status text is the sign the page has seen the payment and reloaded.
        await AdminUi.Until(() => AdminUi.Field<Label>(page, "_status").Text == "支付已确认，账户余额已更新。");

        // 10 yuan adds 1000 cents to the balance.
        Assert.Equal(balance + 1000, (await api.GetAiBillingAccountAsync(1)).BalanceCents);
        // The label shows the new balance: 500 cents before would show as 15.00 元 after.
        Assert.Equal($"{(balance + 1000) / 100m:0.00} 元", AdminUi.Field<Label>(page, "_balance").Text);
    });

    [Fact]
    public void Rotating_the_api_key_asks_first_then_writes_the_new_key_locally() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new AiBillingPage(api);
        using var host = AdminUi.Host(page);
        var key = AdminUi.Field<TextBox>(page, "_key");
        await AdminUi.Until(() => key.Text.Length > 0);
        var old = key.Text;

        // Rotating asks first; OK lets the rotation go ahead.
        AdminUi.AnswerBox(DialogResult.OK);
        AdminUi.Field<Button>(page, "_write").PerformClick();
        // Both the new key and the status text are needed, because the key changes before the
        // local write is done.
        await AdminUi.Until(() => key.Text != old && AdminUi.Field<Label>(page, "_status").Text == "配置已写入。");

        Assert.Equal((await api.GetAiBillingAccountAsync(1)).ApiKey, key.Text);
        // The key must be written into the local AI settings file.
        Assert.Contains(key.Text, File.ReadAllText(ClientApi.LocalAiSettingsPath));
    });

    [Fact]
    public void Declining_the_rotation_keeps_the_old_key() => AdminUi.Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new AiBillingPage(api);
        using var host = AdminUi.Host(page);
        var key = AdminUi.Field<TextBox>(page, "_key");
        await AdminUi.Until(() => key.Text.Length > 0);
        var old = key.Text;
        var asked = false;

        // The flag records that the question was asked before Cancel was given.
        AdminUi.AnswerBox(DialogResult.Cancel, _ => asked = true);
        AdminUi.Field<Button>(page, "_write").PerformClick();
        // Waiting for _working to clear makes sure the page has finished before the key is
        // compared.
        await AdminUi.Until(() => asked && !AdminUi.Field<bool>(page, "_working"));

        // The server must still hold the old key.
        Assert.Equal(old, (await api.GetAiBillingAccountAsync(1)).ApiKey);
    });

    // ---- dialog rules ----

    [Fact]
    public void Role_permissions_check_a_menus_children_and_keep_the_parents_of_a_checked_child() => AdminUi.Run(() =>
    {
        // Builds a menu node with a name and path derived from its id.
        RoleMenuNode Menu(long id, params RoleMenuNode[] children) => new(id, "m" + id, "/m" + id, [.. children]);
        // The tree is 1 with children 2 (with child 3) and 4, plus root 5.
        var menus = new List<RoleMenuNode> { Menu(1, Menu(2, Menu(3)), Menu(4)), Menu(5) };
        // Menu 5 is granted, so its node starts checked.
        var granted = new RolePermissions("all", "self", [5], new() { ["5"] = ["view"] });
        using var dialog = new RolePermissionsDialog(menus, granted);
        var tree = AdminUi.Find<TreeView>(dialog)!;
        Assert.True(tree.Nodes[1].Checked);

        // Checking 2 also checks its child 3.
        tree.Nodes[0].Nodes[0].Checked = true;
        // Unchecking 5 removes the only menu first granted.
        tree.Nodes[1].Checked = false;

        Assert.True(tree.Nodes[0].Nodes[0].Nodes[0].Checked);
        // Node 1 stays unchecked in the tree, because its child 4 is not checked.
        Assert.False(tree.Nodes[0].Checked);
        // The value still lists 1, as the parent of the checked 2, in id order.
        Assert.Equal([1L, 2L, 3L], dialog.Value.MenuPermissions);
        // The scopes given to the dialog come back unchanged.
        Assert.Equal(("all", "self"), (dialog.Value.UserScope, dialog.Value.DataScope));
        // Nothing is awaited, so a completed task ends the body.
        return Task.CompletedTask;
    });

    [Fact]
    public void A_new_user_needs_a_password_of_6_to_32_characters_but_an_edit_may_leave_it_blank() => AdminUi.Run(async () =>
    {
        // One role with id 2 is all the dialog needs to offer.
        var options = new UserManagementOptions([], [], [new RoleOption(2, "会计")]);
        string? refusal = null;
        // A null user opens the dialog for a new account.
        using (var create = new ManagedUserDialog(options, null))
        {
            AdminUi.Answer<ManagedUserDialog>(dialog =>
            {
                AdminUi.Input<TextBox>(dialog, "用户名").Text = "zhang";
                AdminUi.Input<TextBox>(dialog, "真实姓名").Text = "张三";
                // Five characters is one below the 6 the dialog requires.
                AdminUi.Input<TextBox>(dialog, "密码").Text = "12345";
                // The box text is kept, and the dialog is then closed by the test, so ShowDialog
                // ends with Cancel.
                AdminUi.AnswerBox(DialogResult.OK, box => { refusal = AdminUi.Message(box); AdminUi.Later(dialog.Close); });
                AdminUi.Button(dialog, "保存").PerformClick();
            });
            // ShowDialog runs its modal loop on the UI thread; the queued answer acts inside that
            // loop.
            Assert.Equal(DialogResult.Cancel, create.ShowDialog());
        }
        Assert.Equal("密码长度为 6 到 32 个字符。", refusal);

        // An existing user opens the dialog for an edit with the password left blank.
        var user = new ManagedUser(7, "li", "李四", null, null, null, null, 2, "会计", "正常", "li@example.com", "13800000007");
        using var edit = new ManagedUserDialog(options, user);
        AdminUi.Answer<ManagedUserDialog>(dialog => AdminUi.Button(dialog, "保存").PerformClick());
        // Saving with no changes must be accepted for an edit.
        Assert.Equal(DialogResult.OK, edit.ShowDialog());
        // The value keeps the id, role and status, and an empty password.
        Assert.Equal((7L, "", 2L, "正常"), (edit.Value.Id, edit.Value.Password, edit.Value.RoleId, edit.Value.Status));
        await Task.CompletedTask;
    });

    // ---- helpers ----

    /// <summary>The state a sign-in leaves (sign-in itself stops at the licence check), with the menus loaded as the main window loads them.</summary>
    private async Task<ClientApi> SignedInAsync()
    {
        // The shared sign-in state is set and a ClientApi pointed at the server is made.
        var api = server.SignedIn();
        // Loading the menus as the main window does is part of the state the pages expect.
        await api.GetMenusAsync();
        return api;
    }

    /// <summary>The recharge orders the payment stand-in holds, oldest first (a route only tests call).</summary>
    private async Task<List<System.Text.Json.Nodes.JsonNode>> RechargesAsync()
    {
        using var http = new HttpClient();
        // The route returns a JSON array, which is parsed into its nodes.
        return System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync(server.Url + "/stand-in/ai-recharges"))!.AsArray().Select(order => order!).ToList();
    }

    /// <summary>
    /// Only the first 100 matches are read; SingleOrDefault throws if the username appears twice.
    /// </summary>
    private static async Task<ManagedUser?> UserAsync(ClientApi api, string username) =>
        (await api.GetManagedUsersAsync(username, null, 1, 100)).Data.SingleOrDefault(user => user.Username == username);

    /// <summary>
    /// Pre-order: each menu comes before its children, and null Children counts as none.
    /// </summary>
    private static IEnumerable<ManagedMenuNode> Flatten(IEnumerable<ManagedMenuNode> menus) => menus.SelectMany(menu => Flatten(menu.Children ?? []).Prepend(menu));

    /// <summary>
    /// Reads the first 100 positions with no filter.
    /// </summary>
    private static async Task<List<PositionItem>> Positions(ClientApi api) => (await api.GetPositionsAsync(null, null, 1, 100)).Data;

    /// <summary>
    /// Every node of the tree, depth first, each before its children.
    /// </summary>
    private static IEnumerable<TreeNode> Nodes(TreeView tree) => tree.Nodes.Cast<TreeNode>().SelectMany(Descendants);

    /// <summary>
    /// Recursively yields the node and then its descendants.
    /// </summary>
    private static IEnumerable<TreeNode> Descendants(TreeNode node) => node.Nodes.Cast<TreeNode>().SelectMany(Descendants).Prepend(node);

    /// <summary>
    /// Rows with no bound item, such as a new row, are left out by OfType.
    /// </summary>
    private static IEnumerable<T> Rows<T>(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<T>();

    /// <summary>The text the grid shows in that row under that header.</summary>
    private static string? Shown(DataGridView grid, int row, string header) => Convert.ToString(grid.Rows[row].Cells.Cast<DataGridViewCell>().Single(cell => cell.OwningColumn.HeaderText == header).FormattedValue);
}

/// <summary>
/// Runs page tests on the one UI thread of the window tests and answers the windows they open.
/// Mono's Windows Forms runs the message loop of the first thread that uses it and no other, so
/// these tests post to the thread DashUi starts when the test assembly loads.
/// </summary>
internal static class AdminUi
{
    /// <summary>
    /// The control is made on DashUi's UI thread, so posting to it runs work on that thread.
    /// </summary>
    private static readonly Lazy<Control> Loop = new(() =>
    {
        Control marshal = null!;
        DashUi.Context.Send(_ =>
        {
            marshal = new Control();
            // Reading Handle creates the window handle, which BeginInvoke needs, on that thread.
            _ = marshal.Handle;
        }, null);
        return marshal;
    });

    /// <summary>
    /// Every access goes through the Lazy, so the control is made once on first use.
    /// </summary>
    private static Control _marshal => Loop.Value;

    /// <summary>The answers still waiting for their window; a test's leftovers are dropped when it ends.</summary>
    private static readonly List<Waiting> Pending = [];
    /// <summary>
    /// The forms an answer has already taken; cleared with Pending at the end of each test.
    /// </summary>
    private static readonly HashSet<Form> Answered = [];

    /// <summary>
    /// Posts the test body to the UI thread and blocks the calling thread until it ends or 60
    /// seconds pass.
    /// </summary>
    public static void Run(Func<Task> body)
    {
        // The task carries the body's captured exception, or null if it succeeded.
        var done = new TaskCompletionSource<ExceptionDispatchInfo?>();
        _marshal.BeginInvoke(new Action(async () =>
        {
            // Failures left by an earlier test's event handlers are cleared, so they are not
            // blamed on this one.
            DashUi.ClearLoopFailures();
            ExceptionDispatchInfo? failure = null;
            try { await body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { CloseWindows(); }
            // The result is set only after the windows are closed, so the next test starts clean.
            done.SetResult(failure);
        }));
        // A body that never finishes leaves the wait at 60 seconds.
        if (!done.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            // A window nobody answered holds the loop; closing it lets the next test run.
            var open = "";
            // Invoke collects the type, title and message of each form on this thread for the
            // timeout message.
            _marshal.Invoke(new Action(() => open = string.Join(", ", Application.OpenForms.Cast<Form>().Where(form => !form.InvokeRequired).Select(form => $"{form.GetType().Name} '{form.Text}' {Message(form)}"))));
            // Posted, not invoked, so the timeout throws without waiting for the close.
            _marshal.BeginInvoke(new Action(CloseWindows));
            throw new TimeoutException("the UI test did not finish; open: " + open);
        }
        // Throw rethrows the body's exception with its original stack.
        done.Task.Result?.Throw();
        // An exception thrown in an event handler (an answer, say) fails the test too.
        DashUi.ThrowLoopFailures();
    }

    /// <summary>Closes the windows this thread opened (other tests may hold windows of their own).</summary>
    private static void CloseWindows()
    {
        // A copy is walked, since Dispose removes each answer from Pending.
        foreach (var answer in Pending.ToList())
            answer.Dispose();
        Pending.Clear();
        Answered.Clear();
        // Forms of other threads are skipped; each of this thread's open forms is disposed.
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => !form.InvokeRequired).ToList())
            form.Dispose();
    }

    /// <summary>Shows the page in a window, as the main window's content area shows it.</summary>
    public static Form Host(Control page)
    {
        // The window is sized like the main window's content area and kept off the taskbar.
        var window = new Form { ClientSize = new Size(1280, 900), ShowInTaskbar = false };
        page.Dock = DockStyle.Fill;
        window.Controls.Add(page);
        // Show, not ShowDialog, so the test goes on while the page loads.
        window.Show();
        return window;
    }

    /// <summary>Acts once on the next visible form of the type (that matches), as soon as it shows.</summary>
    public static void Answer<T>(Action<T> act) where T : Form => Answer<T>(_ => true, act);

    /// <summary>
    /// Queues an answer that acts once on the first visible, unanswered form of that type that
    /// matches.
    /// </summary>
    public static void Answer<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        // Look refers to the answer through this variable; it is set before the timer first fires
        // at 50 ms.
        Waiting? waiting = null;
        void Look()
        {
            // Answers are given in the order they were asked for, as their windows open.
            if (waiting!.Done || Pending.First(item => item.Answers) != waiting)
                return;
            // Forms of other threads and forms already taken are skipped.
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(item => !item.InvokeRequired && item.Visible && !Answered.Contains(item) && match(item));
            if (form is null)
                return;
            // A window closes a moment after its answer; meanwhile no other answer may take it.
            Answered.Add(form);
            // The answer is taken off the list before it acts, so an answer it queues or a window
            // it opens can be handled next.
            waiting.Dispose();
            act(form);
        }
        waiting = new Waiting(Look, true);
    }

    /// <summary>
    /// An answer still waiting for its window. It looks every 50 ms from a pool thread through the
    /// UI thread's invoke queue: Mono sometimes fires neither timers nor idle turns in the loop of a
    /// message box shown over a page, but it still runs what is invoked.
    /// </summary>
    private sealed class Waiting : IDisposable
    {
        /// <summary>
        /// The timer fires on a pool thread and only posts Look to the UI thread.
        /// </summary>
        private readonly System.Threading.Timer _timer;

        public Waiting(Action look, bool answers)
        {
            Answers = answers;
            // Adding to Pending at creation fixes the answer's place in the order.
            Pending.Add(this);
            // The first look is 50 ms after creation, then every 50 ms while the answer is not
            // done.
            _timer = new System.Threading.Timer(_ => { if (!Done) _marshal.BeginInvoke(look); }, null, 50, 50);
        }

        /// <summary>
        /// Set on dispose, so looks already posted return at once.
        /// </summary>
        public bool Done { get; private set; }

        /// <summary>Whether this answers a window (else it runs an action later).</summary>
        public bool Answers { get; }

        /// <summary>
        /// Marks done first, so a look already in the invoke queue does nothing.
        /// </summary>
        public void Dispose()
        {
            Done = true;
            Pending.Remove(this);
            _timer.Dispose();
        }
    }

    /// <summary>Answers the next message box; seen gets the box (its title is its Text).</summary>
    public static void AnswerBox(DialogResult result, Action<Form>? seen = null) =>
        Answer<Form>(form => form.GetType().Name.Contains("MessageBox"), box => { seen?.Invoke(box); Close(box, result); });

    /// <summary>
    /// Gives the box its result; a box caught as it shows resets the result when its loop starts,
    /// so it is given again until it closes.
    /// </summary>
    private static void Close(Form box, DialogResult result)
    {
        // Setting DialogResult closes the box.
        box.DialogResult = result;
        // The box is checked again after 200 ms and given the result again while it is still
        // shown.
        Later(() => { if (!box.IsDisposed && box.Visible) Close(box, result); }, 200);
    }

    /// <summary>Picks the file in the next file dialog, as a user types its name and opens it.</summary>
    public static void AnswerFile(string file) =>
        Answer<Form>(form => form.GetType().Name == "DialogForm", dialog =>
        {
            // The editable combo takes the file name as typed.
            Find<ComboBox>(dialog, combo => combo.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
            // The Open button's text may carry an & for its access key, so that mark is removed
            // before comparing.
            Find<Button>(dialog, button => button.Text.Replace("&", "") == "Open")!.PerformClick();
        });

    /// <summary>The text of a message box (Mono keeps it in a field of the box).</summary>
    public static string Message(Form box) =>
        box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(string))
            .Select(field => (string?)field.GetValue(box)).FirstOrDefault(text => !string.IsNullOrEmpty(text) && text != box.Text) ?? "";

    /// <summary>Runs the action on the UI thread after the delay, while a modal window may be open.</summary>
    public static void Later(Action act, int milliseconds = 100) => Later(() => { act(); return Task.CompletedTask; }, milliseconds);

    /// <summary>
    /// Runs the action once on the UI thread when the delay has passed, polling like an answer.
    /// </summary>
    public static void Later(Func<Task> act, int milliseconds = 100)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Waiting? waiting = null;
        // async void, because Look is posted as a plain action.
        async void Look()
        {
            // A stopwatch, not a single timer, measures the delay, so the action waits at least
            // that long.
            if (waiting!.Done || stopwatch.ElapsedMilliseconds < milliseconds)
                return;
            waiting.Dispose();
            await act();
        }
        // The answers flag is false, so this does not hold up the order of the window answers.
        waiting = new Waiting(Look, false);
    }

    /// <summary>
    /// A synchronous done check is wrapped in a completed task.
    /// </summary>
    public static async Task ClickAsync(Control root, string text, Func<bool> done) => await ClickAsync(root, text, () => Task.FromResult(done()));

    public static async Task ClickAsync(Control root, string text, Func<Task<bool>> done)
    {
        // Button throws if no button with that text is found.
        Button(root, text).PerformClick();
        await Until(done);
    }

    /// <summary>
    /// Wraps a synchronous check for the async loop below.
    /// </summary>
    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        // The counter adds 50 for each delay only, not for the time done takes.
        for (var wait = 0; !await done(); wait += 50)
        {
            // Once the counter passes 20000 it throws, after about 401 checks.
            if (wait > 20000)
                throw new TimeoutException("the page did not reach the expected state");
            // The delay yields, so the page's work can run on the UI thread between checks.
            await Task.Delay(50);
        }
    }

    /// <summary>Clicks a cell of a grid's link or button column, found by its name or its link text.</summary>
    public static void CellClick(DataGridView grid, string column, int row)
    {
        // First throws if no column has that name or link text.
        var index = grid.Columns.Cast<DataGridViewColumn>().First(item => item.Name == column || (item as DataGridViewLinkColumn)?.Text == column).Index;
        // The click is raised through OnCellContentClick, as a click on the cell's content would.
        Raise(grid, "OnCellContentClick", new DataGridViewCellEventArgs(index, row));
    }

    /// <summary>Raises a control event through its protected On method, as the input would.</summary>
    public static void Raise(Control control, string method, EventArgs args) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, [args.GetType()], null)!.Invoke(control, [args]);

    /// <summary>
    /// Reads a private instance field by name, looking through the base types too.
    /// </summary>
    public static T Field<T>(object target, string name)
    {
        // GetField on a type does not return private fields declared on its base types, so each
        // base type is tried in turn.
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is { } field)
                return (T)field.GetValue(target)!;
        // No type in the chain has the field.
        throw new MissingFieldException(target.GetType().Name, name);
    }

    /// <summary>
    /// The button's text must match exactly.
    /// </summary>
    public static Button Button(Control root, string text) => Find<Button>(root, button => button.Text == text) ?? throw new InvalidOperationException("no button " + text);

    /// <summary>An input by its caption, which the dialogs give it as its accessible name.</summary>
    public static T Input<T>(Control root, string caption) where T : Control => Find<T>(root, input => input.AccessibleName == caption) ?? throw new InvalidOperationException("no input " + caption);

    /// <summary>
    /// The first control of that type found depth first.
    /// </summary>
    public static T? Find<T>(Control root) where T : Control => Find<T>(root, _ => true);

    /// <summary>
    /// Children are tried in order; a matching child is returned before its descendants, and null
    /// means no match.
    /// </summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T item && match(item) ? item : Find(child, match)).FirstOrDefault(item => item is not null);
}
