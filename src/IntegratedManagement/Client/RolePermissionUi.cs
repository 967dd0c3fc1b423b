namespace IntegratedManagement.Client;

/// <summary>
/// Gates a page's action controls by a permission. With the permission the control is left as
/// the page made it (a button that starts disabled until a row is selected stays so); without it
/// the control is disabled and stays disabled, whatever enables it later.
/// </summary>
internal static class RolePermissionUi
{
    public static T Apply<T>(T control, bool allowed) where T : Control
    {
        if (allowed) return control;
        control.Enabled = false;
        control.EnabledChanged += (_, _) =>
        {
            if (control.Enabled) control.Enabled = false;
        };
        return control;
    }

    public static T Allow<T>(T control, bool allowed) where T : Control => Apply(control, allowed);
    public static T ApplyButton<T>(T control, bool allowed) where T : Control => Apply(control, allowed);
    public static T ApplyModify<T>(T control, bool allowed) where T : Control => Apply(control, allowed);
    public static T ConfigureDestructive<T>(T control, bool allowed) where T : Control => Apply(control, allowed);
    public static T ApplyActionPolicy<T>(T control, bool allowed) where T : Control => Apply(control, allowed);
}
