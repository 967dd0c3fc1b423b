/*
 * Shows a modal picker that lets the user search sales or purchase orders and choose one as the
 * source for new inventory, returning that order or null. Searches run when the dialog is first
 * shown, when the search button is clicked and when Enter is pressed in the keyword box. Each
 * search fills a grid whose rows carry their order in Tag. Clicking a row or pressing Space
 * toggles a single selection kept in a shared local. The dialog's submit step rejects an empty
 * selection.
 */
using InventoryManagement;
using static Localization.Strings;

namespace IntegratedManagement.Client;

internal static class InventorySourcePicker
{
    public static InventorySource? Show(IWin32Window owner, ClientApi api, string kind)
    {
        // The sales flag picks titles and headers, and adds a payment date column. The row arrays
        // built in SearchAsync must match this column layout.
        var sales = kind == InventoryOrderKinds.Sales;
        using var dialog = new OrderActionDialog(sales ? Ip("매출 주문 선택") : Ip("발주 주문 선택"), Ip("재고 생성"), 890);
        var flow = ReferenceUi.Flow(43);
        flow.WrapContents = false;
        var keyword = new TextBox { PlaceholderText = sales ? Ip("주문 이름 또는 거래처") : Ip("발주 이름 또는 거래처"), Font = dialog.Font };
        var keywordField = ArchiveBorder.Wrap(keyword, new Padding(7, 6, 4, 0));
        keywordField.Dock = DockStyle.None; keywordField.Size = new Size(260, 34); keywordField.Margin = new Padding(0, 0, 12, 0);
        var from = new DateTimePicker { Width = 136, ShowCheckBox = true, Checked = false, AccessibleName = BaseAccessibleName("시작일") };
        var to = new DateTimePicker { Width = 136, ShowCheckBox = true, Checked = false, AccessibleName = BaseAccessibleName("종료일") };
        ReferenceUi.Date(from, BaseAccessibleName("시작일")); ReferenceUi.Date(to, BaseAccessibleName("종료일"));
        var search = ReferenceUi.Button(Ip("검색"), true, 64);
        flow.Controls.AddRange(new Control[] { keywordField, from, to, search });
        dialog.WideField(flow);
        var grid = new DataGridView { Height = 310, AccessibleName = Ip("선택 가능 주문 목록") };
        ReferenceUi.Grid(grid, 36); grid.Dock = DockStyle.Fill;
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Ip("선택"), HeaderText = Ip("선택"), AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 60, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        ReferenceUi.Column(grid, Ip("주문 이름"), sales ? Ip("주문일") : Ip("발주일"), 190f, 155); ReferenceUi.Column(grid, Ip("거래처"), Ip("주문 금액"), 135f, 110); ReferenceUi.Column(grid, Ip("등록일"), sales ? Ip("납품일") : Ip("입고일"), 95f, 92);
        if (sales) ReferenceUi.Column(grid, Ip("상태"), Ip("결제일"), 95f, 92);
        ReferenceUi.Column(grid, Ip("금액"), sales ? Ip("납품율") : Ip("실입고율"), 88f, 105);
        // The first string passed to Column serves as the column name here. This column holds a
        // rate, so a value of 0.853 displays as 85.3%.
        grid.Columns[Ip("금액")].DefaultCellStyle.Format = Ip("0.#%"); grid.Columns[Ip("금액")].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        dialog.WideField(grid);
        var status = ReferenceUi.Text(Ip("검색 조건을 입력한 뒤 검색하세요."), 9f, false, ReferenceUi.Muted);
        dialog.WideField(status);
        // result and version are shared by the local functions and event handlers below.
        InventorySource? result = null; var version = 0;
        async Task SearchAsync()
        {
            // 검색 입력과 재고 생성은 어떤 순서로 눌러도 같은 결과를 보도록
            // 현재 후보와 이전 격납 회신을 폐기한 뒤 다시 조회합니다.
            var expected = ++version;
            result = null; grid.Rows.Clear(); status.Text = Ip("주문을 조회하는 중입니다.");
            var startDate = from.Checked ? InventoryFields.Date(from) : (DateOnly?)null;
            var endDate = to.Checked ? InventoryFields.Date(to) : (DateOnly?)null;
            // When both dates are set and reversed, no request is made. Because version was
            // already bumped, any search still running will also discard its reply.
            if (startDate is { } first && endDate is { } last && first > last)
            {
                status.Text = Ip("조회 시작일은 종료일보다 늦을 수 없습니다.");
                return;
            }
            try
            {
                var orders = await api.GetInventorySourcesAsync(kind, keyword.Text.Trim(), startDate, endDate);
                // The dialog may have closed, or a newer search may have started, while the
                // request was awaited.
                if (dialog.IsDisposed || expected != version) return;
                foreach (var order in orders)
                {
                    // Sales rows hold six values and purchase rows hold five, including the
                    // unchecked box in the first column.
                    object[] values = sales ? new object[] { false, order.Name, order.Customer, order.BusinessDate, order.PaymentDate, order.Amount } : new object[] { false, order.Name, order.Customer, order.BusinessDate, order.Amount };
                    grid.Rows[grid.Rows.Add(values)].Tag = order;
                }
                grid.ClearSelection();
                status.Text = orders.Count == 0 ? Ip("생성할 수 있는 주문이 없습니다.") : Ip("검색 조건을 입력한 뒤 검색하세요.");
            }
            catch (Exception ex)
            {
                if (!dialog.IsDisposed && expected == version)
                    status.Text = Ip("조회 실패: ") + ex.Message;
            }
        }
        void SelectRow(int row)
        {
            // 열 안쪽 체크박스 하나만 선택합니다. null은 허용할 수 있지만
            // 이 화면의 “생성” 버튼은 이를 선택 오류로 표시합니다.
            if (row < 0 || grid.Rows[row].Tag is not InventorySource order) return;
            // Comparing by Id means that clicking the already selected order clears the selection
            // instead of selecting it again.
            result = result?.Id == order.Id ? null : order;
            // Only the row whose Tag is the selected object shows a checked box.
            foreach (DataGridViewRow gridRow in grid.Rows) gridRow.Cells[0].Value = result is not null && ReferenceEquals(result, gridRow.Tag);
        }
        // Header clicks have a negative row index and are ignored.
        grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) SelectRow(e.RowIndex); };
        grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Space) return;
            // Space is consumed here so that selection goes only through SelectRow.
            e.SuppressKeyPress = true;
            SelectRow(grid.CurrentRow?.Index ?? -1);
        };
        search.Click += async (_, _) => await SearchAsync();
        keyword.KeyDown += async (_, e) => { if (e.KeyCode != Keys.Enter) return; e.SuppressKeyPress = true; await SearchAsync(); };
        dialog.Shown += async (_, _) => await SearchAsync();
        // Submit reports false and shows a prompt when nothing is selected.
        dialog.Submit = () => { if (result is null) status.Text = Ip("생성할 주문을 선택하세요."); return Task.FromResult(result is not null); };
        // Any result other than OK returns null, even if a row was selected.
        return dialog.ShowDialog(owner) == DialogResult.OK ? result : null;
    }
}
