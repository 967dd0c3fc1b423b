/*
 * Tests sign-in through LoginForm and ClientApi against the collection's shared server, which
 * refuses the lease step with 403 and a fixed message. NewLoginForm sets the form's private
 * settings and input boxes by reflection. Run then invokes one private async method of the form,
 * and Field reads back the labels and properties that step left.
 */
using System.Reflection;
using System.Windows.Forms;

namespace IntegratedManagement.Client.Tests;

/// <summary>Sign-in through the login window against the stand-in: its own checks, the branding, and the licence check.</summary>
[Collection(StandInCollection.Name)]
public class SignInTests(StandInServer server)
{
    /// <summary>
    /// The exact text the server refuses with; the form shows it unchanged, and ClientApiException
    /// carries it as its Message.
    /// </summary>
    private const string LicenceRefusal = "licence refused: this server does not issue leases";

    [Fact]
    public void Sign_in_stops_at_the_licence_check_and_the_form_shows_the_refusal() => DashUi.Run(async () =>
    {
        using var form = NewLoginForm(server.Url, "admin", "admin123");

        await Run(form, "LoginAsync");

        Assert.Equal(LicenceRefusal, Field<Label>(form, "_error").Text);
        // Neither Api nor Session is set once the licence check fails.
        Assert.Null(form.Api);
        Assert.Null(form.Session);
    });

    [Fact]
    public async Task LoginAsync_runs_the_lease_handshake_before_any_credential_and_fails_with_the_servers_status()
    {
        using var api = new ClientApi(server.Url);

        var refusal = await Assert.ThrowsAsync<ClientApiException>(() => api.LoginAsync("admin", "admin123", false));

        Assert.Equal(403, refusal.StatusCode);
        Assert.Equal(LicenceRefusal, refusal.Message);
        // ConnectionVerified stays false after the refused handshake, so no credential step
        // followed.
        Assert.False(api.ConnectionVerified);
    }

    [Theory]
    [InlineData("ftp://127.0.0.1:1", "admin", "admin123", "請先設定有效的伺服器網址。")]
    [InlineData(null, "admin", "12345", "請輸入 2-20 碼帳號與 6-32 碼密碼。")]
    public void The_form_rejects_a_bad_address_or_a_short_password_before_any_request(string? address, string user, string password, string message) => DashUi.Run(async () =>
    {
        // A refused sign-in would show the licence refusal; the form's own message shows no request went out.
        using var form = NewLoginForm(address ?? server.Url, user, password);

        // "12345" has five characters, so the second row fails the form's own length check, while
        // the first row fails on its ftp address.
        await Run(form, "LoginAsync");

        Assert.Equal(message, Field<Label>(form, "_error").Text);
    });

    [Fact]
    public void The_form_shows_the_company_name_from_the_servers_branding() => DashUi.Run(async () =>
    {
        using var form = NewLoginForm(server.Url, "", "");

        await Run(form, "RefreshServerBrandingAsync");

        Assert.Equal("积木示范科技有限公司", Field<Label>(form, "_companyLabel").Text);
    });

    private static LoginForm NewLoginForm(string address, string user, string password)
    {
        // Turned off before the form is made, so creating its controls does not install a new
        // WinForms synchronization context over the current one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var form = new LoginForm();
        Field<ClientSettings>(form, "_settings").ServerUrl = address;
        Field<TextBox>(form, "_username").Text = user;
        Field<TextBox>(form, "_password").Text = password;
        return form;
    }

    /// <summary>
    /// Calls a private instance method that takes no arguments and returns its Task; a wrong name
    /// fails with a null reference at the null-forgiving step.
    /// </summary>
    private static Task Run(LoginForm form, string method) =>
        (Task)typeof(LoginForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null)!;

    /// <summary>
    /// Reads a private instance field; a wrong name or type fails at once rather than returning a
    /// default.
    /// </summary>
    private static T Field<T>(LoginForm form, string name) =>
        (T)typeof(LoginForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
}
