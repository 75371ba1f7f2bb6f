using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    public class PowerSensorAlgorithmTests
    {
        private const string Lfout = "290-PowerFlatnessAnalogLfoutHL1.json";
        private const string Prelevel = "110-DigitalPrelevel.json";
        private const string Pmax = "200-PmaxCalibration.json";
        private const string Corretto = "3999-CorrettoLboutCharacterization.json";
        private const string Linearity = "2999-PowerLinearityCharacterization.json";

        [Fact]
        public void LfoutFlatnessWritesTheNegatedDeviationsOfBothGains()
        {
            var (exitCode, output) = HostRun.Run(Lfout, "PowerFlatnessAnalogLfoutHL1");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ANALOG LF AS RF GAIN HIGH: 0, -0.1, 0.5, -0.5, 1.8, 0", output);
            Assert.Contains("Cal array ANALOG LF AS RF GAIN LOW: 0, -0.4, 0.2, -0.8, 1.5, 0", output);
        }

        [Fact]
        public void LfoutFlatnessTakesItsArrayFromVarsInAnyCase()
        {
            var (exitCode, output) = HostRun.Run(Lfout, "PowerFlatnessAnalogLfoutHL1",
                s => s["vars"] = new JsonArray("analog lf as rf gain high", 0, 9000, 1e6));
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ANALOG LF AS RF GAIN HIGH: 0, -0.1, 0.5, -0.5, 1.8, 0", output);
            Assert.DoesNotContain("GAIN LOW", output);
        }

        // 11 dB off fails at once; 7 dB off runs the fine pass, which doubles the error on a DUT
        // that doesn't apply the corrections written.
        [Theory]
        [InlineData(11, "ANALOG LF AS RF GAIN LOW @ 0.5 MHz: -11 dB [-10, 10] Fail")]
        [InlineData(7, "ANALOG LF AS RF GAIN LOW @ 0.5 MHz: -14 dB [-10, 10] Fail")]
        public void LfoutFlatnessErrorBeyondLimitRestoresTheOriginals(double deviation_dB, string failure)
        {
            var (exitCode, output) = HostRun.Run(Lfout, "PowerFlatnessAnalogLfoutHL1",
                s => s["readings"]["LF_PAD.Power_dBm"][1]["table"][2][1] = deviation_dB);
            Assert.Equal(1, exitCode);
            Assert.Contains(failure, output);
            Assert.Equal(deviation_dB > 10 ? 0 : 2, output.Split("Performing Fine Flatness").Length - 1);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData("520", "This DUT should not RUN this Calibration Power Flatness Analog LFOUT HL1 Cal")]
        [InlineData("HL1", "Invalid driving data for Power Flatness Analog LFOUT HL1 Cal")]
        public void LfoutFlatnessRefusesDutWithoutHl1AndVarsWithoutThreeNumbers(string option, string error)
        {
            var (exitCode, output) = HostRun.Run(Lfout, "PowerFlatnessAnalogLfoutHL1", s =>
            {
                s["dut"]["options"] = new JsonArray(option);
                s["vars"] = new JsonArray("ANALOG LF AS RF GAIN LOW", 9000, 1e6);
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: " + error, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void DigitalPrelevelSearchesTheDacForTheTargetOfEachFrequency()
        {
            var (exitCode, output) = HostRun.Run(Prelevel, "DigitalPrelevel");
            Assert.Equal(0, exitCode);
            // -6 dBm up to 250 MHz, -5.3 dBm at 1 GHz, -3.25 dBm at 3.2 GHz; 6 GHz keeps the last
            // setting and the duplicate entry ends the sweep.
            Assert.Contains("Cal array OUTPUT PRELEVEL 3: 2400, 2450, 2570, 2925, 2925, 2500", output);
        }

        [Theory]
        [InlineData(Prelevel, "DigitalPrelevel", "HF")]
        public void MissingPowerSensorFailsBeforeAnythingRuns(string station, string className, string sensor)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run(station, className, s => s["instruments"].AsObject().Remove(sensor), folder);
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: No instrument at this address", output);
            Assert.DoesNotContain("Cal array", output);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
