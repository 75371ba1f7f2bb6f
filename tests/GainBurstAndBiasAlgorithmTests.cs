using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>LbBypassGainAdjust (140), DigitalGainAdjust (150), LbBurstModCal (203) and VbloBiasCal (120) on their stations.</summary>
    public class GainBurstAndBiasAlgorithmTests
    {
        [Fact]
        public void VbloBiasCalWritesThePeakOfTheDetectorLessItsBackOff()
        {
            var (exitCode, output) = HostRun.Run("120-VbloBiasCal.json", "VbloBiasCal");
            Assert.Equal(0, exitCode);
            // At 2000 MHz the detector starts above 0.66: the burst offset search retries from 1000.
            Assert.Contains("BurstModOffset: setting 1420, measured 0.66", output);
            Assert.Contains("AlcLvl: setting 15800", output);
            Assert.Contains("Cal array IQ MIXER BIAS 1: 1750, 1750, 1750, 2000", output);
        }

        [Theory]
        [InlineData("DUT.Abus.ALC: DET_LVL_ABUS", 4, @"{""table"": [[0, -3.9], [3900, 0], [4095, -0.195]], ""of"": ""DUT.Latch.LBOUT: VBLO_DAC""}", "VBLO DAC value out of expected range.")]
        [InlineData("DUT.Abus.ALC: DET_LVL_ABUS", 1, @"{""value"": 0}", "ALC: LVL_DAC - Iteration failed at Freq = 250MHZ")]
        [InlineData("DUT.Abus.IQM: 4G_MOD_OUT_I_ABUS", 0, @"{""value"": 0.1}", "Error: Improper I Drive Level")]
        public void VbloBiasCalFailsOnItsChecksAndKeepsTheArray(string reading, int term, string json, string message)
        {
            var (exitCode, output) = HostRun.Run("120-VbloBiasCal.json", "VbloBiasCal", s => s["readings"][reading][term] = JsonNode.Parse(json));
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.Contains("Outcome: Fail", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
