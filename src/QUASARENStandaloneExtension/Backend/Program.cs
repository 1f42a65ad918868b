using System.Diagnostics;
using static ProUSB;
using UsbEncoderBridgeAPI.Helper;
using System.Text.Json;

public class Program
{
    static void Main(string[] args)
    {
        // --install only registers and starts the Windows service, then exits without running the
        // API.
        if (args.Contains("--install"))
        {
            StartService();
            return;
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService();

        // Listen on 0.0.0.0 so service can access localhost
        builder.WebHost.UseUrls("http://0.0.0.0:5050");
        builder.Services.AddControllers();
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Error);

        var app = builder.Build();

        HelperFunctions.Initialize(app.Environment);

        app.MapPost("/api/writecard", (ProUSB.WriteCardRequest req) =>
        {
            // Inside this method you can use req.cardId, req.checkIn, req.checkOut, names match exactly plus strict order sent
            // Works if you sent for camel case
            return ProUSB.WriteGuestCard(req.cardId, req.checkIn, req.checkOut);  // refer to the function
        });

        app.MapPost("/api/assignroomtocard", () =>
        {
            return ProUSB.AssignRoomToCard();  // refer to the function
        });

        // Must equal the port in UseUrls. It is used both to free the port and as the tunnel
        // target.
        int port = 5050;

        // Before the server binds, any process that netstat lists on this port is killed so that
        // app.Run can take it.
        var psi = new ProcessStartInfo
        {
            FileName = "netstat.exe",
            Arguments = "-ano",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // Split lines and find the one with the port
            var lines = output.Split('\n').Where(line => line.Contains($":{port} ")).ToList();

            foreach (var line in lines)
            {
                // PID is usually the last column
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // TCP lines have five columns ending in the PID. UDP lines have four and are
                // skipped. A trailing '\r' left by the split is accepted by int.TryParse as white
                // space.
                if (parts.Length >= 5 && int.TryParse(parts.Last(), out int pid))
                {
                    try
                    {
                        Process proc = Process.GetProcessById(pid);
                        Console.WriteLine($"Killing process {proc.ProcessName} (PID {pid}) using port {port}...");
                        proc.Kill();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to kill PID {pid}: {ex.Message}");
                    }
                }
            }
        }

        // ------------------------
        // Load Config.json
        // ------------------------
        string configPath = Path.Combine(AppContext.BaseDirectory, "Runtime", "Config.json");
        // A missing config stops startup with an exception before the server runs.
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException("Config.json not found!");
        }

        string jsonText = File.ReadAllText(configPath);
        var configObj = JsonSerializer.Deserialize<TunnelEntry>(jsonText);

        string authToken = configObj.AuthToken;
        string passcode = configObj.Passcode;

        // Runs only once the server is listening, so the tunnel target is reachable. An empty or
        // missing AuthToken selects cloudflared; otherwise ngrok is used.
        app.Lifetime.ApplicationStarted.Register(async () =>
        {
            try
            {
                if (string.IsNullOrEmpty(authToken))
                    await HelperFunctionCloudFlared.StartCloudflaredAsync(port, passcode);
                else
                    await HelperFunctions.StartNgrokAsync(port, authToken, passcode);
            }
            catch (Exception ex)
            {
                // Only this error message triggers a second ngrok attempt. Every exception is
                // still logged.
                if (ex.Message.Contains("address already in use."))
                {
                    await HelperFunctions.StartNgrokWithDeleteAsync(port, authToken, passcode);
                }
                Console.WriteLine(ex.ToString());
                Console.WriteLine(ex);
            }
        });

        try
        {
            app.Run();
        }
        catch (Exception ex)
        {
            Console.WriteLine("App crashed: " + ex.Message);
            Console.WriteLine(ex.ToString());
            // Keeps the console open so the crash output can be read.
            Console.ReadLine();
        }
    }
    /// <summary>
    /// Runs sc.exe with the given arguments and prints its output. Creating and starting services
    /// needs an elevated process.
    /// </summary>
    internal static void RunSc(string args)
    {

        var psi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            Verb = "runas"  // requires admin;
        };

        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();

            p.WaitForExit();

            Console.WriteLine("SC OUTPUT:");
            Console.WriteLine(output);

            if (!string.IsNullOrWhiteSpace(error))
                Console.WriteLine("SC ERROR:");

            Console.WriteLine(error);
        }
    }

    internal static void StartService()
    {
        // Path to your compiled .exe or DLL
        string exePath = Environment.ProcessPath
                 ?? Process.GetCurrentProcess().MainModule?.FileName
                 ?? Path.Combine(AppContext.BaseDirectory, "UsbEncoderBridge.exe");

        Console.WriteLine("Service executable path: " + exePath);

        // Check if service exists
        var checkPsi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = "query UsbEncoderBridge",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (Process p = Process.Start(checkPsi))
        {
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();

            // sc query prints a STATE line only for a service that exists.
            if (!output.Contains("STATE"))
            {
                Console.WriteLine("Service does not exist. Creating service...");

                // Create/install service
                RunSc($"create UsbEncoderBridge binPath= \"{exePath}\" start= auto");

                // Set service description
                RunSc("description UsbEncoderBridge \"Runs Usb Encoder Bridge API in background\"");

                Console.WriteLine("Service created successfully.");
            }
            else
            {
                Console.WriteLine("Service already exists.");
            }


            // Start service
            RunSc("start UsbEncoderBridge");

            Console.WriteLine("Service started.");
        }
    }
}
