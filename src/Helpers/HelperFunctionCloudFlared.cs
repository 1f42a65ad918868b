using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using UsbEncoderBridgeAPI.Helpers;

namespace UsbEncoderBridgeAPI.Helper
{
    /// <summary>
    /// Starts a cloudflared quick tunnel to the local API and reports its public URL to the remote
    /// server. NotifyServerAsync reads WebHostEnvironment, so Initialize must run first.
    /// </summary>
    public class HelperFunctionCloudFlared
    {
        private static IWebHostEnvironment WebHostEnvironment;
        /// <summary>
        /// This is a relative path, so it resolves against the current working directory rather
        /// than the executable's folder. The existence check, the move and the process start all
        /// use it.
        /// </summary>
        private const string CloudflaredPath = @"Runtime\cloudflared.exe";

        public static void Initialize(IWebHostEnvironment env)
        {
            WebHostEnvironment = env;
        }

        public static async Task StartCloudflaredAsync(int port, string passcode)
        {
            try
            {
                Console.WriteLine("Cloudflared path: " + CloudflaredPath);

                // ---------------------------------------------------------
                // Download cloudflared (if not present)
                // ---------------------------------------------------------
                if (!File.Exists(CloudflaredPath))
                {
                    Console.WriteLine("📦 Downloading Cloudflared...");

                    using (HttpClient client = new HttpClient())
                    {
                        // The timeout is long because the whole executable is fetched in one
                        // request and held in memory.
                        client.Timeout = TimeSpan.FromHours(12);
                        var url =
                            "https://sourceforge.net/projects/cloudflare-tunnel.mirror/files/2025.9.1/cloudflared-windows-amd64.exe/download";

                        // The file is written next to the executable first and then moved into
                        // Runtime. The move overwrites any file already there.
                        var exePath = Path.Combine(AppContext.BaseDirectory,"cloudflared.exe");

                        // Download the exe (buffer everything in memory first)
                        var fileBytes = await client.GetByteArrayAsync(url);
                        await File.WriteAllBytesAsync(exePath, fileBytes);
                        // File.Move does not create the target folder, so Runtime must exist
                        // before the move.
                        Directory.CreateDirectory("Runtime");
                        File.Move(exePath, CloudflaredPath, true);

                        Console.WriteLine("✅ Cloudflared downloaded successfully.");
                    }
                }

                Console.WriteLine($"🚀 Starting Cloudflare Tunnel on port {port}...");

                // ---------------------------------------------------------
                // Configure cloudflared process
                // ---------------------------------------------------------
                var psi = new ProcessStartInfo
                {
                    FileName = CloudflaredPath,
                    Arguments = $"tunnel --url http://localhost:{port} --no-autoupdate",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Process.Start returns null only when no new process was started.
                var process = Process.Start(psi);

                if (process == null)
                {
                    Console.WriteLine("❌ Failed to start Cloudflared process.");
                    return;
                }

                // This stays null if stderr ends before a tunnel URL is printed, for example when
                // cloudflared exits.
                string publicUrl = null;

                // ---------------------------------------------------------
                // Detect Cloudflare-generated HTTPS URL
                // ---------------------------------------------------------
                while (!process.StandardError.EndOfStream)
                {
                    // cloudflared logs to stderr, which is where the URL appears. A null line
                    // means the stream has ended.
                    var line = await process.StandardError.ReadLineAsync();
                    if (line == null) break;

                    Console.WriteLine(line);

                    var match = Regex.Match(
                        line,
                        @"https:\/\/[a-zA-Z0-9\-]+\.trycloudflare\.com"
                    );
                    if (match.Success)
                    {
                        publicUrl = match.Value;
                        break;
                    }
                }

                // Keep draining the tunnel's output, so that it never blocks on a full pipe
                _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
                _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

                // The tunnel process keeps running even when no URL was found.
                if (publicUrl == null)
                {
                    Console.WriteLine("❌ Cloudflare tunnel failed to generate a public URL.");
                    return;
                }

                Console.WriteLine("🌍 Cloudflare Tunnel URL: " + publicUrl);

                // ---------------------------------------------------------
                // Send tunnel URL to remote VPS
                // ---------------------------------------------------------
                await NotifyServerAsync(publicUrl, passcode);
            }
            catch (Exception ex)
            {
                // Download, start and notify failures are only logged, so the caller never sees an
                // exception.
                Console.WriteLine("❌ Error starting Cloudflare Tunnel: " + ex.Message);
            }
        }

        public static async Task NotifyServerAsync(string tunnelUrl, string passcode)
        {
            try
            {
                using (var http = new HttpClient())
                {
                    // The passcode is sent in the query as both code and passcode, and again in
                    // the JSON body.
                    var url = $"{BaseAddress.StandaloneBase(WebHostEnvironment)}/StandaloneAPI/RegisterTunnel/?code={passcode}&passcode={passcode}";

                    var data = new
                    {
                        Url = tunnelUrl,
                        Passcode = passcode
                    };

                    HttpResponseMessage res =
                        await http.PostAsJsonAsync(url, data);

                    // A non-success status is logged, not thrown.
                    if (res.IsSuccessStatusCode)
                        Console.WriteLine("✅ Cloudflare URL sent to VPS.");
                    else
                        Console.WriteLine($"⚠️ VPS rejected URL. Status: {res.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error sending URL to server: " + ex.Message);
            }
        }
    }
}
