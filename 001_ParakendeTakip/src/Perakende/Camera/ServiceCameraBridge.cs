/*
 * Connects a WebView2 page to the camera helpers. Camera permission is granted, and JSON messages
 * are accepted, only from URIs with the same scheme, host and port as targetUrl. On a host other
 * than localhost, the path must also start with /api/relay/, /Servis or /Ayarlar. A message of
 * type "perakende-camera" with string id and command fields is sent to DroidCamLauncher or the
 * capture window. The reply is posted back with the same id so the page can match each reply to
 * its request.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Perakende.Camera;

public static class ServiceCameraBridge
{
    public static void Attach(CoreWebView2 webView, string targetUrl)
    {
        var trusted = new Uri(targetUrl);
        webView.PermissionRequested += (_, args) =>
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.Camera && Trusted(args.Uri))
                args.State = CoreWebView2PermissionState.Allow;
        };
        webView.WebMessageReceived += async (_, args) =>
        {
            // Messages from URIs that fail the origin check are dropped without any reply.
            if (!Trusted(args.Source)) return;
            try
            {
                using var json = JsonDocument.Parse(args.WebMessageAsJson);
                var root = json.RootElement;
                // Messages that are not objects of the expected type, or that lack a string id or
                // command, get no reply, since there is no id to answer to.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String
                    || type.GetString() != "perakende-camera") return;
                if (!root.TryGetProperty("id", out var idElement) || idElement.ValueKind != JsonValueKind.String
                    || !root.TryGetProperty("command", out var commandElement) || commandElement.ValueKind != JsonValueKind.String) return;
                var id = idElement.GetString()!;
                var command = commandElement.GetString()!;
                try
                {
                    // The await makes this handler wait until the capture window returns. The
                    // image is null when the user closes the window without saving.
                    if (command == "capture")
                    {
                        var image = await ServiceCameraWindow.CaptureAsync();
                        Send(new { type = "perakende-camera-result", id, ok = true, image });
                        return;
                    }
                    // Launcher failures, including the exception for an unknown command, are
                    // caught below and reported with ok set to false and the exception message.
                    var message = command switch
                    {
                        "start" => DroidCamLauncher.Start(), "configure" => DroidCamLauncher.Start(true), "install" => Install(),
                        _ => throw new InvalidOperationException("Gecersiz kamera islemi.")
                    };
                    Send(new { type = "perakende-camera-result", id, ok = true, message });
                }
                catch (Exception ex) { Send(new { type = "perakende-camera-result", id, ok = false, message = ex.Message }); }
            }
            catch (JsonException) { }
        };

        void Send(object payload)
        {
            // If posting throws InvalidOperationException, the reply is dropped rather than ending
            // the handler.
            try { webView.PostWebMessageAsJson(JsonSerializer.Serialize(payload)); }
            catch (InvalidOperationException) { }
        }
        bool Trusted(string source)
        {
            return Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == trusted.Scheme && uri.Host == trusted.Host &&
                uri.Port == trusted.Port && (trusted.Host == "localhost" || uri.AbsolutePath.StartsWith("/api/relay/", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.StartsWith("/Servis", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.StartsWith("/Ayarlar", StringComparison.OrdinalIgnoreCase));
        }
    }

    static string Install()
    {
        DroidCamLauncher.Install();
        return "DroidCam kurulumu acildi.";
    }
}
