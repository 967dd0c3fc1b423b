/*
 * Checks both ways ClientApi reaches the StandInServer: the SQL channel behind the menu and ticket
 * reads, and the REST helpers behind the inventory choices. For each way, one test reads data and
 * another turns an error status into a ClientApiException that carries the status code and the
 * server's text. The REST helpers need a signed-in account, which comes from the fixture's
 * SignedIn, and they refuse to send without one.
 */
namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The two transports of ClientApi's core against the stand-in, through methods the pages call:
/// the desktop SQL channel and the REST helpers of the inventory/order family.
/// </summary>
[Collection(StandInCollection.Name)]
public class ClientApiTransportTests(StandInServer server)
{
    [Fact]
    public async Task GetMenusAsync_reads_the_menus_over_the_sql_channel_and_grants_what_they_allow()
    {
        using var api = new ClientApi(server.Url);

        var menus = await api.GetMenusAsync();

        // Only the three paths of interest are kept, so other menus the server holds don't matter,
        // but these three must come back in this order.
        Assert.Equal(["/dashboard", "/users", "/inventory"], menus.Select(menu => menu.Path).Where(path => path is "/dashboard" or "/users" or "/inventory"));
        // The permission checks answer from the menus read just above.
        Assert.True(api.CanWrite("/users"));
        Assert.False(api.CanWrite("/dashboard"));
        Assert.True(api.HasAccess("/dashboard"));
        Assert.True(api.CanApprove("/inventory"));
        Assert.False(api.HasAccess("/nowhere"));
    }

    [Fact]
    public async Task A_sql_channel_error_status_becomes_a_ClientApiException_with_the_servers_message()
    {
        using var api = new ClientApi(server.Url);

        var error = await Assert.ThrowsAsync<ClientApiException>(() => api.GetTicketAsync(999_999));

        Assert.Equal(404, error.StatusCode);
        Assert.Equal("tickets 999999 not found", error.Message);
    }

    [Fact]
    public async Task GetInventoryChoicesAsync_reads_the_data_of_the_rest_envelope()
    {
        using var api = SignedIn();

        var choices = await api.GetInventoryChoicesAsync("sales", "套餐");

        var choice = Assert.Single(choices);
        Assert.Equal(101, choice.Id);
        Assert.Equal(1200m, choice.SalePrice);
    }

    [Fact]
    public async Task A_rest_error_status_becomes_a_ClientApiException_with_the_servers_message()
    {
        using var api = SignedIn();

        var error = await Assert.ThrowsAsync<ClientApiException>(() => api.GetInventoryChoicesAsync(""));

        Assert.Equal(400, error.StatusCode);
        Assert.Equal("kind is required", error.Message);
    }

    [Fact]
    public async Task The_rest_helpers_refuse_to_send_before_a_sign_in()
    {
        using var api = new ClientApi(server.Url);
        // CommonData.Account is static, so clearing it takes the sign-in away from every ClientApi
        // in the process, not only this one.
        CommonData.Account = null;

        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetInventoryChoicesAsync("sales"));
    }

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn() => server.SignedIn();
}
