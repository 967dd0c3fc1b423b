namespace IntegratedManagement.Client;

internal sealed partial class PayrollPage
{
    /// <summary>
    /// MainForm opens the page for the signed-in user; on the write path (cashier) it only pays.
    /// The action captions are the ones the page gives the same actions on the statement cards and
    /// in their dialogs.
    /// </summary>
    public PayrollPage(ClientApi api, long userId, bool cashier) : base(api, cashier ? baa.dvb.aZH() : baa.dvb.azb())
    {
        _userId = userId;
        _cashier = cashier;
        // Pay and batch save act on every selected row.
        Grid.MultiSelect = true;
        AddAction(baa.dvb.uk(), baa.dvb.azR(), EditAsync);
        AddAction(baa.dvb.aZI(), baa.dvb.BGW(), SaveSelectedAsync);
        AddAction(baa.dvb.aZi(), baa.dvb.aZJ(), ApproveAsync, true);
        AddAction(baa.dvb.aZj(), baa.dvb.aDq(), ConfirmAsync);
        AddAction(baa.dvb.aIO(), baa.dvb.aZk(), RejectAsync);
        AddAction(baa.dvb.aGc(), baa.dvb.BGK(), PayAsync, true);
        Actions.Controls.Add(Button(baa.dvb.aZl(), ExportAsync));
        BuildLayout();
        UpdateButtons();
        _month.ValueChanged += OnMonthChanged;
        _history.SelectedIndexChanged += OnHistoryChanged;
        Grid.SelectionChanged += OnSelectionChanged;
        Grid.CellDoubleClick += OnCellDoubleClick;
        Load += OnReloadRequested;
    }
}
