// Stand-in for the AvaloniaWebView packages (WebView, Avalonia.WebView.Desktop, WebViewCore). A
// browser engine is a renderer and is not rebuilt here: this control shows the address it was given
// and runs no script. It has only the members the program calls, so the program and its terminal
// views compile and run; navigation completes at once and scripts complete with no result.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using WebViewCore.Events;

namespace AvaloniaWebView
{
    public class WebView : ContentControl
    {
        private Uri? _url;

        // Like a browser surface, the whole area takes the pointer.
        public WebView() => Background = Brushes.Transparent;

        public event EventHandler<WebViewMessageReceivedEventArgs>? WebMessageReceived;

        public event EventHandler<EventArgs>? NavigationCompleted;

        public Uri? Url
        {
            get => _url;
            set
            {
                _url = value;
                Content = new TextBlock
                {
                    Text = value is null ? "" : "Web view stand-in: " + value,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(8),
                };
                Dispatcher.UIThread.Post(() => NavigationCompleted?.Invoke(this, EventArgs.Empty));
            }
        }

        public Task<string?> ExecuteScriptAsync(string script) => Task.FromResult<string?>(null);
    }
}

namespace WebViewCore.Events
{
    public class WebViewMessageReceivedEventArgs : EventArgs
    {
        public string? Message { get; init; }
    }
}

namespace Avalonia.WebView.Desktop
{
    public static class AppBuilderExtensions
    {
        public static AppBuilder UseDesktopWebView(this AppBuilder builder) => builder;
    }
}
