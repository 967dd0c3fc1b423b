/*
 * Switches the main content area of MainForm to the page for a route path, after first refreshing
 * menus from the server. A failed refresh shows an error and stops before any form state changes.
 * Otherwise the form records the path and title, highlights the navigation root, disposes the old
 * page and builds a new one by testing the path against catalog and route constants, where legacy
 * and alias paths lead to the same page. The new page is themed and docked before its data loads.
 * Some pages then read record ids from the requested route to open a detail and are handed the
 * detailOpened callback.
 */
namespace IntegratedManagement.Client;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The page type comes from path alone, and requestedRoute carries the query parameters that
    /// pages and the detail-opening steps read. detailOpened reaches the pages that open a detail
    /// and runs after an attendance or leave detail is shown. navigationRootPath, when null, is
    /// derived from path.
    /// </summary>
    private async Task NavigateAsync(
        string path,
        string title,
        string? navigationRootPath = null,
        string? requestedRoute = null,
        Func<Task>? detailOpened = null,
        bool showDetailOpenFailure = true)
    {
        // The refresh runs before any field or control is touched, so on failure the previous
        // page, title and selection stay exactly as they were. The menu list returned here is
        // discarded.
        try
        {
            await _api.GetMenusAsync();
        }
        catch (Exception exception)
        {
            ShowNavigationError("菜单刷新失败", exception.Message);
            return;
        }

        // These fields are set only once the refresh has succeeded.
        _currentPath = path;
        _currentTitle = title;
        // If GetNavigationRootPath also yields null, the current navigation selection is left
        // unchanged.
        navigationRootPath ??= GetNavigationRootPath(path);
        if (navigationRootPath is not null)
        {
            SelectRootPath(navigationRootPath);
        }

        _pageTitle.Text = title;
        // Layout stays suspended from here until the new page has been added, so the panel is not
        // laid out while it is empty.
        _content.SuspendLayout();
        // Controls.Clear only detaches controls and does not dispose them, so every page is
        // disposed here first, whichever page was shown.
        foreach (var previous in _content.Controls.OfType<Control>().ToArray())
        {
            previous.Dispose();
        }
        _content.Controls.Clear();

        // The branches are tested top to bottom and the first match wins. A path that matches none
        // falls back to NativeModulePage.
        Control page;
        if (path == ClientMenuCatalog.ProfilePath)
        {
            // The session's user takes the profile before ApplySessionUser so the header shows the
            // new values, and then the session is reloaded from the server.
            page = new ProfilePage(_api, async profile =>
            {
                await ApplyProfileAsync(profile);
                ApplySessionUser();
                await LoadSessionAsync();
                // Each step of this callback is awaited in order, so the session reload finishes
                // before the profile is applied to _account.
                ProfileEditorDialog.ApplyProfile(_account, profile);
            });
        }
        else if (path is ClientMenuCatalog.DashboardPath or ClientMenuCatalog.LegacyHomePath)
        {
            // The dashboard gets callbacks to open paths and notifications, and
            // ApplyNotificationSnapshot runs when it finishes loading.
            page = new DashboardPage(
                _api,
                _session.User,
                openPath: NavigateFromDashboardAsync,
                openNotification: OpenDashboardTodoAsync,
                finishLoading: ApplyNotificationSnapshot);
        }
        else if (path == ClientMenuCatalog.ServiceArchiveHubPath)
        {
            page = new ServiceArchiveHubPage(_session.Menus, NavigateFromDashboardAsync);
        }
        else if (path is DataRoutes.CustomersLarge or ClientMenuCatalog.LegacyCustomerListPath)
        {
            // The customer scene and type both come from requestedRoute, so one path can open
            // different list views.
            page = new CustomerListPage(_api, ResolveCustomerScene(requestedRoute), ResolveCustomerType(requestedRoute));
        }
        else if (path == ClientMenuCatalog.CustomerContractMonitorPath
            || (path == ClientMenuCatalog.CustomerContractDetailPath && detailOpened is not null))
        {
            page = new CustomerContractMonitorPage(_api);
        }
        else if (path == ClientMenuCatalog.IndustryManagementPath)
        {
            page = new IndustryManagementPage(_api);
        }
        else if (path == ClientMenuCatalog.AiBillingPath)
        {
            page = new AiBillingPage(_api);
        }
        else if (path == ClientMenuCatalog.SystemConfigPath)
        {
            var systemConfig = new SystemConfigPage(_api, true);
            // A branding save starts a session reload that is not awaited, so navigation is not
            // blocked and any failure is not observed here.
            systemConfig.BrandingSaved += (_, _) => _ = LoadSessionAsync();
            page = systemConfig;
        }
        else if (path == ClientMenuCatalog.DepartmentPath)
        {
            page = new DepartmentPage(_api);
        }
        else if (path == ClientMenuCatalog.PositionPath)
        {
            page = new PositionPage(_api);
        }
        else if (path == ClientMenuCatalog.UserManagementPath)
        {
            page = new UserManagementPage(_api, _session.User);
        }
        else if (path == ClientMenuCatalog.RoleManagementPath)
        {
            page = new RoleManagementPage(_api);
        }
        else if (path == ClientMenuCatalog.MenuManagementPath)
        {
            page = new MenuManagementPage(_api);
        }
        else if (path == ClientMenuCatalog.SystemKnowledgePath)
        {
            page = new SystemKnowledgePage(_api, _session.User);
        }
        else if (path == ClientMenuCatalog.SystemAgentPath)
        {
            page = new SystemAgentPage(_api);
        }
        else if (path == ClientMenuCatalog.SystemAiToolsPath)
        {
            page = new SystemAiToolsPage(_api);
        }
        else if (path is ClientMenuCatalog.TicketBusinessPath or DataRoutes.TicketsLarge)
        {
            // requestedRoute is passed through so the page can read its own parameters. The create
            // query is handled after loading, further below.
            page = new TicketManagementPage(_api, requestedRoute, _session.User, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.TicketPublicPoolPath)
        {
            // Both pool pages use TicketBoardPage and differ only in the business route and the
            // label passed in.
            page = new TicketBoardPage(_api, _session.User, BusinessRoutes.Coordinator, "公共池", NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.TicketMyServicePath)
        {
            page = new TicketBoardPage(_api, _session.User, BusinessRoutes.Processing, "专属池", NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.CaseWritingPath)
        {
            page = new CaseWritingPage(_api);
        }
        else if (path == ClientMenuCatalog.ExpiryServicesPath)
        {
            page = new ExpiryServicesPage(_api, _session.User, NavigateFromDashboardAsync);
        }
        else if (path is DataRoutes.ServicesLarge or ClientMenuCatalog.LegacyServicesPath)
        {
            page = new ServiceArchivePage(_api, _session.User, requestedRoute, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.IoArchivePath)
        {
            page = new ArchiveCategoryPage(_api, _session.User);
        }
        else if (path == ClientMenuCatalog.ReportBusinessPath)
        {
            page = new ReportBusinessPage(_api, _session.User, NavigateFromDashboardAsync);
        }
        else if (path is ClientMenuCatalog.ReceivedDocumentPath or ClientMenuCatalog.LegacyReceivedDocumentPath)
        {
            page = new ReceivedDocumentPage(_api, _session.User);
        }
        else if (path == ClientMenuCatalog.InvoiceManagementPath)
        {
            page = new InvoiceManagementPage(_api);
        }
        else if (path == ClientMenuCatalog.FinanceRecordsPath)
        {
            page = new FinanceRecordsPage(_api, _session.User, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.FinanceSubjectsPath)
        {
            page = new FinanceSubjectsPage(_api);
        }
        else if (path == ClientMenuCatalog.FinanceAccountsPath)
        {
            page = new FinanceAccountsPage(_api);
        }
        else if (path == ClientMenuCatalog.FinanceSummaryPath)
        {
            page = new FinanceSummaryPage(_api, FinanceSummaryPage.CompanyScope);
        }
        else if (path == ClientMenuCatalog.FinanceLedgerPath)
        {
            // The boolean selects the view: false here for the ledger, true in the next branch for
            // profit and loss.
            page = new FinanceLedgerPage(_api, false, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.FinanceProfitLossPath)
        {
            page = new FinanceLedgerPage(_api, true, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.SalesSummaryPath)
        {
            page = new SalesSummaryPage(_api, NavigateFromDashboardAsync);
        }
        else if (path == ClientMenuCatalog.FinanceRemarksPath)
        {
            page = new FinanceRemarksPage(_api);
        }
        else if (path is ClientMenuCatalog.ReceivablesPath or ClientMenuCatalog.LegacyReceivablesPath)
        {
            page = new FinanceReceivablesPage(_api, NavigateFromDashboardAsync);
        }
        else if (path is ClientMenuCatalog.PaymentRecordsPath or ClientMenuCatalog.LegacyFundFlowPath)
        {
            page = new PaymentManagementPage(_api);
        }
        else if (path is ClientMenuCatalog.ExpenseRecordsPath or ClientMenuCatalog.LegacyReimbursementPath)
        {
            // Only the accounting view (requests) refreshes notifications; the finance (balance
            // flow: pay, export) and approval (prepaid claims) views built below do not.
            page = new ExpenseRequestsPage(_api, "accounting") { RefreshNotifications = () => LoadSessionAsync(true) };
        }
        else if (path is ClientMenuCatalog.BalancePath or ClientMenuCatalog.LegacyAccountBalancePath)
        {
            page = new ExpenseRequestsPage(_api, "finance");
        }
        else if (path is ClientMenuCatalog.PrepaidPath or ClientMenuCatalog.LegacyPrepayForAccountPath)
        {
            page = new ExpenseRequestsPage(_api, "approval");
        }
        else if (path == ClientMenuCatalog.ExpenseManagementPath)
        {
            page = new ExpenseManagementPage(_api);
        }
        else if (path is ClientMenuCatalog.OrdersPath or ClientMenuCatalog.OrdersShortPath or ClientMenuCatalog.LegacyOrderDetailPath)
        {
            page = new OrderManagementPage(_api, _session.User, requestedRoute, NavigateFromDashboardAsync);
        }
        else if (path is ClientMenuCatalog.SalaryPath or ClientMenuCatalog.SalaryWritePath)
        {
            // The write path differs from the read path only by its suffix, tested ordinally. A
            // match passes WriteMode, and anything else passes null.
            page = new UnifiedSalaryPage(_api, path.EndsWith(DataRoutes.WriteSuffix, StringComparison.Ordinal) ? DataRoutes.WriteMode : null);
        }
        else if (path == ClientMenuCatalog.SalaryConfigPath)
        {
            page = new SalaryConfigPage(_api);
        }
        else if (path is ClientMenuCatalog.PayrollPath or ClientMenuCatalog.PayrollWritePath or ClientMenuCatalog.LegacyPayrollPath)
        {
            // The same suffix test becomes a plain boolean here. The page also gets the session
            // user's id.
            page = new PayrollPage(_api, _session.User.Id, path.EndsWith(DataRoutes.WriteSuffix, StringComparison.Ordinal));
        }
        else if (path is ClientMenuCatalog.InventoryPath or ClientMenuCatalog.InventoryWritePath or ClientMenuCatalog.LegacyAssetInventoryPath or ClientMenuCatalog.LegacyProcurementListPath)
        {
            page = new InventoryPage(
                _api,
                writeMode: path.EndsWith(DataRoutes.WriteSuffix, StringComparison.Ordinal),
                openPath: NavigateFromDashboardAsync)
            { RefreshNotifications = () => LoadSessionAsync(true) };
        }
        else if (path == ClientMenuCatalog.AttendanceManagementPath)
        {
            page = new AttendanceManagementPage(_api);
        }
        else if (path == ClientMenuCatalog.AttendancePath)
        {
            page = new AttendancePage(_api);
        }
        else
        {
            // The fallback shows the requested route when one is given, otherwise the bare path.
            page = new NativeModulePage(title, requestedRoute ?? path);
        }

        // Theme and placeholder centering are applied before the page is docked and added.
        CustomerUiTheme.Apply(page);
        ReferenceUi.CenterSingleLineInputPlaceholders(page);
        page.Dock = DockStyle.Fill;
        _content.Controls.Add(page);
        _content.ResumeLayout();
        // Data loads only after the page is in the panel and layout has resumed. Each type test
        // below is independent, and the loads are awaited one after another.
        if (page is ProfilePage profilePage)
        {
            await profilePage.LoadDataAsync();
        }
        if (page is DashboardPage dashboard)
        {
            await dashboard.LoadDataAsync();
        }
        if (page is InventoryPage inventory)
        {
            await inventory.LoadDataAsync();
        }
        if (page is CustomerListPage customers)
        {
            await customers.LoadDataAsync(detailOpened);
        }
        if (page is CustomerContractMonitorPage contractMonitor)
        {
            await contractMonitor.LoadDataAsync();
            // A missing value (null), zero or a negative id skips opening a customer.
            var customerId = GetRouteLong(requestedRoute, DataRoutes.CustomerIdParameter);
            if (customerId is > 0)
            {
                await contractMonitor.OpenCustomerAsync(customerId.Value, detailOpened);
            }
        }
        if (page is IndustryManagementPage industryManagement)
        {
            await industryManagement.LoadDataAsync();
        }
        if (page is TicketManagementPage tickets)
        {
            await tickets.LoadDataAsync(detailOpened);
            // A pool's create route (TicketPageRoute) opens the page's create.
            if (requestedRoute?.Split('?', 2).ElementAtOrDefault(1) is ClientText.RouteCreateTicket or ClientText.RouteCreateAdjustmentTask)
            {
                await tickets.CreateTicketAsync();
            }
        }
        if (page is CaseWritingPage caseWriting)
        {
            await caseWriting.LoadDataAsync();
        }
        if (page is TicketBoardPage ticketBoard)
        {
            await ticketBoard.LoadDataAsync();
        }
        if (page is ExpiryServicesPage expiryServices)
        {
            await expiryServices.LoadDataAsync();
        }
        if (page is ServiceArchivePage services)
        {
            await services.LoadDataAsync(detailOpened);
        }
        if (page is ArchiveCategoryPage archive)
        {
            await archive.LoadDataAsync();
        }
        if (page is ReportBusinessPage reportBusiness)
        {
            await reportBusiness.LoadDataAsync();
        }
        if (page is ReceivedDocumentPage receivedDocuments)
        {
            await receivedDocuments.LoadDataAsync();
            var incomingInvoiceId = GetRouteLong(requestedRoute, DataRoutes.IncomingInvoiceParameter);
            var documentType = GetRouteText(requestedRoute, DataRoutes.IncomingDocumentTypeParameter);
            var incomingPaymentId = GetRouteLong(requestedRoute, DataRoutes.IncomingPaymentParameter);
            // An incoming invoice needs both a positive id and a non-blank document type, and it
            // takes priority. Only when that check fails is a positive payment id used. The
            // null-forgiving operator is sound because IsNullOrWhiteSpace already excluded null.
            if (incomingInvoiceId is > 0 && !string.IsNullOrWhiteSpace(documentType))
            {
                await receivedDocuments.OpenRecordAsync(incomingInvoiceId.Value, documentType!, detailOpened);
            }
            else if (incomingPaymentId is > 0)
            {
                await receivedDocuments.OpenRecordAsync(incomingPaymentId.Value, detailOpened);
            }
        }
        if (page is InvoiceManagementPage invoices)
        {
            await invoices.LoadDataAsync();
        }
        if (page is FinanceRecordsPage finance)
        {
            // Options load before the records themselves.
            await finance.LoadOptionsAsync();
            await finance.LoadDataAsync();
        }
        if (page is FinanceSubjectsPage financeSubjects)
        {
            await financeSubjects.LoadDataAsync();
        }
        if (page is FinanceAccountsPage financeAccounts)
        {
            await financeAccounts.LoadDataAsync();
        }
        if (page is FinanceSummaryPage financeSummary)
        {
            await financeSummary.LoadDataAsync();
        }
        if (page is FinanceLedgerPage financeLedger)
        {
            await financeLedger.LoadDataAsync();
        }
        if (page is SalesSummaryPage salesSummary)
        {
            await salesSummary.LoadDataAsync();
        }
        if (page is FinanceRemarksPage financeRemarks)
        {
            await financeRemarks.LoadDataAsync();
        }
        if (page is FinanceReceivablesPage receivables)
        {
            await receivables.LoadDataAsync();
        }
        if (page is PaymentManagementPage fundFlow)
        {
            await fundFlow.LoadDataAsync();
            // Payment and expense pages read the same record id parameter, each opening its own
            // record type.
            var paymentId = GetRouteLong(requestedRoute, DataRoutes.RecordIdParameter);
            if (paymentId is > 0)
            {
                await fundFlow.OpenRecordAsync(paymentId.Value, detailOpened);
            }
        }
        if (page is ExpenseRequestsPage reimbursements)
        {
            await reimbursements.LoadDataAsync();
            var expenseId = GetRouteLong(requestedRoute, DataRoutes.RecordIdParameter);
            if (expenseId is > 0)
            {
                await reimbursements.OpenDetailAsync(expenseId.Value, detailOpened);
            }
        }
        if (page is ExpenseManagementPage expenses)
        {
            await expenses.LoadDataAsync();
        }
        if (page is OrderManagementPage orders)
        {
            await orders.LoadDataAsync(detailOpened);
        }
        if (page is AttendancePage attendance)
        {
            await attendance.LoadDataAsync();
        }
        if (page is AttendanceManagementPage attendanceManagement)
        {
            await attendanceManagement.LoadDataAsync();
        }
        // This runs after whichever attendance page has loaded. It shows the detail inline rather
        // than through a page method.
        if (page is AttendancePage || page is AttendanceManagementPage)
        {
            var recordType = GetRouteText(requestedRoute, DataRoutes.RecordTypeParameter);
            // Unlike the other branches, any non-null id matches here, including zero or negative
            // values, as long as the record type is one of the two listed.
            if (recordType is DataRoutes.Attendance or DataRoutes.LeaveRecordType
                && GetRouteLong(requestedRoute, DataRoutes.RecordIdParameter) is long detailId)
            {
                // The field list is fetched by record type and id, then shown as key and value
                // pairs under a title chosen by type.
                var fields = await _api.GetMediaRecordInfoAsync(recordType, detailId);
                InlineRecordDetail.Show(
                    page,
                    recordType == DataRoutes.Attendance ? "考勤记录" : "请假记录",
                    fields.Select(field => (field.Key, field.Value)).ToArray());
                // Here detailOpened is invoked directly, since no page method receives it for this
                // detail.
                if (detailOpened is not null)
                {
                    await detailOpened();
                }
            }
        }
    }

}
