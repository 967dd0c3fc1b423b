// Stand-in for the WebView2 control (Microsoft.Web.WebView2), a browser engine that cannot run under
// Mono: its loader library is Windows-only and its control paints through Win32. It renders nothing
// and keeps what it was asked to show: the address or HTML of the last navigation, which it reports
// as started and completed the way the engine does. Only the members that src/ calls are here.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        /// <summary>Null until EnsureCoreWebView2Async has run, as with the engine.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>The address shown; setting it navigates there.</summary>
        public Uri Source
        {
            get => CoreWebView2 is null ? null : new Uri(CoreWebView2.Source);
            set
            {
                EnsureCoreWebView2Async();
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment());
                CoreWebView2.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }

        public void NavigateToString(string html)
        {
            EnsureCoreWebView2Async();
            CoreWebView2.NavigateToString(html);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2ControllerOptions;

    public sealed class CoreWebView2EnvironmentOptions;

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
    }

    public enum CoreWebView2PrintOrientation
    {
        Portrait,
        Landscape
    }

    public sealed class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2(CoreWebView2Environment environment)
    {
        public CoreWebView2Environment Environment { get; } = environment;
        public CoreWebView2Settings Settings { get; } = new();

        /// <summary>The address of the last navigation that was not cancelled.</summary>
        public string Source { get; private set; } = "about:blank";

        /// <summary>The HTML of the last NavigateToString.</summary>
        public string Html { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel)
                Source = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!starting.Cancel));
        }

        public void NavigateToString(string html)
        {
            Html = html;
            Navigate("about:blank");
        }

        public void ShowPrintUI()
        {
        }

        /// <summary>Nothing is rendered, so no PDF can be printed: the answer is false, as for a failed print.</summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings = null) => Task.FromResult(false);
    }
}
