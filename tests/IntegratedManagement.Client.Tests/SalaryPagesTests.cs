/*
 * Opens the settlement, wage configuration and payroll pages on a signed-in ClientApi from the
 * server fixture. It drives them through their month picker, buttons, grids and action dialogs,
 * then asserts on the rows, labels and exported files they produce. Each test runs on the shared
 * UI thread through OnUi or Ui.Run, and Open hosts a page in a form and installs HostContext so
 * that awaits resume on that form's thread. Until pumps messages while polling, because the pages
 * load asynchronously. Answering lets a timer handle each modal window in turn with step functions
 * (Dialog, Cancel, Yes, Message, SaveAs), because the click that opens a modal returns only once
 * it closes.
 */
using System.Reflection;
using ExcelDataReader;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The salary pages (settlement, wage configuration, payroll and pay statements) created as
/// MainForm creates them, with a ClientApi pointed at the stand-in, signed in behind the licence
/// check; the payroll's pay and the pay statements' cards are reached from the side bar's routes. Each test works on a month or role of its own in the stand-in's seed (salary.json).
/// Dialogs and message boxes are answered from a timer while they are up.
/// </summary>
[Collection("WinForms")]
public class SalaryPagesTests : IClassFixture<StandInServer>, IDisposable
{
    /// <summary>
    /// The class fixture is shared by every test here; SignedIn hands out its ClientApi, and one
    /// test signs its admin session in again.
    /// </summary>
    private readonly StandInServer server;

    /// <summary>
    /// The pages' awaits come back through the synchronization context. Mono's Windows Forms one
    /// posts to a control of the first thread that made one, which an earlier test's thread may
    /// own; this one posts to the host window of the test's own thread.
    /// </summary>
    public SalaryPagesTests(StandInServer server)
    {
        this.server = server;
        // With AutoInstall off, creating controls does not replace the HostContext that Open sets
        // for the thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>
    /// xUnit makes and disposes a class instance per test, so the default is restored after every
    /// test.
    /// </summary>
    public void Dispose() => WindowsFormsSynchronizationContext.AutoInstall = true;

    /// <summary>
    /// Continuations posted here run on the host form's thread through BeginInvoke, and sends block
    /// through Invoke. CreateCopy returns the same instance, so every copy targets the same host.
    /// </summary>
    private sealed class HostContext(Control host) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) => host.BeginInvoke(callback, state);

        public override void Send(SendOrPostCallback callback, object state) => host.Invoke(callback, state);

