/*
 * Shows a meeting web page in a WebView2 browser inside a WPF window. On load it creates a browser
 * environment over a profile folder, wires permission, message, navigation, title and popup
 * handlers, and then navigates to the meeting URL. Closing is routed through the page: the first
 * close is cancelled and the page's leave control is clicked. The real close comes once the page
 * posts "meeting-close" or no leave control is found, and the _isClosing flag lets that second
 * Close pass through.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace LanviTro.Chat.Desktop;

public partial class MeetingWindow : Window
{
    private readonly string _url;
    private readonly string _userDataFolder;
    private readonly string _appTitle;
    /// <summary>
    /// Set just before each programmatic Close so that Window_Closing lets it through instead of
    /// cancelling it and running the leave script again.
    /// </summary>
    private bool _isClosing;

    public MeetingWindow(string url, string userDataFolder, string appTitle)
    {
        InitializeComponent();

        _url = url;
        _userDataFolder = userDataFolder;
        _appTitle = appTitle;
        Title = "LanviTro Toplantı";

        Loaded += MeetingWindow_Loaded;
    }

    private async void MeetingWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var profilePath = _userDataFolder;
            // An empty or whitespace folder falls back to a per-user path under
            // LocalApplicationData, ending in LanviTro\ChatDesktop\WebView2.
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                profilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanviTro",
                    "ChatDesktop",
                    "WebView2");
            }

            var environment = await CoreWebView2Environment.CreateAsync(null, profilePath);
            // CoreWebView2 is null until this await completes, so every setting and handler below
            // must come after it.
            await MeetingBrowser.EnsureCoreWebView2Async(environment);
            MeetingBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            MeetingBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MeetingBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            MeetingBrowser.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
            MeetingBrowser.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            MeetingBrowser.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                MeetingLoading.Visibility = Visibility.Collapsed;
                if (!args.IsSuccess)
                {
                    Title = "Toplantı bağlantı hatası";
                }
            };
            MeetingBrowser.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var title = MeetingBrowser.CoreWebView2.DocumentTitle;
                Title = string.IsNullOrWhiteSpace(title) ? "LanviTro Toplantı" : title;
            };
            // Popups are loaded into this same browser, which replaces the meeting page, instead
            // of opening a separate window.
            MeetingBrowser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                MeetingBrowser.CoreWebView2.Navigate(args.Uri);
                args.Handled = true;
            };

            MeetingBrowser.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            // A failure while creating the environment or starting navigation leaves an empty
            // window open with this error box.
            MeetingLoading.Visibility = Visibility.Collapsed;
            MessageBox.Show("Toplantı penceresi açılamadı.\n\n" + ex.Message, _appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CoreWebView2_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Requests from any other origin are left untouched, so WebView2's default handling
        // decides them.
        if (!IsMeetingOrigin(e.Uri))
        {
            return;
        }

        // Only these five kinds are granted; any other kind keeps its default state.
        if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
            e.PermissionKind == CoreWebView2PermissionKind.Camera ||
            e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
            e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
            e.PermissionKind == CoreWebView2PermissionKind.WindowManagement)
        {
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    /// <summary>
    /// Compares scheme, host and port only, ignoring case, so two pages of the same site match but
    /// a different port does not; either URL failing to parse gives false.
    /// </summary>
    private bool IsMeetingOrigin(string? uri)
    {
        return Uri.TryCreate(_url, UriKind.Absolute, out var meeting) &&
               Uri.TryCreate(uri, UriKind.Absolute, out var requested) &&
               Uri.Compare(meeting, requested, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A parse failure, a non-object root or a non-string "type" throws and is swallowed by
            // the empty catch, so malformed messages are ignored.
            using var json = JsonDocument.Parse(e.WebMessageAsJson);
            if (json.RootElement.TryGetProperty("type", out var type) &&
                type.GetString() == "meeting-close")
            {
                _isClosing = true;
                Close();
            }
        }
        catch
        {
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        // If the browser never initialized, the close is not cancelled and goes ahead normally.
        var core = MeetingBrowser.CoreWebView2;
        if (core is null)
        {
            return;
        }

        // Cancel the close and click the page's leave control instead; the window then closes when
        // the page sends "meeting-close". If the page has no [data-leave-meeting] element (an
        // error page, or a popup that replaced the meeting page), the window closes at once.
        e.Cancel = true;
        LeaveMeetingAsync(core).FireAndForget();
    }

    private async Task LeaveMeetingAsync(CoreWebView2 core)
    {
        // The script's result comes back as JSON: "true" only when the control was found and clicked.
        var clicked = await core.ExecuteScriptAsync(
            "(() => { const leave = document.querySelector('[data-leave-meeting]'); leave?.click(); return leave !== null; })()");
        // Any other result, such as "false" or "null", closes the window directly.
        if (clicked != "true")
        {
            _isClosing = true;
            Close();
        }
    }
}

internal static class TaskExtensions
{
    /// <summary>
    /// It is async void so that a synchronous event handler can start the task; exceptions are
    /// swallowed, so a failed leave script leaves the close cancelled and the window open.
    /// </summary>
    public static async void FireAndForget(this Task task)
    {
        try
        {
            await task;
        }
        catch
        {
        }
    }
}
