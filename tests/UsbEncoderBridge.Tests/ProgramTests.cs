using System.Diagnostics;

namespace UsbEncoderBridgeAPI.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Anchored, so the whole registered URL must be an https ngrok-free.app host.
        /// </summary>
        private const string NgrokUrl = @"^https://\w+\.ngrok-free\.app$";

        [Fact]
        public async Task StartTakesItsPortAndServesTheCardRoutes()
        {
            var listening = new TaskCompletionSource();
            // Python holds port 5050 first. With -u its first output line arrives at once and
            // marks it listening.
            using var other = Bridge.Run("python3", "-u -m http.server 5050 --bind 127.0.0.1", "/", _ => listening.TrySetResult());
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
            ProUSBTests.LayCard(ProUSBTests.CardId);
            using var bridge = new Bridge();

            bridge.Start();

            // The program must end whatever holds port 5050 before serving, and Python exiting
            // shows it did.
            Assert.True(other.WaitForExit(5000));
            await Bridge.ServingAsync();
            var killing = $"Killing process python3 (PID {other.Id}) using port 5050...";
            Assert.Contains(killing, await bridge.OutputAsync(killing));
            Assert.Equal(ProUSBTests.CardId, await Bridge.PostAsync("/api/assignroomtocard"));
            var checkOut = DateTime.Now.AddDays(3);
            // Dates go in the sortable "s" format. "0" is the success code as text.
            Assert.Equal("0", await Bridge.PostAsync("/api/writecard",
                $"{{\"cardId\": \"{ProUSBTests.CardId}\", \"checkIn\": \"{DateTime.Now:s}\", \"checkOut\": \"{checkOut:s}\"}}"));
            Assert.Contains(checkOut.ToString("yyMMddHHmm"), File.ReadAllText(ProUSBTests.CardFile));
        }

        [Fact]
        public async Task StartRegistersItsNgrokTunnelWithTheServer()
        {
            await using var server = new Server();
            using var bridge = new Bridge(passcode: "desk-7");

            bridge.Start();

            var registration = await server.NextAsync();
            Assert.Matches(NgrokUrl, registration.Url);
            Assert.Equal("desk-7", registration.Passcode);
        }

        [Fact]
        public async Task StartWhileAnAgentRunsReplacesItsTunnels()
        {
            await using var server = new Server();
            var started = new TaskCompletionSource<string>();
            // An agent already running with its own tunnel. Its first output line is kept to
            // compare against the new URL.
            using var agent = Bridge.Run("ngrok", "http 5050 --authtoken x --log stdout", "/", line => started.TrySetResult(line));
            try
            {
                var firstTunnel = await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
                using var bridge = new Bridge();

                bridge.Start();

                var registration = await server.NextAsync();
                Assert.Matches(NgrokUrl, registration.Url);
                Assert.DoesNotContain(registration.Url, firstTunnel);
                using var http = new HttpClient();
                var tunnels = await http.GetStringAsync("http://127.0.0.1:4040/api/tunnels");
                // Tunnels started from the agent's command line are listed as command_line. Their
                // absence shows the old tunnel was deleted.
                Assert.DoesNotContain("command_line", tunnels);
                Assert.Contains(registration.Url, tunnels);
            }
            finally
            {
                // Killed even on failure, so later tests find port 4040 free.
                agent.Kill();
            }
        }

        [Fact]
        public async Task StartWithoutAuthTokenRegistersACloudflareTunnelInstead()
        {
            await using var server = new Server();
            // An empty AuthToken makes the program use cloudflared and not ngrok.
            using var bridge = new Bridge(authToken: "", passcode: "desk-9");
            // The link resolves to stubs/cloudflared, five folders above the test output folder.
            File.CreateSymbolicLink(Path.Combine(bridge.ContentRoot, @"Runtime\cloudflared.exe"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/cloudflared")));

            bridge.Start();

            var registration = await server.NextAsync();
            Assert.Matches(@"^https://[\w-]+\.trycloudflare\.com$", registration.Url);
            Assert.Equal("desk-9", registration.Passcode);
            // Waiting for the final message makes sure all output is in before checking ngrok
            // never started.
            Assert.DoesNotContain("Starting ngrok", await bridge.OutputAsync("URL sent to VPS."));
        }

        [Fact]
        public async Task InstallCreatesAndStartsTheServiceOnce()
        {
            using var bridge = new Bridge();
            var service = Path.Combine(bridge.ContentRoot, "UsbEncoderBridge");
            // Service records are read below this folder: one subfolder per service, holding pid,
            // binPath and description.
            Environment.SetEnvironmentVariable("SC_SERVICES", bridge.ContentRoot);

            Assert.True(bridge.Start("--install").WaitForExit(30000));

            // The service keeps running after the installer exits, and its pid is taken from the
            // record.
            using var running = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(service, "pid"))));
            try
            {
                var installed = await bridge.OutputAsync("Service started.");
                Assert.Contains("Service does not exist. Creating service...", installed);
                Assert.Contains("Service created successfully.", installed);
                Assert.Equal(Bridge.ProgramPath + "\n", File.ReadAllText(Path.Combine(service, "binPath")));
                Assert.Equal("Runs Usb Encoder Bridge API in background\n", File.ReadAllText(Path.Combine(service, "description")));
                Assert.False(running.HasExited);

                Assert.True(bridge.Start("--install").WaitForExit(30000));

                // 1056 is the Windows error for starting a service that already runs, so a second
                // install must not start a duplicate.
                var again = await bridge.OutputAsync("StartService FAILED 1056");
                Assert.Contains("Service already exists.", again);
                Assert.Contains("StartService FAILED 1056", again);
            }
            finally
            {
                running.Kill(entireProcessTree: true);
                // Cleared so later tests do not inherit it.
                Environment.SetEnvironmentVariable("SC_SERVICES", null);
            }
        }
    }
}
