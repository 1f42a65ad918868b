using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;

namespace UsbEncoderBridgeAPI.Helper
{
    public class HelperFunctions
    {
        /// <summary>
        /// Local API of an ngrok agent that is already running. Tunnels are listed, created and
        /// deleted here.
        /// </summary>
        private const string NgrokApi = "http://127.0.0.1:4040/api/tunnels";

        public static void Initialize(IWebHostEnvironment env)
        {
            HelperFunctionCloudFlared.Initialize(env);
        }

        public static async Task StartNgrokAsync(int port, string authToken, string passcode)
        {
            Console.WriteLine($"🚀 Starting ngrok tunnel on port {port}...");

            var psi = new ProcessStartInfo
            {
                FileName = "ngrok",
                Arguments = $"http {port} --authtoken \"{authToken}\" --log stdout",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = Process.Start(psi);
            // Stderr is read in the background from the start, so the agent never stalls on a full
            // stderr pipe while stdout is read. Its text becomes the exception if stdout ends
            // first.
            var error = process.StandardError.ReadToEndAsync();

            // ---------------------------------------------------------
            // Detect the started tunnel's URL in ngrok's log
            // ---------------------------------------------------------
            string publicUrl = null;
            // Stdout ending (null line) before any tunnel URL appears means ngrok quit. Stderr is
            // then thrown instead of looping forever.
            while (publicUrl == null)
            {
                var line = await process.StandardOutput.ReadLineAsync();
                if (line == null)
                    throw new Exception(await error);

                Console.WriteLine(line);

                var match = Regex.Match(line, @"started tunnel.* url=(\S+)");
                if (match.Success)
                    publicUrl = match.Groups[1].Value;
            }

            // Keep draining ngrok's log, so that it never blocks on a full pipe
            _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

            Console.WriteLine("🌍 ngrok Tunnel URL: " + publicUrl);
            // The server is told only once the tunnel URL is known.
            await HelperFunctionCloudFlared.NotifyServerAsync(publicUrl, passcode);
        }

        /// <summary>
        /// Starts no process. It needs an agent already listening at NgrokApi, and every failure
        /// (no agent included) is only logged, never thrown.
        /// </summary>
        public static async Task StartNgrokWithDeleteAsync(int port, string authToken, string passcode)
        {
            try
            {
                // ---------------------------------------------------------
                // Replace the tunnels of the agent that already runs
                // ---------------------------------------------------------
                using (var http = new HttpClient())
                {
                    var tunnels = await http.GetFromJsonAsync<JsonElement>(NgrokApi);
                    // Every existing tunnel is deleted first, so afterwards the agent serves only
                    // this one. Responses to the deletes are not checked.
                    foreach (var tunnel in tunnels.GetProperty("tunnels").EnumerateArray())
                    {
                        await http.DeleteAsync($"{NgrokApi}/{tunnel.GetProperty("name").GetString()}");
                    }

                    var res = await http.PostAsJsonAsync(NgrokApi, new { addr = port.ToString(), proto = "http", name = "UsbEncoderBridge" });
                    // A refused create throws into the catch below, so the server is not notified.
                    res.EnsureSuccessStatusCode();
                    var created = await res.Content.ReadFromJsonAsync<JsonElement>();
                    string publicUrl = created.GetProperty("public_url").GetString();

                    Console.WriteLine("🌍 ngrok Tunnel URL: " + publicUrl);
                    await HelperFunctionCloudFlared.NotifyServerAsync(publicUrl, passcode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error restarting ngrok tunnel: " + ex.Message);
            }
        }
    }
}
