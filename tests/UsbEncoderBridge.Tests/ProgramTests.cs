using System.Diagnostics;

namespace UsbEncoderBridgeAPI.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task StartEndsTheProcessOnItsPortAndServesIt()
        {
            var listening = new TaskCompletionSource();
            using var other = Bridge.Run("python3", "-u -m http.server 5050 --bind 127.0.0.1", "/", _ => listening.TrySetResult());
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
            using var bridge = new Bridge();

            await bridge.StartServingAsync();

            Assert.True(other.WaitForExit(5000));
            var killing = $"Killing process python3 (PID {other.Id}) using port 5050...";
            Assert.Contains(killing, await bridge.OutputAsync(killing));
        }
    }
}
