using System.Diagnostics;

namespace UsbEncoderBridgeAPI.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task StartTakesItsPortAndServesTheCardRoutes()
        {
            var listening = new TaskCompletionSource();
            using var other = Bridge.Run("python3", "-u -m http.server 5050 --bind 127.0.0.1", "/", _ => listening.TrySetResult());
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
            ProUSBTests.LayCard(ProUSBTests.CardId);
            using var bridge = new Bridge();

            bridge.Start();

            Assert.True(other.WaitForExit(5000));
            await Bridge.ServingAsync();
            var killing = $"Killing process python3 (PID {other.Id}) using port 5050...";
            Assert.Contains(killing, await bridge.OutputAsync(killing));
            Assert.Equal(ProUSBTests.CardId, await Bridge.PostAsync("/api/assignroomtocard"));
            var checkOut = DateTime.Now.AddDays(3);
            Assert.Equal("0", await Bridge.PostAsync("/api/writecard",
                $"{{\"cardId\": \"{ProUSBTests.CardId}\", \"checkIn\": \"{DateTime.Now:s}\", \"checkOut\": \"{checkOut:s}\"}}"));
            Assert.Contains(checkOut.ToString("yyMMddHHmm"), File.ReadAllText(ProUSBTests.CardFile));
        }
    }
}
