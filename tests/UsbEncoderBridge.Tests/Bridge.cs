using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbEncoderBridgeAPI.Tests
{
    // The built program, run from the tests' output folder with the Runtime/Config.json that a test gives
    // it, in a content root of its own whose appsettings.json points StandaloneBase at the tests' server
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// The program's executable, copied into the test output folder.
        /// </summary>
        public static readonly string ProgramPath = Path.Combine(AppContext.BaseDirectory, "UsbEncoderBridge");
        /// <summary>
        /// A fresh folder for each Bridge. Dispose deletes it.
        /// </summary>
        public readonly string ContentRoot = Directory.CreateTempSubdirectory("bridge").FullName;
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public Bridge(string authToken = "test-token", string passcode = "front-desk")
        {
            File.WriteAllText(Path.Combine(ContentRoot, "appsettings.json"), "{\"StandaloneBase\": \"http://localhost:5081\"}");
            // Config.json lives in the shared output folder, so each Bridge overwrites the last
            // one's. That is why tests run one at a time. Values go in unescaped, so they must
            // hold no quote or backslash.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Runtime", "Config.json"),
                $"{{\"PcName\": \"TEST\", \"AuthToken\": \"{authToken}\", \"Passcode\": \"{passcode}\"}}");
        }

        // The program's output, once it holds text or after 30 seconds
        public async Task<string> OutputAsync(string text)
        {
            // 300 × 100 ms = 30 s. On timeout it returns what has arrived so far, and the caller's
            // assertion reports the miss.
            for (var tries = 0; tries < 300; tries++)
            {
                // Output is appended on the process's event thread, hence the lock around every
                // read and write.
                lock (output)
                {
                    if (output.ToString().Contains(text))
                        break;
                }
                await Task.Delay(100);
            }
            lock (output) return output.ToString();
        }

        public static Process Run(string fileName, string arguments, string workingDirectory, Action<string> onLine)
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            var p = Process.Start(psi);
            // Data is null once stdout closes, so that last event is dropped.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        public Process Start(string arguments = "")
        {
            process = Run(ProgramPath, arguments, ContentRoot, line => { lock (output) output.AppendLine(line); });
            return process;
        }

        // Waits until the program answers on port 5050
        public static async Task ServingAsync()
        {
            using var http = new HttpClient();
            // Any HTTP answer, error statuses too, counts as serving. Only connection failures
            // retry: 150 × 200 ms ≈ 30 s, then the exception escapes.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    await http.GetAsync("http://localhost:5050/");
                    return;
                }
                catch (HttpRequestException) when (tries < 150)
                {
                    await Task.Delay(200);
                }
            }
        }

        public static async Task<string> PostAsync(string path, string json = "")
        {
            using var http = new HttpClient();
            var res = await http.PostAsync("http://localhost:5050" + path, new StringContent(json, Encoding.UTF8, "application/json"));
            return await res.Content.ReadAsStringAsync();
        }

        public void Dispose()
        {
            // The whole tree is killed, so an ngrok the program started goes too.
            process?.Kill(entireProcessTree: true);
            process?.WaitForExit();
            // Runs after the wait, so no file in the folder is still held by the program.
            Directory.Delete(ContentRoot, true);
        }
    }

    public record Registration(string Url, string Passcode);

    // The tests' own QUASAREN server on port 5081: hands on each tunnel registered with it
    internal sealed class Server : IAsyncDisposable
    {
        /// <summary>
        /// Unbounded, so TryWrite in the handler always succeeds.
        /// </summary>
        private readonly Channel<Registration> registrations = Channel.CreateUnbounded<Registration>();
        private readonly WebApplication app;

        public Server()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            app = builder.Build();
            app.Urls.Add("http://localhost:5081");
            // The passcode comes from the query string and the Registration from the JSON body. If
            // the two differ, a marker replaces it, so one assertion on Passcode checks both.
            app.MapPost("/StandaloneAPI/RegisterTunnel/", (string passcode, Registration registration) =>
                registrations.Writer.TryWrite(registration with { Passcode = passcode == registration.Passcode ? passcode : "(differs from the query's)" }));
            app.StartAsync().Wait();
        }

        public async Task<Registration> NextAsync()
        {
            // Throws TimeoutException when nothing registers within 30 s.
            return await registrations.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
        }

        public ValueTask DisposeAsync()
        {
            return app.DisposeAsync();
        }
    }
}
