/*
 * Finds the installed DroidCam Windows client and either starts it or opens an installer. Start
 * checks two fixed install paths in order and returns a status message for the caller to show. It
 * does not launch the client again when its process is already running, unless configuration mode
 * is requested. Install prefers the newest matching installer in the user's Downloads folder and
 * otherwise opens the download page through the shell.
 */
using System.IO;
using System.Diagnostics;

namespace Perakende.Camera;

public static class DroidCamLauncher
{
    public static string Start(bool configure = false)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("DroidCam Windows masaustu uygulamasinda kullanilir.");
        var executable = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DroidCam", "Client", "bin", "64bit", "droidcam.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "DroidCam", "DroidCamApp.exe")
            }.FirstOrDefault(File.Exists) ?? throw new InvalidOperationException("DroidCam kurulu degil. Kamera ayarlarindan kurulum yapin.");
        // Processes are matched by the chosen executable's file name without extension, so each
        // install layout is detected by its own process name. The returned Process objects are
        // only counted, then disposed.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        var wasRunning = running.Length > 0;
        foreach (var process in running) process.Dispose();
        // Configure mode always launches the client in a visible window, even if it is already
        // running, so the phone connection can be set up. Normal mode starts it hidden.
        if (!configure && wasRunning) return "DroidCam calisiyor; kamera goruntusu bekleniyor.";
        // Only the 64-bit droidcam.exe gets the tray argument; DroidCamApp.exe is started with no
        // arguments.
        Process.Start(new ProcessStartInfo { FileName = executable, WorkingDirectory = Path.GetDirectoryName(executable),
            Arguments = !configure && Path.GetFileName(executable).Equals("droidcam.exe", StringComparison.OrdinalIgnoreCase) ? "--minimize-to-tray" : "",
            UseShellExecute = false, CreateNoWindow = !configure, WindowStyle = configure ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden })?.Dispose();
        return configure ? "Telefon baglantisini bir kez tanimlayin." : "DroidCam arka planda baslatildi.";
    }

    public static void Install()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // If several installers match, the one written most recently wins. No match, or no
        // Downloads folder, gives null, which falls back to the web page below.
        var local = Directory.Exists(downloads) ? Directory.EnumerateFiles(downloads, "DroidCam.Client.*.exe")
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
        Process.Start(new ProcessStartInfo { FileName = local ?? "https://droidcam.app/windows/", UseShellExecute = true });
    }
}
