/*
 * Shows a separate window hosting WebView2 with an embedded capture page, lets the user pick a
 * camera and take a JPEG photo, and returns the photo as a data URL, or null if the window closes
 * first. The page is written to a fresh temporary folder and served under a virtual host name, so
 * the permission and message checks can rely on that host alone. A TaskCompletionSource joins the
 * two ways a capture ends: the page posting a valid image, or the window closing. The finally
 * block then closes the window if needed and deletes the folder on either path.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace Perakende.Camera;

public static class ServiceCameraWindow
{
    /// <summary>
    /// In the page, open() stops the old stream, requests a new one and stores the chosen device in
    /// localStorage; a generation counter makes a superseded call stop its own stream. Startup
    /// tries the stored device, then the default camera, and with nothing stored switches to an
    /// option matching the script's label regex. Before capture, checkOutput samples a 16x12 copy
    /// and throws only if every pixel has red and blue at most 8 and green from 60 to 140, within 3
    /// of the first pixel. The longest side is capped at 1280, so 1920x1080 becomes 1280x720.
    /// </summary>
    private const string Html = """
<!doctype html><html lang="tr"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<style>body{margin:16px;font:14px Segoe UI;color:#172b32;background:#fff}h2{font-size:20px}select{width:100%;padding:10px;border:1px solid #ccd9df;border-radius:6px;margin:10px 0}#frame{aspect-ratio:4/3;max-height:68vh;background:#172127}video,img{width:100%;height:100%;object-fit:contain}button{padding:10px 18px;border:0;border-radius:6px;background:#107d75;color:white;cursor:pointer}button:disabled{opacity:.5}#actions{display:flex;justify-content:end;gap:8px;margin-top:12px}[hidden]{display:none!important}</style>
<h2>Fotograf Cek</h2><div id="status" role="status">Kamera bekleniyor...</div><select id="devices" aria-label="Kamera"></select>
<div id="frame"><video autoplay playsinline muted></video><img alt="Cekilen fotograf" hidden></div>
<div id="actions"><button id="retake" hidden>Tekrar Cek</button><button id="shoot" disabled>Cek</button><button id="save" hidden>Kaydet</button></div>
<script>
const video=document.querySelector('video'),preview=document.querySelector('img'),devices=document.querySelector('#devices'),status=document.querySelector('#status'),shoot=document.querySelector('#shoot'),save=document.querySelector('#save'),retake=document.querySelector('#retake');let stream,snapshot,generation=0;
async function open(id){const current=++generation;stream?.getTracks().forEach(t=>t.stop());shoot.disabled=true;const next=await navigator.mediaDevices.getUserMedia({audio:false,video:{width:{ideal:1280},height:{ideal:960},...(id?{deviceId:{exact:id}}:{})}});if(current!==generation){next.getTracks().forEach(t=>t.stop());return;}stream=next;video.srcObject=next;await video.play();const selected=next.getVideoTracks()[0].getSettings().deviceId;devices.replaceChildren(...(await navigator.mediaDevices.enumerateDevices()).filter(d=>d.kind==='videoinput').map(d=>new Option(d.label||'Kamera',d.deviceId,false,d.deviceId===selected)));localStorage.setItem('device',selected);shoot.disabled=false;status.textContent='';video.hidden=false;preview.hidden=true;save.hidden=true;retake.hidden=true;shoot.hidden=false;}
function fail(e){status.textContent=e.name==='NotAllowedError'?'Kamera izni verilmedi.':e.message;}
devices.onchange=()=>open(devices.value).catch(fail);
(async()=>{const preferred=localStorage.getItem('device');try{await open(preferred);}catch(e){if(!preferred||e.name==='NotAllowedError')throw e;await open();}if(!preferred){const droid=[...devices.options].find(d=>/droidcam/i.test(d.text));if(droid&&devices.value!==droid.value)await open(droid.value);}})().catch(fail);
function checkOutput(){const c=document.createElement('canvas');c.width=16;c.height=12;const x=c.getContext('2d');x.drawImage(video,0,0,16,12);const p=x.getImageData(0,0,16,12).data;for(let i=0;i<p.length;i+=4){if(p[i]>8||p[i+2]>8||p[i+1]<60||p[i+1]>140||Math.abs(p[i+1]-p[1])>3)return;}throw Error("DroidCam yesil ekran veriyor. PC'de File > Exit ile tamamen kapatip yeniden acin.");}
shoot.onclick=()=>{try{if(!video.videoWidth)throw Error('Goruntu henuz hazir degil.');checkOutput();const c=document.createElement('canvas'),scale=Math.min(1,1280/Math.max(video.videoWidth,video.videoHeight));c.width=Math.round(video.videoWidth*scale);c.height=Math.round(video.videoHeight*scale);c.getContext('2d').drawImage(video,0,0,c.width,c.height);let quality=.85;do{snapshot=c.toDataURL('image/jpeg',quality);quality-=.15;}while(snapshot.length>1398000&&quality>.2);if(snapshot.length>1398000)throw Error('Fotograf boyutu cok buyuk.');preview.src=snapshot;video.hidden=true;preview.hidden=false;shoot.hidden=true;save.hidden=false;retake.hidden=false;}catch(e){fail(e);}};
retake.onclick=()=>{snapshot=null;video.hidden=false;preview.hidden=true;shoot.hidden=false;save.hidden=true;retake.hidden=true;};
save.onclick=()=>{if(snapshot)window.chrome.webview.postMessage({image:snapshot});};
window.addEventListener('pagehide',()=>{generation++;stream?.getTracks().forEach(t=>t.stop());});
</script></html>
""";

    public static async Task<string?> CaptureAsync()
    {
        // Completed with the image from the page or with null from the Closed handler.
        // TrySetResult lets whichever comes first win and turns the other into a no-op.
        var completion = new TaskCompletionSource<string?>();
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        var window = new Window
        {
            Title = "Servis Fotografi",
            Width = 760,
            Height = 720,
            MinWidth = 360,
            MinHeight = 420,
            Content = browser,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The active application window becomes the owner, so CenterOwner centers on it; with no
        // active window, the new window has no owner.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        if (owner is not null)
            window.Owner = owner;
        var hostName = "perakende-camera.local";
        var pageUrl = $"https://{hostName}/index.html";
        // A new GUID-named folder per call keeps concurrent captures from sharing or deleting each
        // other's page file.
        var directory = Path.Combine(Path.GetTempPath(), "PerakendeCamera", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "index.html"), Html);
        // Registered before Show, so closing at any point, even during WebView2 startup, disposes
        // the browser and releases the awaiting caller with null.
        window.Closed += (_, _) => { browser.Dispose(); completion.TrySetResult(null); };
        window.Show();
        try
        {
            await browser.EnsureCoreWebView2Async();
            // DenyCors blocks cross-origin access to the mapped folder, leaving it readable by
            // pages on the virtual host itself.
            browser.CoreWebView2.SetVirtualHostNameToFolderMapping(hostName, directory, CoreWebView2HostResourceAccessKind.DenyCors);
            browser.CoreWebView2.PermissionRequested += (_, args) =>
            {
                // Camera access is granted only to pages on the virtual host, whose only content
                // is the page written above.
                if (args.PermissionKind == CoreWebView2PermissionKind.Camera &&
                    Uri.TryCreate(args.Uri, UriKind.Absolute, out var source) &&
                    source.Host == hostName)
                    args.State = CoreWebView2PermissionState.Allow;
            };
            browser.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                // Messages from any other origin are ignored, for example after the browser has
                // navigated away from the virtual host.
                if (!args.Source.StartsWith($"https://{hostName}/", StringComparison.Ordinal)) return;
                try
                {
                    using var json = JsonDocument.Parse(args.WebMessageAsJson);
                    if (!json.RootElement.TryGetProperty("image", out var image) || image.ValueKind != JsonValueKind.String) return;
                    var value = image.GetString();
                    // The page's quality loop encodes at 0.85, 0.70, 0.55, 0.40 and 0.25 until the
                    // string fits this same 1398000-character limit. Anything longer, or not a
                    // base64 JPEG data URL, is ignored and the window stays open.
                    if (value?.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) != true || value.Length > 1398000) return;
                    // Setting the result before Close means the null result from the Closed
                    // handler is discarded.
                    completion.TrySetResult(value);
                    window.Close();
                }
                catch (JsonException) { }
            };
            browser.CoreWebView2.Navigate(pageUrl);
            return await completion.Task;
        }
        catch (Exception) when (completion.Task.IsCompleted)
        {
            // The window was closed while the browser was still starting, which disposed it.
            return await completion.Task;
        }
        finally
        {
            // Closes the window only if it is still shown, which happens when an exception escapes
            // before a result is set; the Closed handler then disposes the browser.
            if (window.IsVisible) window.Close();
            // Deletion failures from locked or protected files are swallowed, leaving the folder
            // in the temp directory rather than hiding the capture result.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
