using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.SatisClient;

public partial class SatisClientWindow : Window
{
    private readonly ClientRuntimeSession _session;

    public SatisClientWindow(ClientRuntimeSession session)
    {
        InitializeComponent();
        _session = session;
        DataContext = new
        {
            StatusText = $"{session.CenterName} | {session.RequestCode} | {session.Status} | {session.StartPageUrl}"
        };

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await Browser.EnsureCoreWebView2Async();

        var coreWebView = Browser.CoreWebView2;
        coreWebView.Settings.AreDefaultContextMenusEnabled = false;
        coreWebView.Settings.AreDevToolsEnabled = false;
        coreWebView.Settings.IsStatusBarEnabled = false;
        coreWebView.Settings.IsZoomControlEnabled = false;
        coreWebView.Settings.IsBuiltInErrorPageEnabled = true;

        // The "*" filter with the All context sends every request to the handler. It is registered
        // before Navigate so the first page load is covered too.
        coreWebView.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
        coreWebView.WebResourceRequested += (_, args) =>
        {
            var uri = args.Request.Uri;
            if (!uri.StartsWith("https://client.local/shell/session", StringComparison.OrdinalIgnoreCase))
            {
                // The response is left unset here, so WebView2 continues the request normally.
                return;
            }

            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri))
            {
                return;
            }

            var context = new
            {
                ApprovedRole = _session.ApprovedRole,
                RequestCode = _session.RequestCode,
                CenterName = _session.CenterName,
                CenterBaseUrl = _session.CenterBaseUrl,
                StartPageUrl = _session.StartPageUrl,
                Status = _session.Status,
                TerminalCode = _session.TerminalCode
            };

            // No serializer options are passed, so the JSON property names keep the PascalCase
            // names written above.
            var payload = JsonSerializer.SerializeToUtf8Bytes(context);
            var stream = new MemoryStream(payload);
            args.Response = coreWebView.Environment.CreateWebResourceResponse(
                stream,
                200,
                "OK",
                "Content-Type: application/json; charset=utf-8");
        };

        coreWebView.Navigate(_session.StartPageUrl);
    }
}
