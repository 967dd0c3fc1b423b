using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The dashboard (DashboardPage, the notice poll of MainForm): its operations of the SQL channel,
/// on the "notifications", "announcements" and "schedules" collections (seed/dashboard.json) and,
/// for the overview, the customers, orders, finance records and receivables; and the document tools.
/// </summary>
public static partial class Routes
{
    static void MapDashboard(WebApplication app, Store store)
    {
        Api.MapOperation("dashboard.overview", Api.DashboardOverview);
        Api.MapOperation("notifications.dashboardList", (s, _) => Api.DashboardNotifications(s));
        Api.MapOperation("notice.navigation", Api.NoticeNavigation);
        Api.MapOperation("notification.complete", Api.CompleteNotification);
        Api.MapOperation("notice.workbenchData", Api.WorkbenchData);
        Api.MapOperation("notice.createAnnouncement", Api.CreateAnnouncement);
        Api.MapOperation("notice.updateAnnouncement", Api.UpdateAnnouncement);
        Api.MapOperation("notice.deleteAnnouncement", (s, args) => Api.RemoveRow(s, "announcements", args));
        Api.MapOperation("notice.createSchedule", Api.CreateSchedule);
        Api.MapOperation("notice.deleteSchedule", (s, args) => Api.RemoveRow(s, "schedules", args));
        app.MapPost("/api/client/document-tools", (JsonObject body) => Api.RunDocumentTool(store, body));
        app.MapGet("/api/client/document-tools/file", (string? path) => Api.DocumentToolFile(store, path));
    }
}
