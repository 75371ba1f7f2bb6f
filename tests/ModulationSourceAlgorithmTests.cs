using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>External input, LF output and modulation generator algorithms (issue 12).</summary>
    public class ModulationSourceAlgorithmTests
    {
        [Fact]
        public void ExtInputPeakDetectorCalFillsEachPathWithItsTripPoint()
        {
            var (exitCode, output) = HostRun.Run("540-ExtInputPeakDetectorCal.json", "ExtInputPeakDetectorCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Trip point dac value=137", output);
            Assert.Contains("Cal array ANALOG EXT 1 MOD COMP: 137, 137, 137", output);
            Assert.Contains("Cal array ANALOG EXT 2 MOD COMP: 100, 100, 100", output);
        }

        [Theory]
        [InlineData(0, "Dac value=1  IsTripped=False")]
        [InlineData(2, "Dac value=254  IsTripped=True")]
        public void ExtInputPeakDetectorCalFailsWhenTheOvermodBitNeverChanges(double condition, string lastStep)
        {
            var (exitCode, output) = HostRun.Run("540-ExtInputPeakDetectorCal.json", "ExtInputPeakDetectorCal",
                s => s["readings"]["DUT.STAT:QUES:MOD:COND?"][0] = new JsonObject { ["value"] = condition });
            Assert.Equal(1, exitCode);
            Assert.Contains(lastStep + "\n  MeasureTripPoint(): HW_ERROR: MOD comparator DAC has run out-of-range.", output.Replace("\r", ""));
            Assert.DoesNotContain("EXT2 peak detector cal.", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void ExtInputPeakDetectorCalRunsThePathItsVarsNameInAnyCase()
        {
            var (exitCode, output) = HostRun.Run("540-ExtInputPeakDetectorCal.json", "ExtInputPeakDetectorCal", s => s["vars"] = new JsonArray("ext2 peak det cal"));
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ANALOG EXT 2 MOD COMP: 100, 100, 100", output);
            Assert.DoesNotContain("ANALOG EXT 1 MOD COMP", output);
        }

        [Fact]
        public void LFOutputCalStoresTheGainOfEachOutput()
        {
            var (exitCode, output) = HostRun.Run("530-LFOutputCal.json", "LFOutputCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Lf Out Gain=0.9428", output);
            Assert.Contains("Lf Out Gain=0.992", output);
            Assert.Contains("Cal array ANALOG LF GAIN: 1, 1, 1, 1, 0.9428090416, 0.9919768684", output);
        }

        [Theory]
        [InlineData(-0.2, "1.2856")]
        [InlineData(0.75, "0.6899")]
        public void LFOutputCalGainOutsideItsLimitsFailsAndRestoresTheArray(double dmmOffset_V, string gain)
        {
            var (exitCode, output) = HostRun.Run("530-LFOutputCal.json", "LFOutputCal", s => s["readings"]["DMM.ACV"][1]["value"] = dmmOffset_V);
            Assert.Equal(1, exitCode);
            Assert.Contains("Lf Out Gain=" + gain, output);
            Assert.Contains("Unable to calibration LF OUT gain for FUNC1. It is outside the specified limits.", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
