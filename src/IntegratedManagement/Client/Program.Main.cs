/*
 * Runs the client as a login loop: a login dialog supplies the API and session for the main
 * window, and the loop restarts only if that window sets RequestRelogin.
 */
namespace IntegratedManagement.Client;

static class Program
{
    [STAThread]
    static void Main()
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            ApplicationConfiguration.Initialize();
        }
        else
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        while (true)
        {
            using var loginForm = new LoginForm();
            // Cancelling, or a dialog that leaves either value null, ends the program.
            if (loginForm.ShowDialog() != DialogResult.OK || loginForm.Api is null || loginForm.Session is null)
            {
                break;
            }
            using var mainForm = new MainForm(loginForm.Api, loginForm.Session);
            Application.Run(mainForm);

            if (!mainForm.RequestRelogin)
            {
                break;
            }
        }
    }
}
