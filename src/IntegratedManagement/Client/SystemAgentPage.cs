/*
 * Shows agent accounts and agent levels in two grids, with a keyword filter over accounts, four
 * summary counters, and dialogs to create or edit either kind of row. LoadAsync fetches one
 * workspace snapshot into _data. The level grid binds to it directly, while the account grid is
 * bound through FilterAccounts, which combines _data with the keyword box. Both edit dialogs read
 * options and products from _data, save through the API, and reload the page only when the dialog
 * closes with OK. Editing needs a loaded snapshot, because both edit methods throw while _data is
 * null.
 */
using System.ComponentModel;
using System.Globalization;

namespace IntegratedManagement.Client;

internal sealed class SystemAgentPage: SystemCatalogPage
{
  protected override string ModulePath => baa.dvb.axc();
  private readonly CustomerRoundedTextBox _keyword = new CustomerRoundedTextBox
  {
    Width = 255,
    PlaceholderText = baa.dvb.BbQ()
  };
  private readonly DataGridView _accounts;
  private readonly DataGridView _levels;
  /// <summary>
  /// Null until the first load finishes; while it is null, FilterAccounts does nothing and both
  /// edit methods throw.
  /// </summary>
  private SystemWorkspace.AgentWorkspace? _data;
  /// <summary>
  /// LoadAsync fills these in order with the total accounts, active accounts, levels and products,
  /// matching the order of the Stats tuples in the constructor.
  /// </summary>
  private readonly Label[] _stats =
  [
    new Label(),
    new Label(),
    new Label(),
    new Label()
  ];

