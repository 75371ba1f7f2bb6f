using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Target IQ, 1/f, IQ boost, IQ power floor and phase coherency on their stations (stubs/stations/180, 240, 555, 560, 599).</summary>
    public class IqAlgorithmTests
    {
        [Fact]
        public void PhaseCoherencyPassesWithEveryPortAbove10dBmBelowAndTheSamplerUnlocked()
        {
            var (exitCode, output) = HostRun.Run("599-PhaseCoherency.json", "PhaseCoherency");
            Assert.Equal(0, exitCode);
            Assert.Contains("Outcome: Pass", output);
            Assert.Contains("Power measured is -6.5 dBm.", output);
            Assert.Contains("Remove the H1G jumper and connect the Station RF cable to \"1 GHz OUT\" (H1G) port [Cont] -> Cont", output);
            Assert.Equal(4, Regex.Matches(output, @"\[Cont\] -> Cont").Count);
        }

        [Fact]
        public void PhaseCoherencyRetriesALowPortWhileTheOperatorSaysYesAndFailsOnNo()
        {
            var (exitCode, output) = HostRun.Run("599-PhaseCoherency.json", "PhaseCoherency", s =>
            {
                s["readings"]["SpecAn.MarkerLevel_dBm"][0]["table"][0][1] = -20;
                s["answers"] = new JsonArray("Cont", "Cont", "Cont", "Yes", "No", "Cont");
            });
            Assert.Equal(1, exitCode);
            Assert.Equal(2, Regex.Matches(output, "Power measured is -20 dBm.").Count);
            Assert.Contains("Would you like to try again? [Yes/No] -> No", output);
            Assert.Contains("Checking H1S port.", output);
            Assert.Contains("Outcome: Fail", output);
        }

        [Theory]
        [InlineData(null, "Sampler")]
        [InlineData("UNY", "Offset")]
        public void PhaseCoherencyPassesWhenTheLoopReportsUnlockedOnTheRetry(string option, string loop)
        {
            var (exitCode, output) = HostRun.Run("599-PhaseCoherency.json", "PhaseCoherency", s =>
            {
                s["dut"]["options"] = option == null ? new JsonArray("H1S") : new JsonArray("H1S", option);
                s["dut"]["queries"][":STAT:QUES:FREQ:COND?"] = new JsonArray("0", "32");
                s["answers"] = new JsonArray("Cont", "Yes");
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("The " + loop + " loop is locked, but it should be unlocked at this time.", output);
            Assert.Equal(2, Regex.Matches(output, "Checking H1S port.").Count);
        }
    }
}
