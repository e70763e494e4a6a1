/*
 * Connects a page hosted in WebView2 to the desktop camera features. Camera permission requests
 * and JSON web messages are handled only when their source has the same scheme, host and port as
 * targetUrl, and also one of three path prefixes unless that host is localhost. Each accepted
 * message names a command: capture opens ServiceCameraWindow, while start, configure and install
 * go to DroidCamLauncher. The outcome is posted back carrying the caller's id, so the page can
 * match each reply to its request.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Perakende.Camera;

public static class ServiceCameraBridge
{
    public static void Attach(CoreWebView2 webView, string targetUrl)
    {
        var trusted = new Uri(targetUrl);
        bool IsTrustedSource(string source) =>
            Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            uri.Scheme == trusted.Scheme && uri.Host == trusted.Host && uri.Port == trusted.Port &&
            (trusted.Host == "localhost" ||
             uri.AbsolutePath.StartsWith("/api/relay/", StringComparison.OrdinalIgnoreCase) ||
             uri.AbsolutePath.StartsWith("/Servis", StringComparison.OrdinalIgnoreCase) ||
             uri.AbsolutePath.StartsWith("/Ayarlar", StringComparison.OrdinalIgnoreCase));
        webView.PermissionRequested += (_, args) =>
        {
            // Other permission kinds and camera requests from untrusted sources are left
            // untouched, so WebView2 applies its default handling.
            if (args.PermissionKind == CoreWebView2PermissionKind.Camera && IsTrustedSource(args.Uri))
                args.State = CoreWebView2PermissionState.Allow;
        };
        webView.WebMessageReceived += async (_, args) =>
        {
            if (!IsTrustedSource(args.Source)) return;
            try
            {
                using var json = JsonDocument.Parse(args.WebMessageAsJson);
                var root = json.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String ||
                    type.GetString() != "perakende-camera")
                    return;
                // Messages of another type, or without a string id and a string command, get no
                // reply at all; malformed JSON is dropped the same way by the outer catch.
                if (!root.TryGetProperty("id", out var requestId) || requestId.ValueKind != JsonValueKind.String ||
                    !root.TryGetProperty("command", out var command) || command.ValueKind != JsonValueKind.String)
                    return;

                var id = requestId.GetString()!;
                var action = command.GetString()!;
                // Each reply carries the request id with ok and message. An
                // InvalidOperationException while posting is dropped so it cannot escape this
                // async void handler.
                void Post(bool ok, string? message)
                {
                    try
                    {
                        webView.PostWebMessageAsJson(JsonSerializer.Serialize(new
                        {
                            type = "perakende-camera-result",
                            id,
                            ok,
                            message
                        }));
                    }
                    catch (InvalidOperationException) { }
                }
                try
                {
                    if (action == "capture")
                    {
                        // A photo window closed without saving yields null, so a cancelled capture
                        // is reported with ok true and a null message.
                        Post(true, await ServiceCameraWindow.CaptureAsync());
                        return;
                    }
                    // An unknown command throws here and, like launcher errors, reaches the page
                    // as ok false with the exception message.
                    var result = action switch
                    {
                        "start" => DroidCamLauncher.Start(),
                        "configure" => DroidCamLauncher.Start(configure: true),
                        "install" => Install(),
                        _ => throw new InvalidOperationException("Gecersiz kamera islemi.")
                    };
                    Post(true, result);
                }
                catch (Exception exception) { Post(false, exception.Message); }
            }
            catch (JsonException) { }
        };
    }

    private static string Install()
    {
        DroidCamLauncher.Install();
        return "DroidCam kurulumu acildi.";
    }
}
