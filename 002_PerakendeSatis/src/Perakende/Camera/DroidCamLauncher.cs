/*
 * Start looks for an installed DroidCam client in two fixed install folders and checks whether a
 * process with that executable's name is already running. It then either returns a status message
 * or launches the client: hidden and minimized for background use, or in a normal window when
 * configure is true. Install opens the most recently written client setup file from the user's
 * Downloads folder through the shell, or a download web page when no such file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Perakende.Camera;

/// <summary>
/// DroidCam Windows istemcisini başlatır ya da
/// ilk kurulum için resmî kurucuyu indirilen dosyaların en yenisinden açar.
/// </summary>
public static class DroidCamLauncher
{
    public static string Start(bool configure = false)
    {
        // The platform check runs before any path lookup, so on other systems the method throws
        // without touching the file system.
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("DroidCam Windows masaustu uygulamasinda kullanilir.");

        string[] executables =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "DroidCam", "Client", "bin", "64bit", "droidcam.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "DroidCam", "DroidCamApp.exe")
        };
        // The first existing path wins, and the 64-bit client is checked before the 32-bit app;
        // when neither file exists the caller gets an exception with a user-facing message.
        var executable = executables.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("DroidCam kurulu degil. Kamera ayarlarindan kurulum yapin.");

        // The process name is the file name without its extension, for example "droidcam" or
        // "DroidCamApp"; only the count is kept, and each handle is disposed at once.
        var active = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        var alreadyRunning = active.Length > 0;
        foreach (var process in active)
            process.Dispose();

        // With configure true, a new window is opened even when the client is already running.
        if (!configure && alreadyRunning)
            return "DroidCam calisiyor; kamera goruntusu bekleniyor.";

        Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            Arguments = !configure && Path.GetFileName(executable).Equals("droidcam.exe", StringComparison.OrdinalIgnoreCase)
                ? "--minimize-to-tray" : "",
            UseShellExecute = false,
            CreateNoWindow = !configure,
            WindowStyle = configure ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
        })?.Dispose();
        return configure ? "Telefon baglantisini bir kez tanimlayin."
            : "DroidCam arka planda baslatildi.";
    }

    public static void Install()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Matches are ordered by last write time in UTC, so the newest download wins; setup is
        // null when the folder is missing or holds no matching file.
        var setup = Directory.Exists(downloads)
            ? Directory.EnumerateFiles(downloads, "DroidCam.Client.*.exe").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        // Shell execution is what lets a web address open in the default browser, while a found
        // setup file runs directly.
        Process.Start(new ProcessStartInfo { FileName = setup ?? "https://droidcam.app/windows/", UseShellExecute = true });
    }
}
