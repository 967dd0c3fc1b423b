namespace IntegratedManagement.Client;

/// <summary>
/// A shell window that can dim itself while a page keeps dialogs open over it: the backdrop lasts
/// until the last scope ends.
/// </summary>
internal class ClientShellForm : Form
{
    private int _backdrops;

    public IDisposable BeginBackdropScope()
    {
        if (_backdrops++ == 0)
            Opacity = 0.96;
        return new Scope(this);
    }

    private sealed class Scope(ClientShellForm form) : IDisposable
    {
        private ClientShellForm? _form = form;

        public void Dispose()
        {
            if (_form is not null && --_form._backdrops == 0)
                _form.Opacity = 1;
            _form = null;
        }
    }
}

internal static class ControlFeedbackExtensions
{
    /// <summary>Holds the control's layout and painting until the returned scope ends.</summary>
    public static IDisposable SuppressFeedback(this Control control)
    {
        control.SuspendLayout();
        return new Resume(control);
    }

    private sealed class Resume(Control control) : IDisposable
    {
        public void Dispose()
        {
            control.ResumeLayout();
            control.Invalidate();
        }
    }
}
