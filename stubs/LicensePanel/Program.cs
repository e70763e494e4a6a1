// Licence-panel stand-in (decision 9). The real licence panel cannot be had, so this small server
// answers the panel paths the desktop shell 001 (/api/auth/*) and the server 002
// (/api/cloud-backup/*, /api/cloud-restore/*) call, and ALWAYS refuses: it grants no login, session,
// registration, cloud-backup consent or restore approval, and holds no key. GET / answers, so the
// callers see the panel as reachable.
// Start: dotnet run --project stubs/LicensePanel -- http://127.0.0.1:5080/
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicensePanel;

public static class Program
{
    public static void Main(string[] args)
    {
        var listener = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
        Console.WriteLine("Licence panel stand-in (always refuses) on " + listener.Prefixes.First());
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                try { Answer(context); } catch { context.Response.Abort(); }
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant();
        string message = "Lisans paneli istegi reddetti: " + (path.Length == 0 ? "/" : path);
        (int status, object body) = (context.Request.HttpMethod, path) switch
        {
            ("GET", "") => (200, (object)new { message = "Lisans paneli yerine gecen yerel sunucu; her istegi reddeder." }),
            ("POST", "/api/auth/login" or "/api/auth/validate-session") => (401, new { success = false, errorMessage = message }),
            ("POST", "/api/auth/register") => (403, new { success = false, errorMessage = message }),
            ("POST", "/api/cloud-backup/status" or "/api/cloud-backup/request") =>
                (403, new { success = false, status = "Rejected", enabled = false, userName = "", errorMessage = message }),
            ("POST", "/api/cloud-restore/status" or "/api/cloud-restore/request") =>
                (403, new { success = false, status = "Rejected", requestId = (string?)null, backupSha256 = (string?)null, expiresAt = (DateTime?)null, errorMessage = message }),
            _ => (404, new { success = false, errorMessage = "Bilinmeyen adres: " + path })
        };

        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