  public SystemAgentPage(ClientApi api): base(api)
  {
    _accounts = MakeGrid((baa.dvb.amD(), baa.dvb.aDn(), 100), (baa.dvb.Bbq(), baa.dvb.afF(), 150), (baa.dvb.Se(), baa.dvb.FJ(), 80), (baa.dvb.BbR(), baa.dvb.Bbr(), 85), (baa.dvb.BbS(), baa.dvb.ajx(), 82), (baa.dvb.aVg(), baa.dvb.Bbs(), 115), (baa.dvb.Ka(), baa.dvb.KB(), 60));
    _levels = MakeGrid((baa.dvb.RX(), baa.dvb.BbT(), 150), (baa.dvb.Bbt(), baa.dvb.BbU(), 115), (baa.dvb.Ka(), baa.dvb.KB(), 85));
    RowAction(_accounts, baa.dvb.SJ(), (Func<SystemWorkspace.AgentAccount, System.Threading.Tasks.Task>)(row => EditAgentAsync(row)));
    // Delete actions pass RemoveAsync a prefix string joined to the row's Id, the row's display
    // text, and LoadAsync, so a successful removal can refresh the page.
    RowAction(_accounts, baa.dvb.It(), (Func<SystemWorkspace.AgentAccount, System.Threading.Tasks.Task>)(row => RemoveAsync((baa.dvb.BCB() + row.Id), row.Username, LoadAsync)), true);
    RowAction(_levels, baa.dvb.SJ(), (Func<SystemWorkspace.AgentLevel, System.Threading.Tasks.Task>)(row => EditLevelAsync(row)));
    RowAction(_levels, baa.dvb.It(), (Func<SystemWorkspace.AgentLevel, System.Threading.Tasks.Task>)(row => RemoveAsync((baa.dvb.BCb() + row.Id), row.Name, LoadAsync)), true);
    var filter = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      Height = 42,
      WrapContents = true,
      AutoScroll = false
    };
    // Search and reset only re-filter the snapshot already in _data; neither calls the API.
    filter.Controls.AddRange([_keyword, Command(baa.dvb.rN(), () => { FilterAccounts(); return System.Threading.Tasks.Task.CompletedTask; }, true, 65), Command(baa.dvb.jw(), () => { _keyword.Text = baa.dvb.fH(); FilterAccounts(); return System.Threading.Tasks.Task.CompletedTask; }, false, 65)]);
    filter.Resize += (_, _) => ResizeFilter();
    ReferenceUi.ObserveWrappedFlow(filter, ResizeFilter);
    ResizeFilter();
    // Recomputes the bar height from its wrapped buttons, so the filter row grows when the page is
    // too narrow for one line.
    void ResizeFilter() => filter.Height = ReferenceUi.WrappedFlowHeight(filter, 38);
    var accountPanel = new Panel();
    accountPanel.Controls.Add(_accounts);
    accountPanel.Controls.Add(filter);
    var left = new TableLayoutPanel
    {
      ColumnCount = 1,
      RowCount = 2
    };
    left.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
    left.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
    // The add buttons go through RolePermissionUi.Apply together with the api.CanManage result for
    // the page's module key.
    left.Controls.Add(SystemWorkspaceUi.Section(baa.dvb.Bbu(), accountPanel, RolePermissionUi.Apply(Command(baa.dvb.BbV(), () => EditAgentAsync(null), true, 105), api.CanManage(baa.dvb.axc()))), 0, 0);
    left.Controls.Add(SystemWorkspaceUi.Section(baa.dvb.Bbv(), _levels, RolePermissionUi.Apply(Command(baa.dvb.BbW(), () => EditLevelAsync(null), true, 105), api.CanManage(baa.dvb.axc()))), 0, 1);
    var hero = SystemWorkspaceUi.Hero(baa.dvb.Bbw(), baa.dvb.BbX(), baa.dvb.Bbx(), Command(baa.dvb.aKU(), LoadAsync, false, 105));
    var stats = SystemWorkspaceUi.Stats((baa.dvb.Bbu(), baa.dvb.BbY(), _stats[0]), (baa.dvb.Bby(), baa.dvb.BbZ(), _stats[1]), (baa.dvb.Bbr(), baa.dvb.Bbz(), _stats[2]), (baa.dvb.BCA(), baa.dvb.BCa(), _stats[3]));
    SystemWorkspaceUi.Mount(this, left, hero, stats, 640, null);
    // The first load runs when the page's Load event fires, through RunAsync.
    Load += async (_, _) => await RunAsync(LoadAsync);
  }
  private async System.Threading.Tasks.Task LoadAsync()
  {
    var data = await Api.GetSystemWorkspaceAsync<SystemWorkspace.AgentWorkspace>(baa.dvb.aQo());
    // The page can be closed while the request is in flight; returning here keeps a disposed
    // page's controls untouched.
    if (IsDisposed) return;
    _data = data;
    _levels.DataSource = data.Levels;
    // Binding accounts through the filter keeps the current keyword applied after every reload.
    FilterAccounts();
    // For example, 12 accounts of which 9 are active, 3 levels and 40 products give the counters
    // 12, 9, 3 and 40.
    int[] values = [data.Accounts.Count, data.Accounts.Count(x => x.Active), data.Levels.Count, data.Products.Count];
    for (var i = 0; i < values.Length; i++) _stats[i].Text = values[i].ToString(baa.dvb.Kk());
  }
  private void FilterAccounts()
  {
    if (_data is null) return;
    string keyword = _keyword.Text.Trim();
    // An empty keyword matches every row, because Contains with an empty string is true. A fresh
    // list is built on each call, so the grid rebinds.
    _accounts.DataSource = _data.Accounts.Where(row => new[] { row.Username, row.Company, row.Contact }.Any(value => value.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))).ToList();
  }

  private async System.Threading.Tasks.Task EditAgentAsync(SystemWorkspace.AgentAccount? row = null)
  {
    if (_data is null) throw new InvalidOperationException(baa.dvb.BHG());
    var data = _data;
    // The role name is shown read-only in the dialog, and the agent dialog refuses to open when it
    // is empty.
    if (data.RoleName.Length == 0) throw new InvalidOperationException(baa.dvb.BHg());
    using var dialog = new OrderActionDialog(row is null ? baa.dvb.BHh() : baa.dvb.BHH(), baa.dvb.Ix(), 680, null);
    var username = Input(row?.Username, 50);
    // The password box always starts empty. It is required only when creating a row (see the Field
    // call below); when editing, its text is sent as typed, which may be empty.
    var password = Input(null, 72, false, true);
    password.PlaceholderText = row is null ? baa.dvb.BHi() : baa.dvb.BHI();
    var company = Input(row?.Company, 255);
    var contact = Input(row?.Contact, 50, false, false);
    var phone = Input(row?.Phone, 20, false, false);
    var email = Input(row?.Email, 100, false, false);
    var level = Options(data.Levels.Select(x => new SystemWorkspace.WorkspaceOption(x.Id, x.Name)), row?.LevelId, baa.dvb.BHJ());
    var owner = Options(data.Owners, row?.OwnerId, baa.dvb.ajY());
    var active = new CheckBox { Text = baa.dvb.Da(), Checked = row?.Active ?? true };
    dialog.Field(baa.dvb.aDn(), username); dialog.Field(baa.dvb.BHj(), password, row is null); dialog.Field(baa.dvb.BHK(), company); dialog.Field(baa.dvb.FJ(), contact, false); dialog.Field(baa.dvb.Bbr(), level, false); dialog.Field(baa.dvb.ajx(), owner, false); dialog.Field(baa.dvb.Bbs(), phone, false); dialog.Field(baa.dvb.amM(), email, false); dialog.Field(baa.dvb.BHk(), ReferenceUi.Text(data.RoleName, 10, false)); dialog.Field(baa.dvb.KB(), active, false);
    // A new agent is sent with Id 0; an existing one keeps its Id.
    dialog.Submit = async () => { await Api.SaveSystemWorkspaceAsync<SystemWorkspace.AgentAccount>(baa.dvb.Bhr(), new(row?.Id ?? 0, username.Text, company.Text, contact.Text, phone.Text, email.Text, Selection(level), Selection(owner), active.Checked, baa.dvb.fH(), baa.dvb.fH(), password.Text)); return true; };
    if (dialog.ShowDialog(this) == DialogResult.OK) await RunAsync(LoadAsync);
  }
  async System.Threading.Tasks.Task EditLevelAsync(SystemWorkspace.AgentLevel? row = null)
  {
    if (_data is null) throw new InvalidOperationException(baa.dvb.BHG());
    var data = _data;
    using var dialog = new OrderActionDialog(row is null ? baa.dvb.BHl() : baa.dvb.BHL(), baa.dvb.Ix(), 790, null);
    var name = Input(row?.Name, 100);
    var active = new CheckBox { Text = baa.dvb.Da(), Checked = row?.Active ?? true };
    // Existing prices keyed by ProductId. Duplicate ProductIds in row.Prices make ToDictionary
    // throw.
    var existing = (row?.Prices ?? []).ToDictionary(x => x.ProductId);
    // Rows are every catalog product plus any priced product missing from the catalog, so such
    // prices stay visible. For example, catalog {1,2} and prices {2,5} give rows 1, 2 and 5, where
    // 1 is blank and 2 and 5 are prefilled.
    var prices = new BindingList<PriceEntry>((from product in data.Products.Concat((row?.Prices ?? []).Where(p => data.Products.All(x => p.ProductId != x.ProductId)))
      select new PriceEntry(product.ProductId, product.Type, product.Category, product.ProductName, existing.TryGetValue(product.ProductId, out var old) ? old.Price.ToString(baa.dvb.aaJ(), CultureInfo.CurrentCulture) : baa.dvb.fH())).ToList());
    var grid = MakeGrid((baa.dvb.VY(), baa.dvb.HP(), 70), (baa.dvb.Ho(), baa.dvb.BHM(), 150), (baa.dvb.BHm(), baa.dvb.BHN(), 200), (baa.dvb.BHn(), baa.dvb.BHO(), 110));
    grid.Dock = DockStyle.None; grid.Height = 340; grid.ReadOnly = false; grid.EditMode = DataGridViewEditMode.EditOnEnter;
    // Only the price column is editable; every other column is read-only.
    foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Name != baa.dvb.BHn();
    grid.DataSource = prices;
    dialog.Field(baa.dvb.BbT(), name); dialog.Field(baa.dvb.KB(), active, false); dialog.Field(baa.dvb.BHo(), grid, false);
    // EndEdit commits a cell still being typed. Blank prices are left out of the saved list. A
    // non-numeric price throws with the product name before anything is saved, so the dialog
    // submit fails.
    dialog.Submit = async () => { grid.EndEdit(); var submitted = new List<SystemWorkspace.AgentPrice>(); foreach (var item in prices.Where(x => !string.IsNullOrWhiteSpace(x.Price))) { if (!decimal.TryParse(item.Price, out decimal price)) throw new ArgumentException($"{baa.dvb.BhS()}{item.ProductName}{baa.dvb.Bhs()}"); submitted.Add(new(item.Id, item.ProductName, item.Category, item.Type, price)); } await Api.SaveSystemWorkspaceAsync<SystemWorkspace.AgentLevel>(baa.dvb.BhT(), new(row?.Id ?? 0, name.Text, active.Checked, submitted)); return true; };
    if (dialog.ShowDialog(this) == DialogResult.OK) await RunAsync(LoadAsync);
  }
  /// <summary>
  /// One editable grid row; Price has a setter so the grid's binding can write the typed text back.
  /// </summary>
  private sealed class PriceEntry(long id, string type, string category, string productName, string price)
  {
    public long Id { get; } = id; public string Type { get; } = type; public string Category { get; } = category; public string ProductName { get; } = productName; public string Price { get; set; } = price;
  }
}
