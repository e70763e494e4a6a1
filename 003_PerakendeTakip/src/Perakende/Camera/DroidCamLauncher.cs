/*
 * Finds the installed camera client in one of two Program Files locations, then either reports
 * that it is already running or starts it: hidden for normal use, or in a visible window for phone
 * pairing. Install opens the newest downloaded installer, or the download page when none is found.
 * ServiceCameraBridge calls both methods from web page commands and passes the returned Turkish
 * status text back to the page.
 */
using System.Diagnostics;
using System.IO;

namespace Perakende.Camera;

/// <summary>Kullanıcının kurduğu DroidCam sürecini per-machine resmî kurulum yolundan bulur.</summary>
public static class DroidCamLauncher
{
    public static string Start(bool configure = false)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("DroidCam Windows masaustu uygulamasinda kullanilir.");
        // The 64-bit client path is tried before the x86 path, and FirstOrDefault(File.Exists)
        // takes the first one present. The throw runs only when neither file exists.
        var path = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DroidCam", "Client", "bin", "64bit", "droidcam.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "DroidCam", "DroidCamApp.exe") }.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("DroidCam kurulu degil. Kamera ayarlarindan kurulum yapin.");
        // The process name is the executable name without its extension. The returned Process
        // objects are only counted, so each one is disposed at once.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
        var running = processes.Length > 0;
        foreach (var process in processes) process.Dispose();
        // Configure mode skips this early return and launches another instance even when one is
        // running, so the pairing window always opens.
        if (!configure && running) return "DroidCam calisiyor; kamera goruntusu bekleniyor.";
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = Path.GetDirectoryName(path),
            Arguments = !configure && Path.GetFileName(path).Equals("droidcam.exe", StringComparison.OrdinalIgnoreCase) ? "--minimize-to-tray" : string.Empty,
            UseShellExecute = false,
            CreateNoWindow = !configure,
            WindowStyle = configure ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
        })?.Dispose();
        return configure ? "Telefon baglantisini bir kez tanimlayin." : "DroidCam arka planda baslatildi.";
    }

    public static void Install()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Takes the matching installer with the latest last-write time. A missing Downloads folder
        // or no matching file yields null.
        var installer = Directory.Exists(downloads)
            ? Directory.EnumerateFiles(downloads, "DroidCam.Client.*.exe").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        // UseShellExecute lets the shell either run the installer or open the address in the
        // default browser.
        Process.Start(new ProcessStartInfo { FileName = installer ?? "https://droidcam.app/windows/", UseShellExecute = true });
    }
}
