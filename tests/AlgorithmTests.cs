/*
 * Runs the PowerFlatness and UserClamp algorithms through HostRun.Run and checks the exit code and
 * the printed lines. Each variant changes one JSON node before the run, and that one change
 * produces a limit failure, an option-dependent timeout or a DUT error.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    public class AlgorithmTests
    {
        [Fact]
        public void PowerFlatnessWritesTheNegatedErrors()
        {
            var (exitCode, output) = HostRun.Run("113-PowerFlatness.json", "PowerFlatness");
            Assert.Equal(0, exitCode);
            Assert.Contains("Outcome: Pass", output);
            Assert.Contains("Cal array ATTEN 0DB 1: -0.3, 0.5, -1.2, 0.4", output);
        }

        [Fact]
        public void PowerFlatnessErrorBeyondLimitFailsAndRestoresTheOriginalArray()
        {
            // A reading of -11 in the table's second row gives an 11 dB error at 1000 MHz, outside
            // [-10, 10]. The run fails and prints no changed cal array.
            var (exitCode, output) = HostRun.Run("113-PowerFlatness.json", "PowerFlatness", s => s["readings"]["LF_PAD.Power_dBm"][2]["table"][1][1] = -11);
            Assert.Equal(1, exitCode);
            Assert.Contains("ATTEN 0DB 1 @ 1000 MHz: 11 dB [-10, 10] Fail", output);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData("520", 40)]
        [InlineData(null, 80)]
        public void UserClampPassesWithTheTimeoutOfItsOptions(string option, int timeout_s)
        {
            // With option 520 the adjustment waits up to 40 s; with an empty options array it
            // waits up to 80 s.
            var (exitCode, output) = HostRun.Run("115-UserClamp.json", "UserClamp", s => s["dut"]["options"] = option == null ? new JsonArray() : new JsonArray(option));
            Assert.Equal(0, exitCode);
            Assert.Contains($"Running User Clamp Adjustment... (up to {timeout_s} s)", output);
        }

        [Fact]
        public void UserClampFailsOnTheDutsError()
        {
            var (exitCode, output) = HostRun.Run("115-UserClamp.json", "UserClamp", s => s["dut"]["errorsOn"] = new JsonObject { ["PerformUserClampAdjustment"] = new JsonArray(-222) });
            Assert.Equal(1, exitCode);
            Assert.Contains("User Clamp Adjustment Failed with Error Number -222", output);
        }
    }
}
