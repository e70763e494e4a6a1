using System.Diagnostics;
using System.Reflection;

namespace ParakendeTakip.Tests
{
    public class ServerProcessTests
    {
        /// <summary>
        /// Starts the built server as the shell's StartServer does (stdin redirected, PERAKENDE_DESKTOP_CONTROL=1, the
        /// working folder as its content root, no address), waits for / as InitializeWebViewAsync does, on the IPv6 loopback that
        /// Windows tries first for localhost and on the IPv4 one, then closes it as OnClosing does.
        /// The exit code the server sets before it stops (73 after a cloud restore, which needs panel approval) is stood for
        /// by the StartupHook below, set before the program's Main: it must come out of app.Run() unchanged.
        /// </summary>
        [Fact]
        public async Task ServerServesThenExitsOnShutdown_KeepingTheExitCodeItSet()
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "002_PerakendeSatis"))) repo = Path.GetDirectoryName(repo)!;
            var configuration = typeof(ServerProcessTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { Path.Combine(repo, "002_PerakendeSatis", "src", "bin", configuration, "net10.0", "PerakendeSatis.dll") },
                WorkingDirectory = Directory.CreateTempSubdirectory("perakende-server-").FullName,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            start.Environment["PERAKENDE_DESKTOP_CONTROL"] = "1";
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            using var server = Process.Start(start)!;
            try
            {
                using var client = LocalHttp.Client("http://[::1]:7047/");
                HttpResponseMessage? page = null;
                for (int i = 0; i < 60 && page == null; i++)
                {
                    try { page = await client.GetAsync("/"); }
                    catch (HttpRequestException) { await Task.Delay(500); }
                }

                // A fresh database: the shell's first page is the cloud-restore start screen.
                Assert.True(page!.IsSuccessStatusCode);
                Assert.Equal("/CloudRestore/Startup", page.RequestMessage!.RequestUri!.AbsolutePath);
                Assert.True((await LocalHttp.Client("http://127.0.0.1:7047/").GetAsync("/")).IsSuccessStatusCode);
                await server.StandardInput.WriteLineAsync("shutdown");
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await server.WaitForExitAsync(timeout.Token);
                Assert.Equal(73, server.ExitCode);
            }
            finally
            {
                if (!server.HasExited) server.Kill(true);
            }
        }
    }
}

/// <summary>Loaded into the server process by DOTNET_STARTUP_HOOKS in the test above; sets the exit code a restore sets.</summary>
internal static class StartupHook
{
    public static void Initialize() => Environment.ExitCode = 73;
}
