namespace IntegratedManagement.Client.Tests;

[Collection("WinForms")]
public class MainFormMessagesTests
{
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Runs show, and while its box is up, finds the open window of that title and closes it.
    /// (Mono's message box draws its text itself, so the text is not a control to read.)
    /// </summary>
    private static bool WhileShown(string title, Action show)
    {
        var seen = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title);
            if (box is null) return;
            timer.Stop();
            seen = true;
            box.Close();
        };
        timer.Start();
        show();
        return seen;
    }

    [Fact]
    public void A_warning_is_a_message_box_under_the_callers_title() => DashUi.Run(() =>
    {
        Assert.True(WhileShown("Save failed", () => MainForm.Warn("Save failed", "The server refused.")));
    });

    [Fact]
    public void Dark_shows_a_notice_that_does_not_block_and_closes_on_a_click() => DashUi.Run(() =>
    {
        MainForm.Dark("Users", "Loading failed.");

        var notice = Assert.Single(Application.OpenForms.Cast<Form>(), form => form.Text == "Users");
        Assert.Contains("Loading failed.", All(notice).Select(control => control.Text));
        var body = All(notice).OfType<Label>().Single(label => label.Text == "Loading failed.");
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(body, [EventArgs.Empty]);
        Assert.True(notice.IsDisposed);
    });
}
