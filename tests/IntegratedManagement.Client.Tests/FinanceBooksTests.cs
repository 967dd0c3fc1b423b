/*
 * Runs each group of finance pages (records with bank reconciliation, subjects with standard
 * subjects and units, accounts, the yearly summary, the ledger and profit and loss, and remarks)
 * against the StandInServer fixture. Each test hosts a fresh page built on a client from ApiAsync.
 * Tests that edit or delete first add a row of their own through ClientApi, so the stored rows the
 * listing tests count on stay as they are. The nested Screen helpers answer the page's dialogs,
 * read its private grids and fields through reflection, and wait on conditions. Screen.Answer
 * checks the open forms on a 50 ms WinForms timer, so every answer is registered before the click
 * that opens its form, and WhileShown pairs an answer with the action that opens the dialog.
 */
using System.Drawing.Printing;
using System.Reflection;
using System.Text.Json.Nodes;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The finance books against the stand-in, through the pages as the main window creates them:
/// records and the bank reconciliation, subjects and units, accounts, the income/expense summary,
/// the ledger and the profit/loss report, and the finance remarks. Dialogs are answered as a user
/// would. The pages run on the one thread that runs the window tests' pages (Ui.Run), one test at a
/// time with the other window tests.
/// </summary>
[Collection("WinForms")]
public sealed class FinanceBooksTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- finance records ----

    [Fact]
    public void Records_list_with_the_chosen_filters() => Ui.Run(async () =>
    {
        using var page = await OpenRecordsAsync();
        // The stored rows include a record with this remark filed under this level-1 subject, and
        // at least one expense.
        Assert.Contains(Records(page), row => row.Remark == "商标代理" && row.Level1Subject == "代理服务费");
        Assert.Contains(Records(page), row => row.Type == "expense");

        // Index 2 of the type combo selects expenses; the wait then requires every listed row to
        // be an expense.
        Screen.Field<ComboBox>(page, "_type").SelectedIndex = 2;
        await Screen.ClickAsync(page, FinanceRecordTexts.Search, () => Records(page).All(row => row.Type == "expense"));
        // The keyword narrows the list on top of the expense filter, which stays selected.
        Screen.Field<TextBox>(page, "_keyword").Text = "打印纸";
        await Screen.ClickAsync(page, FinanceRecordTexts.Search, () => Records(page).Count == 1);
        // The fourth metric label must read 1 once only one record matches.
        Assert.Equal("1", Screen.Field<Label[]>(page, "_metrics")[3].Text);
    });

    [Fact]
    public void Records_create_keeps_the_subjects_account_and_operator() => Ui.Run(async () =>
    {
        using var page = await OpenRecordsAsync();
        // The dialog is opened by the page's new-record button; its body fills the fields and
        // saves.
        await Screen.WhileShown(FinanceRecordTexts.NewRecord, async dialog =>
        {
            // The combos are taken in layout order: the first is left at its default, which stores
            // the record as income, and the second, third and fourth take the level-1 subject, the
            // level-2 subject and the account.
            var boxes = Screen.All(dialog).OfType<ComboBox>().ToList();
            Screen.All(dialog).OfType<NumericUpDown>().Single().Value = 2600;
            Choose(boxes[1], "主营业务收入");
            Choose(boxes[2], "代理服务费");
            Choose(boxes[3], "基本户");
            // The last plain text box in the dialog is the remark.
            Screen.Texts(dialog).Last().Text = "新增服务收入";
            await Screen.SaveAsync(dialog, FinanceRecordTexts.Save);
        }, () => Screen.Click(page, FinanceRecordTexts.NewRecord));

        await Screen.Until(() => Records(page).Any(item => item.Remark == "新增服务收入"));
        var row = Records(page).Single(item => item.Remark == "新增服务收入");
        // The operator is the signed-in admin, not anything typed into the dialog.
        Assert.Equal(("income", 2600m, "主营业务收入", "代理服务费", "基本户", "管理员"), (row.Type, row.Amount, row.Level1Subject, row.Level2Subject, row.AccountName, row.OperatorName));
    });

    [Fact]
    public void Records_edit_changes_the_stored_record() => Ui.Run(async () =>
    {
        // A record of this test's own, so the shared rows keep their values.
        var id = await AddRecordAsync("待修改记录", 300);
        using var page = await OpenRecordsAsync();
        // The open action discards the Edit task, because that task ends only after the dialog
        // closes, and the dialog closes only after this body has run.
        await Screen.WhileShown(FinanceRecordTexts.EditRecord, async dialog =>
        {
            Screen.All(dialog).OfType<NumericUpDown>().Single().Value = 450;
            Screen.Texts(dialog).Last().Text = "已修改记录";
            await Screen.SaveAsync(dialog, FinanceRecordTexts.Save);
        }, () => _ = Screen.Action(page, "Edit", Records(page).FindIndex(row => row.Id == id)));

        // The record is matched by id, remark and the new amount of 450 together.
        await Screen.Until(() => Records(page).Any(row => row.Id == id && row.Remark == "已修改记录" && row.Amount == 450m));
    });

    [Fact]
    public void Records_delete_removes_the_record_after_a_yes() => Ui.Run(async () =>
    {
        var id = await AddRecordAsync("待删除记录", 80);
        using var page = await OpenRecordsAsync();
        // Confirm is registered before the delete, so the timer answers the question Yes while the
        // delete waits on it.
        Screen.Confirm();
        await Screen.Action(page, "Delete", Records(page).FindIndex(row => row.Id == id));

        Assert.DoesNotContain(Records(page), row => row.Id == id);
        // The delete is checked on the server's rows as well as in the page's grid.
        Assert.DoesNotContain(await ServerRowsAsync("/EffectiveFinanceTransactionsPath", "{\"pageSize\":1000}"), row => (long)row!["id"]! == id);
    });

    [Fact]
    public void Reconciliation_verify_lists_each_sides_extra_rows_and_the_saved_draft_comes_back() => Ui.Run(async () =>
    {
        // A new account of its own for this test, so the records matched against the sheet belong
        // only to this test.
        var (account, sheet) = await ReconciliationCaseAsync("对账户一");
        using var page = await OpenRecordsAsync();
        await Screen.WhileShown(FinanceRecordTexts.Reconciliation, async dialog =>
        {
            // CheckAsync fills the account, the month and the sheet, then runs the verify button.
            await CheckAsync(dialog, account, sheet, FinanceRecordTexts.Verify);
            var (system, excel) = Grids(dialog);
            // The books hold the 500 income and the 120 expense, while the sheet holds the 500
            // receipt and a fee of 3; the 500 pair matches, which leaves the 120 expense on the
            // system side and the fee on the sheet side.
            Assert.Equal(["对账支出"], Rows(system).Select(row => row.Remark));
            Assert.Equal(["银行手续费"], Rows(excel).Select(row => row.Remark));
            // Ticking Exclude on the fee is what the saved draft must keep.
            excel.Rows[0].Cells["Exclude"].Value = true;
            // The save's question is answered Yes before the save-draft click.
            Screen.Confirm();
            Screen.Click(dialog, FinanceRecordTexts.SaveDraft);
            // Waits until no message box is left open, so the save has finished before the draft
            // is read back.
            await Screen.Until(() => Application.OpenForms.Cast<Form>().All(form => !form.GetType().Name.Contains("MessageBox")));
        }, () => Screen.Click(page, FinanceRecordTexts.Reconciliation));

        using var api = await ApiAsync();
        // The draft is read back through the API on a new client, not through the dialog.
        var draft = await api.GetFinanceReconciliationDraftAsync();
        Assert.Equal(account, draft!.Form.AccountId);
        // Only the 500 receipt is matched, so the matched count is 1.
        Assert.Equal(1, draft.Result.Summary.MatchedCount);
        Assert.Equal(["excel-3"], draft.ExcludedExcelKeys);
        // Opening the dialog again loads the saved draft: the sheet side has its one row, still
        // ticked as excluded.
        await Screen.WhileShown(FinanceRecordTexts.Reconciliation, async dialog =>
        {
            var (_, excel) = Grids(dialog);
            await Screen.Until(() => excel.Rows.Count == 1);
            Assert.Equal(true, excel.Rows[0].Cells["Exclude"].Value);
        }, () => Screen.Click(page, FinanceRecordTexts.Reconciliation));
    });

    [Fact]
    public void Reconciliation_draft_delete_clears_the_saved_check() => Ui.Run(async () =>
    {
        var (account, sheet) = await ReconciliationCaseAsync("对账户二");
        using var api = await ApiAsync();
        // The verify and the draft are both made through the API with the same criteria, so the
        // dialog opens with the draft already loaded.
        var result = await api.VerifyFinanceReconciliationAsync(new FinanceReconciliationForm(account, "2024-03-01", "2024-03-31", false, 0, 0), sheet);
        await api.SaveFinanceReconciliationDraftAsync(new FinanceReconciliationForm(account, "2024-03-01", "2024-03-31", false, 0, 0), result, [], []);
        using var page = await OpenRecordsAsync();
        await Screen.WhileShown(FinanceRecordTexts.Reconciliation, async dialog =>
        {
            var (system, _) = Grids(dialog);
            // The draft's one unmatched system row must show before the delete is tried.
            await Screen.Until(() => system.Rows.Count == 1);
            Screen.Confirm();
            // Confirm answers the delete question Yes before the delete-draft click.
            Screen.Click(dialog, FinanceRecordTexts.DeleteDraft);
            // An empty system grid shows the dialog has cleared the loaded check.
            await Screen.Until(() => system.Rows.Count == 0);
        }, () => Screen.Click(page, FinanceRecordTexts.Reconciliation));

        // The server must no longer hold a draft after the delete.
        Assert.Null(await api.GetFinanceReconciliationDraftAsync());
    });

    [Fact]
    public void Reconciliation_csv_import_checks_the_sheet_against_the_records() => Ui.Run(async () =>
    {
        var (account, sheet) = await ReconciliationCaseAsync("对账户三");
        using var page = await OpenRecordsAsync();
        await Screen.WhileShown(FinanceRecordTexts.Reconciliation, async dialog =>
        {
            // The same criteria as the verify, but run through the CSV import button.
            await CheckAsync(dialog, account, sheet, FinanceRecordTexts.ImportCsv);
            var (system, excel) = Grids(dialog);
            Assert.Single(Rows(system));
            Assert.Single(Rows(excel));
            // The label that shows the start of the range must also name the account the check was
            // run for.
            Assert.Contains("对账户三", Screen.All(dialog).OfType<Label>().Select(label => label.Text).First(text => text.Contains("2024-03-01")));
        }, () => Screen.Click(page, FinanceRecordTexts.Reconciliation));
    });

    [Fact]
    public void Reconciliation_of_a_sheet_it_cannot_read_tells_why_and_shows_no_result() => Ui.Run(async () =>
    {
        var (account, _) = await ReconciliationCaseAsync("对账户四");
        // A temporary file whose first line is not the header the reconciliation reads.
        var sheet = Path.GetTempFileName();
        File.WriteAllText(sheet, "no header here\n1,2,3\n");
        using var page = await OpenRecordsAsync();
        var told = false;
        await Screen.WhileShown(FinanceRecordTexts.Reconciliation, async dialog =>
        {
            // The failure box's handler is registered inside the body, before the verify click.
            Screen.Answer(FinanceRecordTexts.VerifyFailed, box => { told = true; box.Close(); });
            // Only the account and the sheet are set here; the dates stay as the dialog opens
            // them.
            Choose(Screen.All(dialog).OfType<ComboBox>().First(), "对账户四");
            Screen.Texts(dialog).Single().Text = sheet;
            Screen.Click(dialog, FinanceRecordTexts.Verify);
            await Screen.Until(() => told);
            // After the failure the system grid holds no rows.
            Assert.Equal(0, Grids(dialog).System.Rows.Count);
        }, () => Screen.Click(page, FinanceRecordTexts.Reconciliation));
    });

    [Fact]
    public void Records_without_the_write_right_offer_no_new_record_edit_or_delete() => Ui.Run(async () =>
    {
        // The menus that grant the right are not loaded: a user whose menus hold no finance entry.
        using var page = await OpenRecordsAsync(menus: false);
        // Without the right the new-record and reconciliation buttons stay disabled.
        Assert.False(Screen.Find<Button>(page, button => button.Text == FinanceRecordTexts.NewRecord)!.Enabled);
        Assert.False(Screen.Find<Button>(page, button => button.Text == FinanceRecordTexts.Reconciliation)!.Enabled);
        var grid = Screen.Field<DataGridView>(page, "_grid");
        // The per-row edit and delete columns are hidden rather than removed.
        Assert.False(grid.Columns["Edit"].Visible);
        Assert.False(grid.Columns["Delete"].Visible);
        // Reading is still allowed: the records are listed without the right.
        Assert.NotEmpty(Records(page));
    });

    [Fact]
    public void A_record_save_the_server_refuses_keeps_the_dialog_open_and_says_why() => Ui.Run(async () =>
    {
        // The record is added first so the page lists it when it loads.
        var id = await AddRecordAsync("将被他人删除", 60);
        using var page = await OpenRecordsAsync();
        // Deleted on the server after the page has loaded, so the page still lists a record the
        // server no longer holds.
        using (var api = await ApiAsync()) await api.DeleteFinanceRecordAsync(id);
        var told = false;
        await Screen.WhileShown(FinanceRecordTexts.EditRecord, async dialog =>
        {
            Screen.Answer(FinanceRecordTexts.SaveFailed, box => { told = true; box.Close(); });
            Screen.Click(dialog, FinanceRecordTexts.Save);
            await Screen.Until(() => told);
            // After the refusal the edit dialog is still visible, so what the user typed is kept.
            Assert.True(dialog.Visible);
        }, () => _ = Screen.Action(page, "Edit", Records(page).FindIndex(row => row.Id == id)));
    });

    private async Task<FinanceRecordsPage> OpenRecordsAsync(bool menus = true)
    {
        var api = await ApiAsync(menus);
        // The page gets the session's user and a navigation callback that does nothing.
        var page = new FinanceRecordsPage(api, (await server.SessionAsync(api)).User, _ => Task.CompletedTask);
        Screen.Host(page);
        // The options the combos list are loaded before the records.
        await page.LoadOptionsAsync();
        await page.LoadDataAsync();
        return page;
    }

    /// <summary>
    /// A missing data source reads as an empty list.
    /// </summary>
    private static List<FinanceRecordRow> Records(FinanceRecordsPage page) => ((IEnumerable<FinanceRecordRow>?)Screen.Field<DataGridView>(page, "_grid").DataSource ?? []).ToList();

    private async Task<long> AddRecordAsync(string remark, decimal amount)
    {
        using var api = await ApiAsync();
        // An expense with the given amount and remark on account 2.
        await api.CreateFinanceRecordAsync(new FinanceRecordInput(amount, "expense", "", remark, "2024-06-01", 3, null, 2, 1, null, ""));
        // The id is found by remark, so Single fails unless each caller uses a remark no other row
        // has.
        return (long)(await ServerRowsAsync("/EffectiveFinanceTransactionsPath", "{\"pageSize\":1000}")).Single(row => (string?)row!["remark"] == remark)!["id"]!;
    }

    /// <summary>
    /// A new account with two records in March 2024, and a bank sheet (CSV) with one of them and a
    /// fee the books lack; no draft is left from before.
    /// </summary>
    private async Task<(long Account, string Sheet)> ReconciliationCaseAsync(string name)
    {
        using var api = await ApiAsync();
        // Any draft left by an earlier test is deleted first, so the dialog does not open with it.
        await api.DeleteFinanceReconciliationDraftAsync();
        await api.CreateFinanceAccountAsync(new FinanceAccountInput(name, "bank", 10000, "", 1));
        // The id is found by name, so each reconciliation test passes a name of its own.
        var account = (await api.GetFinanceAccountsAsync()).Single(row => row.Name == name).Id;
        await api.CreateFinanceRecordAsync(new FinanceRecordInput(500, "income", "", "对账收入", "2024-03-02", 1, 2, account, 1, null, ""));
        await api.CreateFinanceRecordAsync(new FinanceRecordInput(120, "expense", "", "对账支出", "2024-03-05", 3, null, account, 1, null, ""));
        var sheet = Path.Combine(Path.GetTempPath(), $"bank-{Guid.NewGuid():N}.csv");
        // The sheet has a header row and two rows: the 500 income that matches the books, and a
        // fee of 3 that the books lack.
        File.WriteAllText(sheet, "date,remark,amount,type,balance\n2024-03-02,收款,500,income,10500\n2024-03-09,银行手续费,3,expense,10497\n");
        return (account, sheet);
    }

    /// <summary>Fills the criteria (March 2024 of the account, the sheet) and runs the check of the button.</summary>
    private static async Task CheckAsync(Form dialog, long account, string sheet, string button)
    {
        // The account combo's items are matched through a reflected Id property; the boxed long
        // unboxes to a nullable long for the comparison.
        var box = Screen.All(dialog).OfType<ComboBox>().First();
        box.SelectedItem = box.Items.Cast<object>().First(item => (long?)item.GetType().GetProperty("Id")!.GetValue(item) == account);
        var dates = Screen.All(dialog).OfType<DateTimePicker>().ToList();
        dates[0].Value = new DateTime(2024, 3, 1);
        dates[1].Value = new DateTime(2024, 3, 31);
        // The sheet path goes into the dialog's only plain text box.
        Screen.Texts(dialog).Single().Text = sheet;
        // The system grid is taken before the click, and the wait ends once its data source is
        // set.
        var (system, _) = Grids(dialog);
        Screen.Click(dialog, button);
        await Screen.Until(() => system.DataSource is not null);
    }

    private static (DataGridView System, DataGridView Excel) Grids(Form dialog)
    {
        // The system grid comes first in layout order and the sheet grid second.
        var grids = Screen.All(dialog).OfType<DataGridView>().ToList();
        return (grids[0], grids[1]);
    }

    /// <summary>
    /// A missing data source reads as an empty list.
    /// </summary>
    private static List<FinanceReconciliationRecord> Rows(DataGridView grid) => ((IEnumerable<FinanceReconciliationRecord>?)grid.DataSource ?? []).ToList();

    // ---- subjects, standard subjects, units ----

    [Fact]
    public void Subjects_show_as_a_tree_of_parents_and_their_children() => Ui.Run(async () =>
    {
        using var page = await OpenSubjectsAsync();
        // In the tree each parent is directly followed by its children: subject 1 by its level-2
        // child, and subject 301 likewise.
        var rows = Subjects(page);
        Assert.Equal("代理服务费", rows[rows.FindIndex(row => row.Id == 1) + 1].Name);
        Assert.Equal("代理记账服务", rows[rows.FindIndex(row => row.Id == 301) + 1].Name);

        // Folding subject 1 hides its child, subject 2, from the bound rows.
        await Screen.InvokeAsync(page, "ToggleExpansion", rows.Single(row => row.Id == 1));
        Assert.DoesNotContain(Subjects(page), row => row.Id == 2);
    });

    [Fact]
    public void Subjects_create_adds_a_level_2_subject_under_its_parent() => Ui.Run(async () =>
    {
        using var page = await OpenSubjectsAsync();
        // Dialog title and button captions come from baa.dvb and are used as they stand.
        await Screen.WhileShown(baa.dvb.aWn(), async dialog =>
        {
            Screen.Texts(dialog).First().Text = "专利代理费";
            var boxes = Screen.All(dialog).OfType<ComboBox>().ToList();
            // Index 1 of the first combo makes the subject level 2; the third combo chooses its
            // parent.
            boxes[0].SelectedIndex = 1;
            Choose(boxes[2], "主营业务收入");
            await Screen.SaveAsync(dialog, baa.dvb.Ix());
        }, () => Screen.Click(page, baa.dvb.aar()));

        await Screen.Until(() => Subjects(page).Any(row => row.Name == "专利代理费"));
        var added = Subjects(page).Single(row => row.Name == "专利代理费");
        // The new subject must be level 2 under subject 1.
        Assert.Equal((2, 1L), (added.Level, added.ParentId));
    });

    [Fact]
    public void Subjects_edit_renames_the_subject() => Ui.Run(async () =>
    {
        var id = await AddSubjectAsync("待改名科目");
        using var page = await OpenSubjectsAsync();
        // EditSubjectAsync is started but not awaited, for the same reason as the records' Edit
        // action: it ends only after the dialog closes.
        await Screen.WhileShown(baa.dvb.aWN(), async dialog =>
        {
            Screen.Texts(dialog).First().Text = "已改名科目";
            await Screen.SaveAsync(dialog, baa.dvb.Ix());
        }, () => _ = Screen.InvokeAsync(page, "EditSubjectAsync", Subjects(page).Single(row => row.Id == id)));

        await Screen.Until(() => Subjects(page).Single(row => row.Id == id).Name == "已改名科目");
    });

    [Fact]
    public void Subjects_delete_removes_one_subject_after_a_yes() => Ui.Run(async () =>
    {
        var id = await AddSubjectAsync("待删除科目");
        using var page = await OpenSubjectsAsync();
        Screen.Confirm();
        // Confirm is registered before the delete method is invoked and awaited.
        await Screen.InvokeAsync(page, "DeleteSubjectAsync", Subjects(page).Single(row => row.Id == id));

        Assert.DoesNotContain(Subjects(page), row => row.Id == id);
    });

    [Fact]
    public void Subjects_batch_delete_removes_the_ticked_subjects() => Ui.Run(async () =>
    {
        var first = await AddSubjectAsync("批量删除一");
        var second = await AddSubjectAsync("批量删除二");
        using var page = await OpenSubjectsAsync();
        // Both subjects are ticked on the page's grid before the batch delete.
        Tick(page, first, second);
        var told = false;
        // The question is answered Yes by setting its result, and the notice that follows is
        // recorded and closed; the click's wait ends on that notice.
        Screen.Answer(baa.dvb.aWk(), box => box.DialogResult = DialogResult.Yes);
        Screen.Answer(baa.dvb.aWM(), box => { told = true; box.Close(); });
        await Screen.ClickAsync(page, baa.dvb.aaw(), () => told);
        Assert.DoesNotContain(Subjects(page), row => row.Id == first || row.Id == second);

        using var api = await ApiAsync();
        // The ticked subjects must be gone from the server too, not only from the page.
        Assert.DoesNotContain(await api.GetFinanceSubjectsAsync(), row => row.Id == first || row.Id == second);
    });

    [Fact]
    public void Standard_subjects_take_a_new_child_under_a_level_1_subject() => Ui.Run(async () =>
    {
        using var page = await OpenSubjectsAsync();
        await Screen.WhileShown(baa.dvb.aas(), async standard =>
        {
            // The add dialog opens from inside the standard-subjects dialog, so the two WhileShown
            // calls are nested.
            await Screen.WhileShown(baa.dvb.aBH(), async add =>
            {
                Choose(Screen.All(add).OfType<ComboBox>().First(), "管理费用");
                var texts = Screen.Texts(add).ToList();
                texts[0].Text = "660201";
                texts[1].Text = "办公用品";
                await Screen.SaveAsync(add, baa.dvb.WO());
            }, () => Screen.Click(standard, baa.dvb.aWw()));
            // Reads the standard-subjects dialog's single grid, which reloads after the child is
            // added.
            IEnumerable<FinanceStandardSubjectRow> Rows() => (IEnumerable<FinanceStandardSubjectRow>)Screen.All(standard).OfType<DataGridView>().Single().DataSource!;
            await Screen.Until(() => Rows().Any(row => row.Code == "660201"));
            var child = Rows().Single(row => row.Code == "660201");
            // The child gets level 2 under the level-1 subject 6602, whose id is 2.
            Assert.Equal((2, 2L, "6602"), (child.Level, child.ParentId, child.ParentCode));
        }, () => Screen.Click(page, baa.dvb.aas()));
    });

    [Fact]
    public void Standard_subject_mapping_links_the_ticked_subjects() => Ui.Run(async () =>
    {
        var id = await AddSubjectAsync("待映射科目");
        using var api = await ApiAsync();
        // The target standard subject is added under parent 1 with a code of its own, which the
        // mapping dialog takes.
        await api.AddFinanceStandardSubjectChildAsync(new FinanceStandardSubjectInput(1, "600199", "映射目标", baa.dvb.aBi()));
        var target = (await api.GetFinanceStandardSubjectsAsync()).Single(row => row.Code == "600199");
        using var page = await OpenSubjectsAsync();
        // Only the new subject is ticked, so only it gets the mapping.
        Tick(page, id);
        await Screen.WhileShown(baa.dvb.aWs(), async dialog =>
        {
            Screen.Texts(dialog).Single().Text = "600199";
            await Screen.SaveAsync(dialog, baa.dvb.aWv());
        }, () => Screen.Click(page, baa.dvb.aaW()));

        // The mapped subject's StandardSubjectId must become the target's id.
        await Screen.Until(() => Subjects(page).Single(row => row.Id == id).StandardSubjectId == target.Id);
    });

    [Fact]
    public void Units_create_adds_an_accounting_unit() => Ui.Run(async () =>
    {
        using var page = await OpenSubjectsAsync();
        await Screen.WhileShown(baa.dvb.aaT(), async units =>
        {
            await Screen.WhileShown(baa.dvb.aWh(), async input =>
            {
                // The unit's name goes into the input dialog's only plain text box.
                Screen.Texts(input).Single().Text = "华南分公司";
                await Screen.SaveAsync(input, baa.dvb.Ix());
            }, () => Screen.Click(units, baa.dvb.aWy()));
            // The units dialog's grid must list the new name.
            await Screen.Until(() => UnitNames(units).Contains("华南分公司"));
        }, () => Screen.Click(page, baa.dvb.aaT()));
    });

    [Fact]
    public void Units_rename_changes_the_chosen_unit() => Ui.Run(async () =>
    {
        var id = await AddUnitAsync("待改名单位");
        using var page = await OpenSubjectsAsync();
        await Screen.WhileShown(baa.dvb.aaT(), async units =>
        {
            // The unit is made current before the rename button is clicked, since rename acts on
            // the chosen row.
            Pick(units, id);
            await Screen.WhileShown(baa.dvb.aWH(), async input =>
            {
                Screen.Texts(input).Single().Text = "已改名单位";
                await Screen.SaveAsync(input, baa.dvb.Ix());
            }, () => Screen.Click(units, baa.dvb.SJ()));
            await Screen.Until(() => UnitNames(units).Contains("已改名单位"));
        }, () => Screen.Click(page, baa.dvb.aaT()));
    });

    [Fact]
    public void Units_remove_deletes_the_chosen_unit_after_a_yes() => Ui.Run(async () =>
    {
        var id = await AddUnitAsync("待删除单位");
        using var page = await OpenSubjectsAsync();
        await Screen.WhileShown(baa.dvb.aaT(), async units =>
        {
            Pick(units, id);
            // Confirm answers the removal question Yes before the remove click.
            Screen.Confirm();
            Screen.Click(units, baa.dvb.It());
            // The wait ends once the units grid no longer lists the name.
            await Screen.Until(() => !UnitNames(units).Contains("待删除单位"));
        }, () => Screen.Click(page, baa.dvb.aaT()));
    });

    /// <summary>
    /// The page starts with a search that is a hidden text (here its getter's name), so the list is
    /// then asked for once with the search box as it stands, as a user does with the query button.
    /// </summary>
    private async Task<FinanceSubjectsPage> OpenSubjectsAsync()
    {
        var page = new FinanceSubjectsPage(await ApiAsync());
        Screen.Host(page);
        await page.LoadDataAsync();
        // The query click is not awaited here.
        Screen.Click(page, baa.dvb.rN());
        return page;
    }

    /// <summary>
    /// The data source is cast directly, so a page with no data source throws here.
    /// </summary>
    private static List<FinanceSubjectRow> Subjects(FinanceSubjectsPage page) => ((IEnumerable<FinanceSubjectRow>)Screen.Field<DataGridView>(page, "_grid").DataSource!).ToList();

    /// <summary>
    /// Ticks the rows' check boxes. The column is found by its exact name: the grid's name lookup
    /// ignores case, and the hidden names of the check box and expander columns differ only in case.
    /// </summary>
    private static void Tick(FinanceSubjectsPage page, params long[] ids)
    {
        // Rows are matched by their bound subject's id; rows not named are left as they are and
        // are not cleared.
        var grid = Screen.Field<DataGridView>(page, "_grid");
        // Single also fails if two columns have that exact name.
        var check = grid.Columns.Cast<DataGridViewColumn>().Single(column => column.Name == baa.dvb.aax()).Index;
        foreach (DataGridViewRow row in grid.Rows)
            if (ids.Contains(((FinanceSubjectRow)row.DataBoundItem).Id))
                row.Cells[check].Value = true;
    }

    private async Task<long> AddSubjectAsync(string name)
    {
        using var api = await ApiAsync();
        // A level-1 expense subject; the id is read back by the name, which each caller keeps
        // unique.
        await api.CreateFinanceSubjectAsync(new FinanceSubjectInput(name, 1, null, "expense", 0, 0, "", 0));
        return (await api.GetFinanceSubjectsAsync()).Single(row => row.Name == name).Id;
    }

    private async Task<long> AddUnitAsync(string name)
    {
        using var api = await ApiAsync();
        // Saved with 0 as the id; the id is then read back by the name.
        await api.SaveFinanceUnitAsync(0, new FinanceUnitInput(name));
        return (await api.GetFinanceUnitsAsync()).Single(row => row.Name == name).Id;
    }

    private static List<string> UnitNames(Form units)
    {
        var grid = Screen.All(units).OfType<DataGridView>().Single();
        // Reads the first cell's formatted value of each row, with an empty string when there is
        // none.
        return grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].FormattedValue?.ToString() ?? "").ToList();
    }

    private static void Pick(Form units, long id)
    {
        var grid = Screen.All(units).OfType<DataGridView>().Single();
        // Setting the current cell selects the unit's row, which the rename and remove buttons act
        // on.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => ((FinanceUnitRow)row.DataBoundItem).Id == id).Cells[0];
    }

    // ---- accounts ----

    [Fact]
    public void Accounts_list_with_their_count_and_balances() => Ui.Run(async () =>
    {
        using var page = await OpenAccountsAsync();
        var rows = Accounts(page);
        // A stored account must be listed with its code A02 and a balance of 3000.
        Assert.Contains(rows, row => row.Name == "支付宝" && row.Balance == 3000m && row.Code == "A02");
        // The first metric is the row count in N0 format, so a count over 999 would carry a group
        // separator.
        Assert.Equal(rows.Count.ToString("N0"), Screen.Field<Label[]>(page, "_metrics")[0].Text);
    });

    [Fact]
    public void Accounts_create_keeps_the_opening_balance() => Ui.Run(async () =>
    {
        using var page = await OpenAccountsAsync();
        // The dialog title and the page's button caption are the same text.
        await Screen.WhileShown("حساب جدید", async dialog =>
        {
            Screen.Texts(dialog).First().Text = "新建账户";
            // The dialog's single number box is the opening balance.
            Screen.All(dialog).OfType<NumericUpDown>().Single().Value = 8800;
            await Screen.SaveAsync(dialog, AppStrings.Commands.Save);
        }, () => Screen.Click(page, "حساب جدید"));

        await Screen.Until(() => Accounts(page).Any(item => item.Name == "新建账户"));
        var row = Accounts(page).Single(item => item.Name == "新建账户");
        // A new account starts with its current balance equal to its opening balance of 8800, and
        // with status 1.
        Assert.Equal((8800m, 8800m, 1), (row.Balance, row.CurrentBalance, row.Status));
    });

    [Fact]
    public void Accounts_edit_changes_the_account() => Ui.Run(async () =>
    {
        var id = await AddAccountAsync("待修改账户");
        using var page = await OpenAccountsAsync();
        await Screen.WhileShown("ویرایش حساب", async dialog =>
        {
            Screen.Texts(dialog).First().Text = "已修改账户";
            // Unticking the dialog's single check box stores status 0.
            Screen.All(dialog).OfType<CheckBox>().Single().Checked = false;
            await Screen.SaveAsync(dialog, AppStrings.Commands.Save);
        }, () => _ = Screen.Action(page, "Edit", Accounts(page).FindIndex(row => row.Id == id)));

        await Screen.Until(() => Accounts(page).Any(row => row.Id == id && row.Name == "已修改账户" && row.Status == 0));
    });

    [Fact]
    public void Accounts_delete_removes_the_account_after_a_yes() => Ui.Run(async () =>
    {
        var id = await AddAccountAsync("待删除账户");
        using var page = await OpenAccountsAsync();
        Screen.Confirm();
        // Confirm is registered before the Delete action, which is awaited.
        await Screen.Action(page, "Delete", Accounts(page).FindIndex(row => row.Id == id));

        Assert.DoesNotContain(Accounts(page), row => row.Id == id);
    });

    private async Task<FinanceAccountsPage> OpenAccountsAsync()
    {
        var page = new FinanceAccountsPage(await ApiAsync());
        Screen.Host(page);
        await page.LoadDataAsync();
        return page;
    }

    private static List<FinanceAccountRow> Accounts(FinanceAccountsPage page) => ((IEnumerable<FinanceAccountRow>)Screen.Field<DataGridView>(page, "_grid").DataSource!).ToList();

    private async Task<long> AddAccountAsync(string name)
    {
        using var api = await ApiAsync();
        // Opening balance 100, status 1; the id is read back by the unique name.
        await api.CreateFinanceAccountAsync(new FinanceAccountInput(name, "بانک", 100, "", 1));
        return (await api.GetFinanceAccountsAsync()).Single(row => row.Name == name).Id;
    }

    // ---- income/expense summary ----

    [Fact]
    public void Summary_of_a_year_has_a_row_for_every_month() => Ui.Run(async () =>
    {
        using var page = await OpenSummaryAsync(FinanceSummaryPage.CompanyScope);
        var rows = SummaryRows(page);
        // The summary has twelve rows, one for each month of the selected year, labelled
        // year-month.
        Assert.Equal(Enumerable.Range(1, 12).Select(month => $"2025-{month:00}"), rows.Select(row => row.Label));
        // Net is income less expense: 8000 − 1200 = 6800.
        Assert.Equal((8000m, 1200m, 6800m), (rows[0].Income, rows[0].Expense, rows[0].Net));
        // The second month has income but no expense.
        Assert.Equal((5000m, 0m), (rows[1].Income, rows[1].Expense));
        // A month with no records still has a row, with zeros.
        Assert.Equal(0m, rows[11].Income);
    });

    [Fact]
    public void Summary_by_subject_keeps_the_servers_rows() => Ui.Run(async () =>
    {
        // In this mode the rows are labelled by subject, in the order the server returns them.
        using var page = await OpenSummaryAsync("revenues");
        var rows = SummaryRows(page);
        Assert.Equal(["代理服务费", "办公费用"], rows.Select(row => row.Label));
        Assert.Equal(13000m, rows[0].Income);
    });

    [Fact]
    public void Summary_csv_writes_the_months_of_the_year() => Ui.Run(async () =>
    {
        using var page = await OpenSummaryAsync(FinanceSummaryPage.CompanyScope);
        var file = Path.Combine(Path.GetTempPath(), $"summary-{Guid.NewGuid():N}.csv");
        // The save dialog is matched by its form type name, given the path in its DropDown-style
        // combo, and accepted through its AcceptButton.
        Screen.Answer(form => form.GetType().FullName!.Contains("DialogForm"), dialog =>
        {
            Screen.All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            ((Button)dialog.AcceptButton!).PerformClick();
        });
        // The click on the page's download button writes the CSV before the file is read on the
        // next lines.
        Screen.Click(page, "엑셀 다운로드");

        var lines = File.ReadAllLines(file);
        // Thirteen lines: a header and one line per month.
        Assert.Equal(13, lines.Length);
        // Each month's line is its label, then income, expense and net, with no quotes and no
        // thousands separators.
        Assert.Equal("2025-01,8000,1200,6800", lines[1]);
    });

    [Fact]
    public void Summary_print_lays_out_the_year_on_one_page() => Ui.Run(async () =>
    {
        using var page = await OpenSummaryAsync(FinanceSummaryPage.CompanyScope);
        // Preview returns the document's name and its page count from the preview dialog the print
        // button opens.
        var (name, pages) = Preview(() => Screen.Click(page, "인쇄"));

        // The document name starts with this text and the selected year.
        Assert.StartsWith("연간 통계 - 2025", name);
        // The whole year fits on a single page.
        Assert.Equal(1, pages);
    });

    private async Task<FinanceSummaryPage> OpenSummaryAsync(string mode)
    {
        var page = new FinanceSummaryPage(await ApiAsync(), mode);
        Screen.Host(page);
        // The year is chosen before the load, so the load asks for that year.
        Screen.Field<ComboBox>(page, "_year").SelectedItem = 2025;
        await page.LoadDataAsync();
        return page;
    }

    private static List<FinanceSummaryRow> SummaryRows(FinanceSummaryPage page) => ((IEnumerable<FinanceSummaryRow>)Screen.Field<DataGridView>(page, "_grid").DataSource!).ToList();

    // ---- ledger and profit/loss ----

    [Fact]
    public void Ledger_of_a_year_lists_the_subject_tree_by_month() => Ui.Run(async () =>
    {
        using var page = await OpenLedgerAsync(cost: false);
        var income = Screen.Field<DataGridView>(page, "_incomeGrid");
        // The captions come from each row's first cell.
        var captions = income.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value?.ToString()).ToList();
        // EndsWith allows for whatever the tree puts in front of a name; a parent is followed by
        // its child.
        Assert.EndsWith("主营业务收入", captions[0]);
        Assert.EndsWith("代理服务费", captions[1]);
        // The annual grid's first cell is the income total, 13000, in the page's money format.
        Assert.Equal(FinanceReportView.Money(13000m), Screen.Field<DataGridView>(page, "_incomeAnnual").Rows[0].Cells[0].Value);
        // The child's first month column holds 8000 in the page's amount format.
        Assert.Equal(FinanceReportView.Amount(8000m), income.Rows[1].Cells[1].Value);
        var expense = Screen.Field<DataGridView>(page, "_expenseGrid");
        Assert.EndsWith("办公费用", expense.Rows[0].Cells[0].Value?.ToString());
    });

    [Fact]
    public void Profit_and_loss_prints_its_expense_section() => Ui.Run(async () =>
    {
        using var page = await OpenLedgerAsync(cost: true);
        // The profit and loss view lists nothing in its income grid.
        Assert.Equal(0, Screen.Field<DataGridView>(page, "_incomeGrid").Rows.Count);
        // The print button's caption comes from baa.dvb; the expense section fits on one page.
        Assert.Equal(1, Preview(() => Screen.Click(page, baa.dvb.XO())).Pages);
    });

    [Fact]
    public void Ledger_print_starts_each_section_on_a_page_of_its_own() => Ui.Run(async () =>
    {
        using var page = await OpenLedgerAsync(cost: false);
        // Two sections print on two pages.
        Assert.Equal(2, Preview(() => Screen.Click(page, baa.dvb.XO())).Pages);
    });

    [Fact]
    public void Ledger_folding_a_group_hides_its_children_but_not_from_the_total() => Ui.Run(async () =>
    {
        using var page = await OpenLedgerAsync(cost: false);
        var income = Screen.Field<DataGridView>(page, "_incomeGrid");
        // The total is read from the last row before folding.
        var total = income.Rows[income.Rows.Count - 1].Cells[1].Value;
        // The key is the group id 1 joined to the boolean, which becomes the text 1True.
        Screen.Field<HashSet<string>>(page, "_collapsed").Add("1" + true);
        // LoadTable rebuilds the income grid with the group folded.
        await Screen.InvokeAsync(page, "LoadTable", income, true);

        // What is left is the group's own row and the total row.
        Assert.Equal(2, income.Rows.Count);
        // Folding hides the children but leaves the total as it was.
        Assert.Equal(total, income.Rows[1].Cells[1].Value);
    });

    private async Task<FinanceLedgerPage> OpenLedgerAsync(bool cost)
    {
        var page = new FinanceLedgerPage(await ApiAsync(), cost, _ => Task.CompletedTask);
        Screen.Host(page);
        // The index is the current year minus the combo's first year, so the current year is
        // chosen.
        Screen.Field<ComboBox>(page, "_year").SelectedIndex = DateTime.Today.Year - 2025;
        await page.LoadDataAsync();
        return page;
    }

    /// <summary>Opens the print preview with print, and gives the name and page count of the document it shows.</summary>
    private static (string Name, int Pages) Preview(Action print)
    {
        (string, int) shown = default;
        // The preview is matched by its type; its document is counted and the preview closed
        // inside the handler.
        Screen.Answer(form => form is PrintPreviewDialog, preview => { var document = ((PrintPreviewDialog)preview).Document; shown = (document.DocumentName, PrintedPages(document)); preview.Close(); });
        print();
        // If no preview shows while print runs, the result stays the default: a null name and 0
        // pages.
        return shown;
    }

    /// <summary>Lays out the document's pages on a landscape sheet, as a printer would ask for them, and counts them.</summary>
    private static int PrintedPages(PrintDocument document)
    {
        // PrintDocument works in hundredths of an inch, so 1100 by 850 is an 11 by 8.5 inch
        // landscape sheet.
        using var sheet = new Bitmap(1100, 850);
        using var graphics = Graphics.FromImage(sheet);
        // OnBeginPrint and OnPrintPage are protected, so they are called through reflection to run
        // the document's handlers without a printer.
        var invoke = (string name, EventArgs args) => typeof(PrintDocument).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(document, [args]);
        invoke("OnBeginPrint", new PrintEventArgs());
        var pages = 0;
        PrintPageEventArgs page;
        do
        {
            // A fresh event args object is made for each page, since HasMorePages is read from the
            // one the page handler set.
            page = new PrintPageEventArgs(graphics, new Rectangle(36, 36, 1028, 778), new Rectangle(0, 0, 1100, 850), null!);
            invoke("OnPrintPage", page);
            pages++;
        }
        while (page.HasMorePages && pages < 20);
        return pages;
    }

    // ---- finance remarks ----

    [Fact]
    public void Remarks_list_and_search_by_keyword() => Ui.Run(async () =>
    {
        using var page = await OpenRemarksAsync();
        Assert.Contains(Remarks(page), row => row.Remark == "月末统一对账");
        Screen.Field<TextBox>(page, "_keyword").Text = "差旅";
        // The keyword must leave a single remark.
        await Screen.ClickAsync(page, Strings.Query, () => Remarks(page).Count == 1);
        Assert.Equal("差旅需附发票", Remarks(page)[0].Remark);
    });

    [Fact]
    public void Remarks_create_adds_the_trimmed_remark() => Ui.Run(async () =>
    {
        using var page = await OpenRemarksAsync();
        await Screen.WhileShown(Strings.ReasonAddCategory, async dialog =>
        {
            // The remark is typed with spaces around it, and the listed row must hold it without
            // them.
            Screen.Texts(dialog).Single().Text = "  新增备注  ";
            // Index 1 of the type combo stores the second type.
            Screen.All(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
            await Screen.SaveAsync(dialog, Strings.Save);
        }, () => Screen.Click(page, Strings.AddRemark));

        await Screen.Until(() => Remarks(page).Any(row => row.Remark == "新增备注" && row.Type == Strings.AppType2));
    });

    [Fact]
    public void Remarks_edit_changes_the_remark() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        await api.CreateFinanceRemarkAsync(new FinanceRemarkInput("待修改备注", Strings.AppType1));
        using var page = await OpenRemarksAsync();
        // OpenEditAsync is started but not awaited, because it ends only after the dialog closes.
        await Screen.WhileShown(Strings.ReasonEditCategory, async dialog =>
        {
            Screen.Texts(dialog).Single().Text = "已修改备注";
            await Screen.SaveAsync(dialog, Strings.Save);
        }, () => _ = Screen.InvokeAsync(page, "OpenEditAsync", Remarks(page).Single(row => row.Remark == "待修改备注")));

        await Screen.Until(() => Remarks(page).Any(row => row.Remark == "已修改备注"));
    });

    [Fact]
    public void Remarks_delete_removes_the_remark_after_a_yes() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        await api.CreateFinanceRemarkAsync(new FinanceRemarkInput("待删除备注", Strings.AppType1));
        using var page = await OpenRemarksAsync();
        // Confirm is registered before DeleteAsync is invoked and awaited.
        Screen.Confirm();
        await Screen.InvokeAsync(page, "DeleteAsync", Remarks(page).Single(row => row.Remark == "待删除备注"));

        Assert.DoesNotContain(Remarks(page), row => row.Remark == "待删除备注");
    });

    [Fact]
    public void A_blank_remark_is_not_sent() => Ui.Run(async () =>
    {
        using var page = await OpenRemarksAsync();
        // The server's remark count is taken before the dialog opens.
        var count = (await ServerRowsAsync("/EffectiveFinanceRemarksPath", "{\"pageSize\":1000}")).Count;
        var told = false;
        await Screen.WhileShown(Strings.ReasonAddCategory, async dialog =>
        {
            // The notice handler is registered before the save click, inside the body.
            Screen.Answer(Strings.Notice, box => { told = true; box.Close(); });
            Screen.Texts(dialog).Single().Text = "   ";
            Screen.Click(dialog, Strings.Save);
            await Screen.Until(() => told);
        }, () => Screen.Click(page, Strings.AddRemark));

        // The count is unchanged, so nothing was sent for the blank remark.
        Assert.Equal(count, (await ServerRowsAsync("/EffectiveFinanceRemarksPath", "{\"pageSize\":1000}")).Count);
    });

    private async Task<FinanceRemarksPage> OpenRemarksAsync()
    {
        var page = new FinanceRemarksPage(await ApiAsync());
        Screen.Host(page);
        await page.LoadDataAsync();
        return page;
    }

    private static List<FinanceRemarkRow> Remarks(FinanceRemarksPage page) => ((IEnumerable<FinanceRemarkRow>)Screen.Field<DataGridView>(page, "_grid").DataSource!).ToList();

    // ---- helpers ----

    /// <summary>
    /// A ClientApi pointed at the stand-in in the state a sign-in leaves: the session of the REST
    /// helpers and, unless left out, the admin's menus (which let the finance pages write), loaded as
    /// the main window loads them.
    /// </summary>
    private async Task<ClientApi> ApiAsync(bool menus = true)
    {
        var api = server.SignedIn();
        // Leaving the menus unloaded gives the client of a user with no finance rights.
        if (menus)
            await api.GetMenusAsync();
        return api;
    }

    private async Task<JsonArray> ServerRowsAsync(string path, string body)
    {
        using var http = new HttpClient();
        var answer = await (await http.PostAsync(server.Url + path, new StringContent(body, System.Text.Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
        // Returns the reply's data array; the cast throws if data is not an array.
        return (JsonArray)JsonNode.Parse(answer)!["data"]!;
    }

    /// <summary>
    /// Item texts are compared after full-width spaces (U+3000) are trimmed from both ends, so an
    /// indented item such as two full-width spaces followed by a subject name matches the bare
    /// name.
    /// </summary>
    private static void Choose(ComboBox box, string text) => box.SelectedItem = box.Items.Cast<object>().First(item => box.GetItemText(item).Trim('\u3000') == text);

    /// <summary>
    /// Helpers of the pages' tests, which run (through Screen.Run) on the one thread that runs the pages
    /// with its message loop: they show a page, answer the dialogs it opens and reach its parts.
    /// </summary>
    private static class Screen
    {
        /// <summary>Shows the page in a window of its own, as the main window's content area does.</summary>
        public static void Host(Control page)
        {
            var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
            page.Dock = DockStyle.Fill;
            host.Controls.Add(page);
            // Disposing the page also disposes the form it was shown in.
            page.Disposed += (_, _) => host.Dispose();
            host.Show();
        }

        /// <summary>Acts once on the next shown form that matches, as soon as it shows.</summary>
        public static void Answer(Func<Form, bool> match, Action<Form> act)
        {
            // The timer runs on the UI thread, and its ticks also arrive while a modal dialog's
            // message loop runs, so a dialog opened with ShowDialog is still found.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Takes the last visible matching form in OpenForms; until one shows, each tick
                // returns and the timer keeps running.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(item => item.Visible && match(item));
                if (form is null) return;
                // The timer is stopped and disposed before act, so act runs once even if it opens
                // further forms.
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        public static void Answer(string title, Action<Form> act) => Answer(form => form.Text == title, act);

        /// <summary>Answers the next message box Yes (or OK).</summary>
        public static void Confirm() => Answer(form => form.GetType().Name.Contains("MessageBox"), box => box.DialogResult = DialogResult.Yes);

        /// <summary>Opens a modal dialog of that title with open, acts on it while it is shown, then closes it.</summary>
        public static async Task WhileShown(string title, Func<Form, Task> act, Action open)
        {
            // Carries the body's outcome: its completion, or the exception it threw, which the
            // await then rethrows in the test.
            var done = new TaskCompletionSource<bool>();
            Answer(title, form => _ = Within(form));
            async Task Within(Form form)
            {
                // The dialog is closed in finally if it is still open, so a failing body does not
                // leave a modal dialog blocking the test.
                try { await act(form); done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
                finally { if (!form.IsDisposed && form.Visible) form.Close(); }
            }
            // open runs after the answer is registered, so the timer can find the dialog as soon
            // as it shows.
            open();
            await done.Task;
            // A short pause after the body before returning.
            await Task.Delay(100);
        }

        /// <summary>Clicks the dialog's save button and waits until the dialog has closed itself.</summary>
        public static async Task SaveAsync(Form dialog, string text)
        {
            // If the save is refused, the dialog stays open and Until times out.
            Click(dialog, text);
            await Until(() => dialog.IsDisposed || !dialog.Visible);
        }

        public static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text)!.PerformClick();

        public static async Task ClickAsync(Control root, string text, Func<bool> done)
        {
            Click(root, text);
            await Until(done);
        }

        /// <summary>The action of a grid button column (Edit or Delete) on a row of the page's grid.</summary>
        public static Task Action(Control page, string column, int row) =>
            InvokeAsync(page, "HandleActionAsync", new DataGridViewCellEventArgs(Field<DataGridView>(page, "_grid").Columns[column].Index, row));

        public static async Task Until(Func<bool> done)
        {
            // done is checked before each 50 ms pause; once the counted pauses pass 20000 ms, the
            // next check throws, which is after 401 pauses, and the time done itself takes is not
            // counted.
            for (var wait = 0; !done(); wait += 50)
            {
                if (wait > 20000)
                    throw new TimeoutException("the page did not reach the expected state");
                await Task.Delay(50);
            }
        }

        public static async Task InvokeAsync(object target, string method, params object?[] args)
        {
            // Looks up the method by name on the runtime type, public or not, and invokes it; a
            // method that returns a Task is awaited, and any other result is ignored.
            var result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.Invoke(target, args);
            if (result is Task task)
                await task;
        }

        /// <summary>
        /// GetField on the runtime type does not return private fields declared in base classes, so
        /// the field must be declared on the page's own type.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

        /// <summary>
        /// Walks depth-first, yielding each child before its descendants, so a match closer to the
        /// root comes first in layout order.
        /// </summary>
        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

        /// <summary>
        /// Returns the first match in that walk, or null when none matches.
        /// </summary>
        public static T? Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().FirstOrDefault(match);

        /// <summary>The text boxes a user types in (not the ones inside number boxes).</summary>
        public static IEnumerable<TextBox> Texts(Control root) => All(root).OfType<TextBox>().Where(box => box.GetType() == typeof(TextBox));
    }
}
