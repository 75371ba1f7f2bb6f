/*
 * Checks behaviour of the host that does not belong to any one algorithm: listing the algorithms
 * with their groups, refusing a bad flag value before any run, the message for a missing DUT, a
 * channel flag that moves the power sensor reads to channel B, and a write error after commit that
 * turns a pass into a fail.
 */
using System.IO;
using System.Text.Json.Nodes;
using Host;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ListPrintsEachAlgorithmWithItsGroup()
        {
            StringWriter output = new StringWriter();
            // List writes to the given writer and returns 0. Each pattern matches number, name,
            // class name and group separated by any whitespace.
            Assert.Equal(0, TestExecutive.List(output));
            Assert.Matches(@"113\s+Power Flatness\s+PowerFlatness\s+PSG Alignments", output.ToString());
            Assert.Matches(@"115\s+User Clamp Adjustment\s+UserClamp\s+PSG Alignments", output.ToString());
        }

        [Fact]
        public void UnknownFlagValueIsRefusedBeforeAnythingRuns()
        {
            // The flag's allowed values are A and B. A refused value ends the run with exit code 1
            // before any outcome line is printed.
            var (exitCode, output) = HostRun.Run("115-UserClamp.json", "UserClamp", s => s["flags"] = new JsonObject { ["MM Channel"] = "C" });
            Assert.Equal(1, exitCode);
            Assert.Contains("Flag \"MM Channel\" = \"C\" refused: allowed values are A, B", output);
            Assert.DoesNotContain("Outcome", output);
        }

        [Fact]
        public void MissingDutFailsWithTheServicesOwnMessage()
        {
            // Removing the dut object leaves the sub-module lookup for IPsgAdjustment with no
            // match. The error text comes from that service, not from the algorithm.
            var (exitCode, output) = HostRun.Run("115-UserClamp.json", "UserClamp", s => s.AsObject().Remove("dut"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: SubModuleService could not find a match for DUT of type IPsgAdjustment", output);
        }

        [Fact]
        public void ChannelFlagPutsThePowerSensorOnChannelB()
        {
            // The sensor on channel B reads 20 dB higher, beyond the flatness limit.
            var (exitCode, output) = HostRun.Run("113-PowerFlatness.json", "PowerFlatness", s =>
            {
                s["flags"]["LF_PAD Channel"] = "B";
                // Channel B's readings copy channel A's and append one 20 dB reading, so only the
                // flag decides which list is read. The flatness point then comes out at -20.3 dB.
                JsonArray channelB = s["readings"]["LF_PAD.Power_dBm"].DeepClone().AsArray();
                channelB.Add(new JsonObject { ["value"] = 20 });
                s["readings"]["LF_PAD.ChannelB.Power_dBm"] = channelB;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("ATTEN 0DB 1 @ 10 MHz: -20.3 dB [-10, 10] Fail", output);
        }

        [Fact]
        public void WriteErrorMinus313AfterCommitTurnsPassIntoFail()
        {
            // The DUT answers RefreshCals with error -313. The log counts one failed write, and
            // the outcome becomes Fail.
            var (exitCode, output) = HostRun.Run("115-UserClamp.json", "UserClamp", s => s["dut"]["errorsOn"] = new JsonObject { ["RefreshCals"] = new JsonArray(-313) });
            Assert.Equal(1, exitCode);
            Assert.Contains("Memory Corruption happened, failed to write 1 times", output);
            Assert.Contains("Outcome: Fail", output);
        }
    }
}
