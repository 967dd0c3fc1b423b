namespace IntegratedManagement.Client.Tests;

[Collection("WinForms")]
public class RolePermissionUiTests
{
    [Fact]
    public void Without_the_permission_the_control_is_disabled_and_stays_disabled() => DashUi.Run(() =>
    {
        var button = RolePermissionUi.Apply(new Button(), false);

        Assert.False(button.Enabled);
        // A later enable, such as a row selection or the end of a running action, does not lift it.
        button.Enabled = true;
        Assert.False(button.Enabled);
    });

    [Fact]
    public void With_the_permission_the_control_keeps_the_state_the_page_gave_it() => DashUi.Run(() =>
    {
        var waitingForSelection = RolePermissionUi.Apply(new Button { Enabled = false }, true);
        var ready = RolePermissionUi.Apply(new Button(), true);

        Assert.False(waitingForSelection.Enabled);
        Assert.True(ready.Enabled);
        waitingForSelection.Enabled = true;
        Assert.True(waitingForSelection.Enabled);
    });
}
