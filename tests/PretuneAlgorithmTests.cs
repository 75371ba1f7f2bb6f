using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>Pretune and KV-versus-frequency algorithms (issue 14). Their own sleeps set how long each run takes.</summary>
    public class PretuneAlgorithmTests
    {
        [Theory]
        [InlineData("C.06.20", null, 0, "Outcome: Pass")]
        [InlineData("C.06.20", -300, 1, "Outcome: Fail")]
        [InlineData("C.06.16", null, 1, "Error: Firmware version needs to be greater or equal to C.06.17")]
        public void UnyOffsetLoopPretuneInternalFirmwareCalPassesOnlyWhenTheFirmwareCalLeavesNoError(string firmware, int? error, int expectedExitCode, string expected)
        {
            var (exitCode, output) = HostRun.Run("416-UnyOffsetLoopPretuneInternalFirmwareCal.json", "UnyOffsetLoopPretuneInternalFirmwareCal", s =>
            {
                s["dut"]["firmware"] = firmware;
                if (error != null)
                    s["dut"]["errorsOn"] = new JsonObject { [":SERV:ADJ:OFFS"] = new JsonArray(error.Value) };
            });
            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expected, output);
        }
    }
}
