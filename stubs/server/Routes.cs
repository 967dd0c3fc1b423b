namespace StandIn.Server;

/// <summary>
/// Every route ClientApi calls, one line each, on the store's collections. Each area keeps its
/// routes in a part of its own (Routes.Area.cs) and is listed here.
/// </summary>
public static partial class Routes
{
    public static void Map(WebApplication app, Store store)
    {
        MapSession(app, store);
        MapInventory(app, store);
        MapCustomers(app, store);
        MapOrganisation(app, store);
        MapSystemAdmin(app, store);
        MapLogisticsInfo(app, store);
        MapGateway(app, store);
        MapAttendance(app, store);
        MapCustomerPages(app, store);
        MapTickets(app, store);
        MapOrders(app, store);
        MapArchives(app, store);
        MapSalary(app, store);
        MapDashboard(app, store);
        MapExpenses(app, store);
        MapFinanceBooks(app, store);
    }
}
