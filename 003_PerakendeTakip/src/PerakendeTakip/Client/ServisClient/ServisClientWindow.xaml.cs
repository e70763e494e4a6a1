/*
 * Hosts the center's start page in WebView2 and wires ServiceCameraBridge to it, with a status
 * line built from the session.
 */
using System.Text.Json;
using PerakendeTakip.Client.Models;
using Microsoft.Web.WebView2.Core;
using Perakende.Camera;
using System.Windows;

namespace PerakendeTakip.Client.ServisClient;

public partial class ServisClientWindow : Window
{
    private readonly ClientRuntimeSession _session;

    public ServisClientWindow(ClientRuntimeSession session)
    {
        InitializeComponent();
        _session = session;
        DataContext = new
        {
            Status = $"{session.CenterName} | {session.RequestCode} | {session.Status} | {session.StartPageUrl}"
        };
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The bridge is attached after WebView2 is ready and before navigation, so the first page
        // already has camera permission and command handling. Trust is keyed to CenterBaseUrl, not
        // to the start page address.
        await Browser.EnsureCoreWebView2Async();
        ServiceCameraBridge.Attach(Browser.CoreWebView2, _session.CenterBaseUrl);
        Browser.CoreWebView2.Navigate(_session.StartPageUrl);
    }
}