        public override SynchronizationContext CreateCopy() => this;
    }

    // ---- settlement (UnifiedSalaryPage) ----

    [Fact]
    public void Settlement_loads_the_month_and_kind_into_store_submitted_and_adjusted_sections()
    {
        // OnUi puts the thread's previous context back after the body, because Open replaces it.
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            // The filter bar, docked at the toolbar's side, is not resized over and over: each
            // resize repaints the month picker on it.
            var repaints = 0;
            // Counts invalidations of the first month picker in the tree for the bound checked at
            // the end.
            All(page).OfType<ReferenceMonthPicker>().First().Invalidated += (_, _) => repaints++;
            Month(page, 2026, 1);

            // Loading is asynchronous, so the test waits until any settlement row is bound before
            // reading the sections.
            Until(() => Rows<SalaryWorkspace.SettlementOrder>(page).Any());
            Assert.Equal([4811, 4812], Section(page, 0).Select(row => row.Id));
            Assert.Equal([4813], Section(page, 1).Select(row => row.Id));
            Assert.Equal([4814], Section(page, 3).Select(row => row.Id));
            // The store grid is found by a row it holds rather than by position, and its cells are
            // compared by FormattedValue, which is the text after column formatting.
            var store = Grids(page).First(grid => Bound<SalaryWorkspace.SettlementOrder>(grid).Any(row => row.Id == 4811));
            Assert.Equal("李销售", store.Rows[0].Cells["Employee"].FormattedValue);
            Assert.Equal("年度审计", store.Rows[0].Cells["Name"].FormattedValue);
            // The sales brief of the month: one card per employee and the total.
            Assert.Contains(All(page).OfType<Label>(), label => label.Text == "李销售");
            Assert.Contains(All(page).OfType<Label>(), label => label.Text == "GR18000.00");
            // The upper bound allows normal repaints while loading but fails a layout that keeps
            // resizing the filter bar.
            Assert.InRange(repaints, 0, 50);
        });
    }

    [Fact]
    public void Settlement_submits_an_order_with_its_edited_amount_and_approves_a_submitted_one()
    {
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            Month(page, 2026, 2);
            Until(() => Section(page, 0).Any(row => row.Id == 4821));

            // Select clears the store grid's selection and selects only this order, so the action
            // button acts on one row.
            Select(page, 4821);
            // The click must run inside Answering, since PerformClick returns only after the modal
            // dialog closes. The step sets the amount through the input whose AccessibleName
            // matches and then submits.
            Answering([Dialog("Bdo", "WO", dialog => Input<NumericUpDown>(dialog, "azw").Value = 6500m)], () => Click(page, "Bdo"));
            // After the page reloads, the order has left the store section and shows in the
            // submitted one with the edited amount.
            Until(() => Section(page, 1).Any(row => row.Id == 4821));
            Assert.Equal(6500m, Section(page, 1).Single(row => row.Id == 4821).Amount);

            // The approval works on the audit section, and afterwards the order is in no grid at
            // all.
            Select(page, 4822, section: 2);
            Answering([Yes("Bdj")], () => Click(page, "aGD"));
            Until(() => Rows<SalaryWorkspace.SettlementOrder>(page).All(row => row.Id != 4822));
        });
    }

    [Fact]
    public void Settlement_returns_an_order_only_with_a_reason_and_carries_an_adjusted_one_into_another_month()
    {
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            Month(page, 2026, 2);
            Until(() => Section(page, 2).Any(row => row.Id == 4823));

            Select(page, 4823, section: 2);
            // The button text is read from baa.dvb.alz() and is used both to click the button and
            // to match the dialog's title.
            var giveBack = baa.dvb.alz();
            string refusal = null;
            // The steps run in order: the dialog is submitted with no reason, the refusal's
            // message box is read and closed, and the still-open dialog is cancelled once its
            // submit has ended.
            Answering([Dialog(giveBack, "WO", _ => { }), Message(text => refusal = text), Cancel(giveBack)], () => Click(page, giveBack));
            Assert.Equal("a reason is required", refusal);
            // A second attempt with a reason sends the order back to the store section, carrying
            // the reason as its AuditComment.
            Answering([Dialog(giveBack, "WO", dialog => Input<CustomerRoundedTextBox>(dialog, "aue").Text = "票据不全")], () => Click(page, giveBack));
            Until(() => Section(page, 0).Any(row => row.Id == 4823));
            Assert.Equal("票据不全", Section(page, 0).Single(row => row.Id == 4823).AuditComment);

            Select(page, 4824, section: 3);
            // The target month is set in the dialog's picker. The order then drops out of this
            // month and is found again in the store section of the target month.
            Answering([Dialog("Bdq", "WO", dialog => Input<ReferenceMonthPicker>(dialog, "Bdn").Value = new DateTime(2026, 9, 1))], () => Click(page, "Bdq"));
            Until(() => Rows<SalaryWorkspace.SettlementOrder>(page).All(row => row.Id != 4824));
            Month(page, 2026, 9);
            Until(() => Section(page, 0).Any(row => row.Id == 4824));
        });
    }

    [Fact]
    public void Settlement_only_negative_amounts_of_the_unified_kind_are_allowed()
    {
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            Month(page, 2026, 1);
            Until(() => Section(page, 0).Any(row => row.Id == 4811));
            // Both start at 1, so reading 0 later proves the sales dialog really was inspected.
            decimal unified = 1, sales = 1;

            Select(page, 4811);
            // With a null submit text, the step only reads the amount input's Minimum and leaves
            // the dialog open for the Cancel step that follows.
            Answering([Dialog("Bdo", null, dialog => unified = Input<NumericUpDown>(dialog, "azw").Minimum), Cancel("Bdo")], () => Click(page, "Bdo"));
            // Kind clicks the kind's button, and the page reloads with that kind's orders.
            Kind(page, "tE");
            Until(() => Section(page, 0).Any(row => row.Id == 4815));
            Select(page, 4815);
            Answering([Dialog("Bdo", null, dialog => sales = Input<NumericUpDown>(dialog, "azw").Minimum), Cancel("Bdo")], () => Click(page, "Bdo"));

            // Only the unified kind lets the amount go below zero, down to -99999999.99. The other
            // kind stops at 0.
            Assert.Equal(-99999999.99m, unified);
            Assert.Equal(0m, sales);
        });
    }

    [Fact]
    public void Bookkeeping_hands_an_order_to_another_manager_and_changes_the_period_only_of_an_archived_order()
    {
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            Month(page, 2026, 3);
            // The sales brief's caption names the month once it is loaded.
            Until(() => All(page).OfType<Label>().Any(label => label.Text == "2026-03BEO"));
            Kind(page, "azG");
            Until(() => Section(page, 0).Any(row => row.Id == 4831));

            Select(page, 4832);
            // The button's Enabled follows the selected order: it is off for 4832 and on for 4831.
            Assert.False(Button(page, "Bdt").Enabled);
            Select(page, 4831);
            Assert.True(Button(page, "Bdt").Enabled);
            // The manager is picked in the dialog's combo by the SalaryAccount item's name, not by
            // its index.
            Answering([Dialog("Bds", "aDq", dialog =>
            {
                var managers = Input<ComboBox>(dialog, "hs");
                managers.SelectedItem = managers.Items.Cast<SalaryWorkspace.SalaryAccount>().Single(account => account.Name == "李销售");
            })], () => Click(page, "Bds"));

            // The reloaded row carries both the new manager's name and their id.
            Until(() => Section(page, 0).Single(row => row.Id == 4831).Manager == "李销售");
            Assert.Equal(4802, Section(page, 0).Single(row => row.Id == 4831).ManagerId);
        });
    }

    [Fact]
    public void Settlement_section_exports_its_rows_to_a_workbook()
    {
        OnUi(() =>
        {
            using var page = Open(new UnifiedSalaryPage(SignedIn()));
            Month(page, 2026, 1);
            Until(() => Section(page, 0).Any());
            var file = TempFile(".xlsx");

            // Each section has its own export button, and this one is the button whose grandparent
            // also holds the first grid.
            Answering([SaveAs(file)], () => All(page).OfType<Button>().First(button => button.Text == "Bdy" && button.Parent.Parent.Controls.OfType<DataGridView>().Single() == Grids(page)[0]).PerformClick());

            // Sheet turns every cell into text, so the header and data rows are matched by string.
            var sheet = Sheet(file);
            Assert.Contains("jm", sheet[0]);
            Assert.Contains(sheet.Skip(1), row => row.Contains("李销售") && row.Contains("年度审计"));
            // One header row plus the section's two orders.
            Assert.Equal(3, sheet.Count);
        });
    }

    // ---- wage configuration (SalaryConfigPage) ----

    [Fact]
    public void Wage_configuration_lists_roles_configures_a_new_one_and_disables_one()
    {
        OnUi(() =>
        {
            using var page = Open(new SalaryConfigPage(SignedIn()));
            // The wage configuration page holds a single grid; Single would throw if more
            // appeared.
            var grid = Grids(page).Single();
            Until(() => grid.Rows.Count > 0);
            Assert.Equal("销售", grid.Rows[0].Cells["角色名称"].FormattedValue);

            Answering([Dialog("新建工价配置", "保存", dialog =>
            {
                var role = Input<ComboBox>(dialog, "角色");
                // Picks the role whose item text contains BOOK. The item objects are only compared
                // through ToString.
                role.SelectedIndex = role.Items.Cast<object>().ToList().FindIndex(item => item.ToString().Contains("BOOK"));
                Input<NumericUpDown>(dialog, "base").Value = 4200m;
                Input<NumericUpDown>(dialog, "heat").Value = 150m;
            })], () => Button(page, "新增工价配置").PerformClick());
            // An Id above 0 marks the row as having come back saved after the reload.
            Until(() => Bound<SalaryWorkspace.SalaryRoleConfig>(grid).Any(row => row.RoleCode == "BOOK" && row.Id > 0));
            var saved = Bound<SalaryWorkspace.SalaryRoleConfig>(grid).Single(row => row.RoleCode == "BOOK");
            Assert.Equal((4200m, 150m), (saved.BaseSalary, saved.HighTemperatureSubsidy));

            var index = Bound<SalaryWorkspace.SalaryRoleConfig>(grid).FindIndex(row => row.RoleCode == "CS");
            // The operations column holds several actions in one cell, so the x offset picks the
            // one that is clicked: 80 pixels in here, and 20 pixels in for the edit further down.
            Answering([Yes("确认禁用补贴模板")], () => ClickCell(grid, index, "操作", 80));
            // The disabled role stays listed, now with RoleStatus 0.
            Until(() => Bound<SalaryWorkspace.SalaryRoleConfig>(grid).Single(row => row.RoleCode == "CS").RoleStatus == 0);
        });
    }

    [Fact]
    public void Wage_configuration_searches_by_keyword_and_refuses_a_tier_that_ends_below_its_start()
    {
        OnUi(() =>
        {
            using var page = Open(new SalaryConfigPage(SignedIn()));
            var grid = Grids(page).Single();
            Until(() => grid.Rows.Count > 0);
            // The page has one rounded search box, and the query narrows the grid to the single
            // matching role.
            All(page).OfType<CustomerRoundedTextBox>().Single().Text = "ACCT";
            Button(page, "查询").PerformClick();
            Until(() => grid.Rows.Count == 1);

            string refusal = null;
            Answering([Dialog("编辑工价配置", "保存", dialog =>
            {
                // The tiers are edited through the dialog grid's bound list. Set writes the row's
                // properties by reflection because its type belongs to the page.
                var tier = ((System.Collections.IList)All(dialog).OfType<DataGridView>().Single().DataSource)[0];
                Set(tier, "Minimum", 5000m);
                Set(tier, "Maximum", 1000m);
            }), Message(text => refusal = text), Cancel("编辑工价配置")], () => ClickCell(grid, 0, "操作", 20));

            // The dialog refuses the save and names the tier by its 1-based number, then stays
            // open for the Cancel step.
            Assert.Equal("tier 1: the maximum is below the minimum", refusal);
        });
    }

    // ---- payroll and pay statements (PayrollPage) ----

    [Fact]
    public void Payroll_loads_the_months_rows_with_their_totals_and_opens_a_month_on_record()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 1);

            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Count == 3);
            // Several grids sit on the page, and the payroll grid is the one whose rows bind
            // PayrollRow.
            var grid = Grids(page).Single(grid => Bound<SalaryWorkspace.PayrollRow>(grid).Any());
            var row = grid.Rows.Cast<DataGridViewRow>().Single(item => ((SalaryWorkspace.PayrollRow)item.DataBoundItem).Id == 4902);
            Assert.Equal("李销售", row.Cells["Employee"].FormattedValue);
            Assert.Equal(8800m, ((SalaryWorkspace.PayrollRow)row.DataBoundItem).Gross);
            Assert.Equal(8100m, ((SalaryWorkspace.PayrollRow)row.DataBoundItem).Net);
            // The month history combo is found by the months it lists, not by its position.
            var history = All(page).OfType<ComboBox>().Single(combo => combo.Items.Contains("2026-05") && combo.Items.Contains("2026-01"));

            // Choosing a month on record opens it.
            history.SelectedItem = "2026-05";
            // Loaded matches the summary label of the chosen month, and the row count confirms the
            // new month's rows replaced the old ones.
            Until(() => Loaded(page, "2026-05") && Rows<SalaryWorkspace.PayrollRow>(page).Count == 4);
        });
    }

    [Fact]
    public void Payroll_edits_the_pay_fields_of_a_row_but_not_of_an_approved_one()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 4);
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Count == 2);

            SelectPayroll(page, 4942);
            // The edit button depends on the selected row: it stays disabled for 4942 and opens
            // the editor for 4941.
            Assert.False(Button(page, "azR").Enabled);
            SelectPayroll(page, 4941);
            // The dialog title is the odd text joined with the employee's name, so Dialog matches
            // the editor of that row only.
            Answering([Dialog("BGq李销售", "Ix", dialog =>
            {
                Input<NumericUpDown>(dialog, "amX").Value = 5200m;
                Input<NumericUpDown>(dialog, "aZX").Value = 120m;
            })], () => Button(page, "azR").PerformClick());

            // The wait ends once the reload shows the new base salary. Gross and Net then carry
            // the recalculated totals, 6000 and 5380.
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4941).BaseSalary == 5200m);
            var edited = Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4941);
            Assert.Equal((6000m, 5380m), (edited.Gross, edited.Net));
        });
    }

    [Fact]
    public void Payroll_approves_a_row()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 5);
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Count == 4);

            SelectPayroll(page, 4951);
            Answering([Yes("aZg")], () => Button(page, "aZJ").PerformClick());
            // The approval goes through a Yes on the confirmation box, and the row's Status
            // changes after the reload.
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4951).Status == "YY");
        });
    }

    [Fact]
    public void Payroll_pays_an_approved_row_from_an_account_on_its_write_route_but_never_a_zero_net_one() => Ui.Run(async () =>
    {
        // The write route opens the cashier's page: it pays, and edits nothing else.
        var page = await MainWindowTests.OpenFromSideBarAsync<PayrollPage>(server, SignedIn(), ClientMenuCatalog.PayrollWritePath);
        Month(page, 2026, 5);
        Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Count == 4);
        Assert.False(Button(page, "azR").Visible);

        // With 4954 selected together with 4952, the pay button stays off. With 4952 alone it
        // opens the pay dialog.
        SelectPayroll(page, 4952, 4954);
        Assert.False(Button(page, "BGK").Enabled);
        SelectPayroll(page, 4952);
        Answering([Dialog("BGK", "BGk", dialog =>
        {
            var accounts = Input<ComboBox>(dialog, "BGl");
            // The paying account is chosen in the combo by its SalaryAccount name.
            accounts.SelectedItem = accounts.Items.Cast<SalaryWorkspace.SalaryAccount>().Single(account => account.Name == "现金");
        })], () => Button(page, "BGK").PerformClick());
        Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4952).PaymentStatus == "Wo");
    });

    [Fact]
    public void Payroll_objection_needs_a_reason_which_the_row_then_carries()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 5);
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Any(row => row.Id == 4953));
            SelectPayroll(page, 4953);

            string refusal = null;
            // An empty reason is refused by a message box, the dialog is cancelled, and the row's
            // Status is unchanged.
            Answering([Dialog("BGm", "aUV", _ => { }), Message(text => refusal = text), Cancel("BGm")], () => Button(page, "aZk").PerformClick());
            Assert.Equal("Bhp", refusal);
            Assert.Equal("dI", Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4953).Status);

            // The reason is typed with spaces around it, and the stored Objection comes back
            // trimmed.
            Answering([Dialog("BGm", "aUV", dialog => Input<TextBox>(dialog, "aza").Text = " 考勤天数不对 ")], () => Button(page, "aZk").PerformClick());
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4953).Status == "aIO");
            Assert.Equal("考勤天数不对", Rows<SalaryWorkspace.PayrollRow>(page).Single(row => row.Id == 4953).Objection);
        });
    }

    [Fact]
    public void Payroll_exports_the_months_rows_to_a_workbook()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 1);
            Until(() => Rows<SalaryWorkspace.PayrollRow>(page).Count == 3);
            var file = TempFile(".xlsx");

            // Payroll export is the button with this text that shares a parent with the BGW
            // button, which sets it apart from the statement cards' buttons.
            Answering([SaveAs(file)], () => All(page).OfType<Button>().Single(button => button.Text == "aZl" && button.Parent == Button(page, "BGW").Parent).PerformClick());

            var sheet = Sheet(file);
            // One header row plus the month's three payroll rows.
            Assert.Equal(4, sheet.Count);
            Assert.Contains(sheet.Skip(1), row => row.Contains("赵记账") && row.Contains("Wo"));
        });
    }

    [Fact]
    public void Pay_statements_are_generated_from_the_months_approved_orders_per_employee_and_kind()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Statements(page, 6, "alJ");

            // Generating asks for a Yes first. Afterwards the generate button is hidden and the
            // statements show as cards.
            Answering([Yes("BGu")], () => Button(page, "azF").PerformClick());

            Until(() => All(page).OfType<Label>().Any(label => label.Text == "李销售"));
            // The card label is matched only by its start, using an ordinal comparison.
            Assert.Contains(All(page).OfType<Label>(), label => label.Text.StartsWith("azQ2azqGR6200.00", StringComparison.Ordinal));
            Assert.False(Button(page, "azF").Visible);
        });
    }

    [Fact]
    public void A_pay_statement_is_edited_with_a_manual_line_and_released_from_its_card_in_the_list() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<PayrollPage>(server, SignedIn(), ClientMenuCatalog.PayrollPath);
        Statements(page, 7, "alJ");
        Until(() => All(page).OfType<Label>().Any(label => label.Text.StartsWith("azQ2azqGR4000.00", StringComparison.Ordinal)));
        // The list is as tall as its cards, so each card shows in full.
        var list = Ui.Field<Panel>(page, "_statementList");
        // Each card's bounds must lie inside the list's client area; the message names both
        // rectangles when one does not.
        Assert.All(list.Controls.Cast<Control>(), card => Assert.True(list.ClientRectangle.Contains(card.Bounds), $"card {card.Bounds} outside the list {list.ClientRectangle}"));

        Answering([Dialog("BGx李销售", "Ix", dialog =>
        {
            // The third editor line, index 2, gets a name and an amount, which adds a manual line
            // of 500.
            var line = ((System.Collections.IList)All(dialog).OfType<DataGridView>().Single().DataSource)[2];
            Set(line, "Name", "加班补贴");
            Set(line, "Amount", 500m);
        })], () => Card(page, "aWg").PerformClick());
        // The card's label changes once the saved statement comes back with the extra line's
        // amount in its total.
        Until(() => All(page).OfType<Label>().Any(label => label.Text.StartsWith("azQ3azqGR4500.00", StringComparison.Ordinal)));

        var saved = Grids(page).SelectMany(grid => grid.Rows.Cast<DataGridViewRow>()).Single(row => Equals(row.Cells[1].Value, "加班补贴"));
        // The saved manual line's cells in column order: cells it leaves empty read as "", and the
        // amounts are shown formatted.
        Assert.Equal(["", "加班补贴", "", "GR0.00", "", "GR0.00", "GR0.00", "GR500.00", ""], saved.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value));

        // Releasing is confirmed with Yes on the card's button, and the card's status label
        // changes after that.
        Answering([Yes("BGQ")], () => Card(page, "aZJ").PerformClick());
        Until(() => All(page).OfType<Label>().Any(label => label.Text == "aIS"));
    });

    [Fact]
    public void A_saved_pay_statement_keeps_its_lines_dates_and_sales_name() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<PayrollPage>(server, SignedIn(), ClientMenuCatalog.PayrollPath);
        Statements(page, 8, "tE");
        Until(() => All(page).OfType<Label>().Any(label => label.Text == "赵记账"));

        // Only the Remarks of the first line change; the save must keep the line's other cells.
        Answering([Dialog("BGx赵记账", "Ix", dialog => Set(((System.Collections.IList)All(dialog).OfType<DataGridView>().Single().DataSource)[0], "Remarks", "已核"))],
            () => Card(page, "azR").PerformClick());

        Until(() => Grids(page).SelectMany(grid => grid.Rows.Cast<DataGridViewRow>()).Any(row => Equals(row.Cells[6].Value, "已核")));
        var saved = Grids(page).SelectMany(grid => grid.Rows.Cast<DataGridViewRow>()).Single(row => Equals(row.Cells[6].Value, "已核"));
        // Columns 3 and 4 of the saved line still hold the sales name and the date after the save.
        Assert.Equal(["李销售", "2026-08-06"], new[] { saved.Cells[3].Value, saved.Cells[4].Value });
    });

    [Fact]
    public void The_employee_confirms_and_rejects_their_own_released_statements_from_their_cards() => Ui.Run(async () =>
    {
        try
        {
            // Signed in as the stored employee 李销售, whose role does not audit.
            var page = await MainWindowTests.OpenFromSideBarAsync<PayrollPage>(server, SignedIn(), ClientMenuCatalog.PayrollPath, "lixiaoshou", "lixiaoshou1");
            // Of a month they see their own payroll row and released statement, not a colleague's nor one still generated (July).
            foreach (var (month, rows, statements) in new[] { (1, new[] { 4902L }, new[] { 4911L }), (7, [], []) })
            {
                Month(page, 2026, month);
                Until(() => Loaded(page, $"2026-{month:00}"));
                // The page's private data shows exactly what the server sent for this user, not
                // just what the grids display.
                var data = Ui.Field<SalaryWorkspace.PayrollPageData>(page, "_data");
                Assert.Equal(rows, data.Rows.Select(row => row.Id));
                Assert.Equal(statements, data.Statements.Select(statement => statement.Id));
            }
            Statements(page, 9, "alJ");
            // The employee confirms from their card with Yes, and the status label changes.
            Answering([Yes("BGQ")], () => Card(page, "aDq").PerformClick());
            Until(() => All(page).OfType<Label>().Any(label => label.Text == "YY"));

            // Switches to the other tab before rejecting from that card.
            Click(page, "tE");
            // The rejection dialog takes its reason in the TextBox named aza, like the payroll
            // objection does.
            Answering([Dialog("BGo", "aUV", dialog => Input<TextBox>(dialog, "aza").Text = "金额不对")], () => Card(page, "aZk").PerformClick());
            Until(() => All(page).OfType<Label>().Any(label => label.Text == "aIO"));
        }
        finally
        {
            // The other tests act as the admin, who signs in again.
            await server.SessionAsync(SignedIn());
        }
    });

    [Fact]
    public void A_pay_statement_prints_to_an_html_page()
    {
        OnUi(() =>
        {
            using var page = Open(new PayrollPage(SignedIn(), 4801, false));
            Month(page, 2026, 1);
            Until(() => Loaded(page, "2026-01"));
            // The statement board opens on its first tab.
            Until(() => All(page).OfType<Label>().Any(label => label.Text == "李销售"));
            var file = TempFile(".html");
            string suggested = null;

            // Below Windows 10 (and under Mono) the page is saved and handed to the shell, which has
            // nothing to open it with here.
            Answering([SaveAs(file, name => suggested = name), Message(_ => { })], () => Card(page, "azr").PerformClick());

            Assert.EndsWith(".html", suggested);
            // Decoding HTML entities lets the text and tags be compared as plain strings.
            var html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(file));
            Assert.StartsWith("<html>", html);
            Assert.Contains("<h3>李销售</h3>", html);
            // One table row of the statement in full: kind, name, customer and the formatted
            // amount.
            Assert.Contains("<tr><td>审计</td><td>年度审计</td><td>华东贸易</td><td>GR12000.00</td>", html);
            Assert.Contains("<td>GR9500.00</td>", html);
        });
    }

    // ---- helpers ----

    /// <summary>Runs the test on the one UI thread of the window tests, and gives its context back afterwards.</summary>
    private static void OnUi(Action body) => Ui.Run(() =>
    {
        // Open replaces the thread's context. Restoring it stops later tests on the shared UI
        // thread from posting to a disposed form.
        var saved = SynchronizationContext.Current;
        try { body(); }
        finally { SynchronizationContext.SetSynchronizationContext(saved); }
        return Task.CompletedTask;
    });

    private ClientApi SignedIn() => server.SignedIn();

    private static T Open<T>(T page) where T : Control
    {
        // A fixed large size gives the filled page room for its full layout.
        var form = new Form { Size = new Size(1400, 1000) };
        // CreateControl gives the form its handle, which HostContext's BeginInvoke and Invoke need
        // before anything is posted.
        form.CreateControl();
        SynchronizationContext.SetSynchronizationContext(new HostContext(form));
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        EventHandler close = null;
        // Disposing the page, as each test's using does, also disposes its host form. The handler
        // detaches itself first so it runs once.
        close = (_, _) =>
        {
            page.Disposed -= close;
            form.Dispose();
        };
        page.Disposed += close;
        form.Show();
        return page;
    }

    /// <summary>
    /// Walks the whole control tree depth-first, yielding each child before its descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    private static void Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("the page did not get there; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(form => form.Text)));
            // DoEvents runs the continuations and repaints posted to this thread; without it the
            // page's awaits would never resume while the test waits.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Sets the page's month picker, which loads that month.</summary>
    private static void Month(Control page, int year, int month) =>
        All(page).OfType<ReferenceMonthPicker>().First().Value = new DateTime(year, month, 1);

    private static void Kind(Control page, string label) => Click(page, label);

    /// <summary>
    /// Single throws when no button, or more than one, carries the text, so a wrong text fails at
    /// once.
    /// </summary>
    private static Button Button(Control page, string text) => All(page).OfType<Button>().Single(button => button.Text == text);

    private static void Click(Control page, string text) => Button(page, text).PerformClick();

    private static List<DataGridView> Grids(Control page) => All(page).OfType<DataGridView>().ToList();

    /// <summary>
    /// OfType drops rows whose bound item is null or of another type.
    /// </summary>
    private static List<T> Bound<T>(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<T>().ToList();

    private static List<T> Rows<T>(Control page) => Grids(page).SelectMany(Bound<T>).ToList();

    /// <summary>The rows of one settlement section (0 store, 1 submitted, 2 audit, 3 adjusted).</summary>
    private static List<SalaryWorkspace.SettlementOrder> Section(Control page, int index) => Bound<SalaryWorkspace.SettlementOrder>(Grids(page)[index]);

    /// <summary>
    /// The chosen section must bind only SettlementOrder rows, because every row's item is cast.
    /// </summary>
    private static void Select(Control page, long id, int section = 0)
    {
        var grid = Grids(page)[section];
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().Single(row => ((SalaryWorkspace.SettlementOrder)row.DataBoundItem).Id == id).Selected = true;
    }

    /// <summary>
    /// Selects exactly the listed ids and deselects all the others, so several ids give a multi-row
    /// selection.
    /// </summary>
    private static void SelectPayroll(Control page, params long[] ids)
    {
        var grid = Grids(page).Single(grid => Bound<SalaryWorkspace.PayrollRow>(grid).Any());
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            row.Selected = ids.Contains(((SalaryWorkspace.PayrollRow)row.DataBoundItem).Id);
    }

    /// <summary>Shows the statements of one kind (its tab) of a month of 2026, once the page has loaded the month.</summary>
    private static void Statements(Control page, int month, string kind)
    {
        Month(page, 2026, month);
        Until(() => Loaded(page, $"2026-{month:00}"));
        Click(page, kind);
    }

    /// <summary>True once the payroll page shows the month's summary.</summary>
    private static bool Loaded(Control page, string month)
    {
        // The page shows the month as year, Xk, month and azX once tZ (yyyy-MM) reads it.
        var date = DateTime.ParseExact(month, baa.dvb.tZ(), System.Globalization.CultureInfo.InvariantCulture);
        // The label is built from the same accessor text around the month's year and month number,
        // with no padding.
        return All(page).OfType<Label>().Any(label => label.Text == $"{date.Year}{baa.dvb.Xk()}{date.Month}{baa.dvb.azX()}");
    }

    /// <summary>Clicks inside a cell, x pixels from its left edge, in the middle of the row.</summary>
    private static void ClickCell(DataGridView grid, int row, string column, int x)
    {
        // Column index, row, x, and half the row's height as y, for a single left click.
        var args = new DataGridViewCellMouseEventArgs(grid.Columns[column].Index, row, x, grid.Rows[row].Height / 2, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        // OnCellMouseClick is protected, so it is called by reflection, which raises
        // CellMouseClick as a real click would without screen coordinates.
        typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(grid, [args]);
    }

    /// <summary>A button of a statement card, not of the payroll table's actions.</summary>
    private static Button Card(Control page, string text)
    {
        // The parent of the BGW button holds the payroll table's actions, so any button outside it
        // belongs to a card.
        var actions = Button(page, "BGW").Parent;
        return All(page).OfType<Button>().Single(button => button.Text == text && button.Parent != actions);
    }

    /// <summary>Sets a property of an editor row (the rows are the page's own types).</summary>
    private static void Set(object row, string property, object value) => row.GetType().GetProperty(property)!.SetValue(row, value);

    /// <summary>
    /// Inputs are matched by AccessibleName, and First takes the first match in tree order.
    /// </summary>
    private static T Input<T>(Control dialog, string caption) where T : Control =>
        All(dialog).OfType<T>().First(control => control.AccessibleName == caption);

    /// <summary>
    /// Runs the action while a timer answers the windows it opens, one step after another: each
    /// step looks at the open windows and says whether it has answered one.
    /// </summary>
    private static void Answering(Func<Form, bool>[] steps, Action action)
    {
        // next indexes the step being waited for; each tick tries only that step against the open
        // windows.
        var next = 0;
        var unanswered = new List<string>();
        var until = DateTime.UtcNow.AddSeconds(20);
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Forms are checked newest first, so a message box over a dialog is tried before the
            // dialog. Hidden forms are skipped.
            if (next < steps.Length && Application.OpenForms.Cast<Form>().Reverse().Any(form => form.Visible && steps[next](form)))
                next++;
            // A window no step answers would hold the test in its modal loop: close it.
            if (DateTime.UtcNow > until)
                foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    // The record holds the title and, where the form has a msgbox_text field, the
                    // message text.
                    unanswered.Add(form.Text + " " + form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form));
                    form.Close();
                }
        };
        timer.Start();
        // action blocks inside the modal loops while the timer keeps ticking there.
        action();
        // The wait ends when every step has answered or a window was closed unanswered.
        Until(() => next == steps.Length || unanswered.Count > 0);
        Assert.Empty(unanswered);
    }

    /// <summary>Fills an action dialog and submits it (a null submit text leaves it open).</summary>
    private static Func<Form, bool> Dialog(string title, string submit, Action<Form> fill) => form =>
    {
        // Only an OrderActionDialog with this exact title matches the step.
        if (form is not OrderActionDialog || form.Text != title)
            return false;
        fill(form);
        // The submit runs after this tick: it may open a message box of its own.
        if (submit is not null)
            form.BeginInvoke(new Action(All(form).OfType<Button>().Single(button => button.Text == submit).PerformClick));
        return true;
    };

    private static Func<Form, bool> Cancel(string title) => form =>
    {
        // The dialog takes its cancel only once a running submit has ended.
        var cancel = All(form).OfType<Button>().SingleOrDefault(button => button.DialogResult == DialogResult.Cancel);
        // A cancel button that is not yet enabled makes the step return false, so it is tried
        // again on a later tick.
        if (form is not OrderActionDialog || form.Text != title || cancel is not { Enabled: true })
            return false;
        form.BeginInvoke(new Action(cancel.PerformClick));
        return true;
    };

    private static Func<Form, bool> Yes(string title) => form =>
    {
        // The message box is recognised by its form type's name and its title.
        if (form.GetType().Name != "MessageBoxForm" || form.Text != title)
            return false;
        All(form).OfType<Button>().Single(button => button.Text == "Yes").PerformClick();
        return true;
    };

    /// <summary>Reads and closes a message box.</summary>
    private static Func<Form, bool> Message(Action<string> read) => form =>
    {
        if (form.GetType().Name != "MessageBoxForm")
            return false;
        // The message text is read from a private field of the form by reflection, and the box is
        // then closed.
        read((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form));
        form.Close();
        return true;
    };

    /// <summary>Answers a save dialog with the file, after reading the name it suggests.</summary>
    private static Func<Form, bool> SaveAs(string file, Action<string> suggested = null) => form =>
    {
        if (form.Text != "Save As")
            return false;
        // The file name box is the one combo in the dialog with an editable DropDown style.
        var name = All(form).OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown);
        suggested?.Invoke(name.Text);
        name.Text = file;
        All(form).OfType<Button>().Single(button => button.Text == "Save").PerformClick();
        return true;
    };

    private static string TempFile(string extension)
    {
        // A GUID in the name keeps files from different tests and runs apart in the temp folder.
        var file = Path.Combine(Path.GetTempPath(), "salary-" + Guid.NewGuid().ToString("N") + extension);
        return file;
    }

    private static List<string[]> Sheet(string file)
    {
        using var stream = File.OpenRead(file);
        // CreateReader works out the workbook format from the stream.
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => Convert.ToString(reader.GetValue(index)) ?? "").ToArray());
        return rows;
    }
}
