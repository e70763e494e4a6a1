/*
 * Opens a WPF window hosting an embedded HTML camera page and returns the photo as a JPEG data
 * URL, or null if the user closes the window. CaptureAsync writes the page to a new temp folder
 * and serves it under a virtual host. It grants camera access only to that host and waits on a
 * TaskCompletionSource. That source is completed by a valid image message from the page or by the
 * window closing. The finally block closes the window if it is still open and deletes the temp
 * folder.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Perakende.Camera;

public static class ServiceCameraWindow
{
    /// <summary>
    /// The page opens the stored camera and falls back to the default camera if that fails for any
    /// reason other than denied permission. With no stored choice, it switches to a device labelled
    /// DroidCam. A generation counter stops streams from superseded open calls. Shooting scales the
    /// frame so its longer side is at most 1280 pixels, so 1920x1080 becomes 1280x720. It then
    /// encodes at JPEG quality 0.85, 0.70, 0.55, 0.40 and 0.25 until the data URL fits the length
    /// limit. checkOutput rejects a frame if all 16x12 samples are the same dark-free green.
    /// </summary>
    const string Html = """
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
        // Either a valid image or the window closing completes this source. TrySetResult makes
        // whichever comes second a no-op.
        var completion = new TaskCompletionSource<string?>();
        var browser = new WebView2();
        var window = new Window {
            Title = "Servis Fotografi", Width = 760, Height = 720, MinWidth = 360, MinHeight = 420,
            Content = browser, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The active application window becomes the owner, so CenterOwner places the dialog over
        // it. If no window is active, no owner is set.
        if (Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) is { } parent) window.Owner = parent;
        // Each call gets its own GUID-named folder, so concurrent captures neither share nor
        // delete each other's page.
        var directory = Path.Combine(Path.GetTempPath(), "PerakendeCamera", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "index.html"), Html);
        // Closing the window at any time disposes the browser and ends the await with null, unless
        // an image already completed it.
        window.Closed += (_, _) => { browser.Dispose(); completion.TrySetResult(null); };
        window.Show();
        try
        {
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.SetVirtualHostNameToFolderMapping("perakende-camera.local", directory, CoreWebView2HostResourceAccessKind.Allow);
            browser.CoreWebView2.PermissionRequested += (_, args) => { if (args.PermissionKind == CoreWebView2PermissionKind.Camera && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Host == "perakende-camera.local") args.State = CoreWebView2PermissionState.Allow; };
            browser.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                // The source must be the mapped page, so messages from other pages are ignored.
                if (!args.Source.StartsWith("https://perakende-camera.local/", StringComparison.Ordinal)) return;
                try
                {
                    using var json = System.Text.Json.JsonDocument.Parse(args.WebMessageAsJson);
                    if (!json.RootElement.TryGetProperty("image", out var imageElement) || imageElement.ValueKind != System.Text.Json.JsonValueKind.String) return;
                    var image = imageElement.GetString();
                    // The prefix and length limit repeat the page's own checks. A message that
                    // fails them is ignored and the window stays open.
                    if (image?.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) != true || image.Length > 1_398_000) return;
                    // The result is set before Close, so the TrySetResult(null) in the Closed
                    // handler has no effect.
                    completion.TrySetResult(image); window.Close();
                }
                catch (System.Text.Json.JsonException) { }
            };
            browser.CoreWebView2.Navigate("https://perakende-camera.local/index.html");
            return await completion.Task;
        }
        finally
        {
            // After an image or a user close, the window is already hidden. This closes it only
            // when setup or navigation throws.
            if (window.IsVisible) window.Close();
            // Locked files or missing permissions leave the temp folder behind instead of failing
            // the capture.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
