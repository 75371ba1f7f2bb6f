/*
 * Runs the power sensor algorithms through the host: LF out flatness, digital prelevel, Pmax
 * calibration, the max power check, and the Corretto and power linearity characterizations that
 * write CSV files. Each test edits the station JSON (readings, options, flags, vars, instruments)
 * to steer one branch. It then checks the exit code, the printed cal arrays or error text, and for
 * the characterizations the rows of the file found under a fresh temporary working directory.
 * Numbers parses such rows for exact comparison.
 */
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
        /// <summary>
        /// Station file names, each shared by several tests below.
        /// </summary>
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
            // The default run passes. Entries 0 and 5 hold 0 in both arrays, and the middle
            // entries are the measured deviations with their sign flipped.
            Assert.Contains("Cal array ANALOG LF AS RF GAIN HIGH: 0, -0.1, 0.5, -0.5, 1.8, 0", output);
            Assert.Contains("Cal array ANALOG LF AS RF GAIN LOW: 0, -0.4, 0.2, -0.8, 1.5, 0", output);
        }

        [Fact]
        public void LfoutFlatnessTakesItsArrayFromVarsInAnyCase()
        {
            // The array name is given in lower case followed by three numbers. Only the HIGH gain
            // array is calibrated, so the LOW one never appears.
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
            // Sets the deviation of the third point in the table of the second LF_PAD reading; the
            // failure text places it at 0.5 MHz.
            var (exitCode, output) = HostRun.Run(Lfout, "PowerFlatnessAnalogLfoutHL1",
                s => s["readings"]["LF_PAD.Power_dBm"][1]["table"][2][1] = deviation_dB);
            Assert.Equal(1, exitCode);
            Assert.Contains(failure, output);
            // Splitting on the phrase counts its occurrences. The 11 dB row fails before any fine
            // pass; the 7 dB row logs two.
            Assert.Equal(deviation_dB > 10 ? 0 : 2, output.Split("Performing Fine Flatness").Length - 1);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData("520", "This DUT should not RUN this Calibration Power Flatness Analog LFOUT HL1 Cal")]
        [InlineData("HL1", "Invalid driving data for Power Flatness Analog LFOUT HL1 Cal")]
        public void LfoutFlatnessRefusesDutWithoutHl1AndVarsWithoutThreeNumbers(string option, string error)
        {
            // The first row's DUT lacks option HL1 and is refused outright. The second row has
            // HL1, but its vars give only two numbers after the array name, so the driving data is
            // refused.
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
            // The unedited station reaches the target at each frequency.
            var (exitCode, output) = HostRun.Run(Prelevel, "DigitalPrelevel");
            Assert.Equal(0, exitCode);
            // -6 dBm up to 250 MHz, -5.3 dBm at 1 GHz, -3.25 dBm at 3.2 GHz; 6 GHz keeps the last
            // setting and the duplicate entry ends the sweep.
            Assert.Contains("Cal array OUTPUT PRELEVEL 3: 2400, 2450, 2570, 2925, 2925, 2500", output);
        }

        [Theory]
        [InlineData(Prelevel, "DigitalPrelevel", "HF")]
        [InlineData(Linearity, "PowerLinearityCharacterization", "LF_PAD")]
        public void MissingPowerSensorFailsBeforeAnythingRuns(string station, string className, string sensor)
        {
            // A fresh temporary folder as the working directory lets the test prove that nothing
            // was written.
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Removing the sensor's instrument entry makes the sub-module lookup fail. The error
            // names the sensor, and the run stops before any array or file is written.
            var (exitCode, output) = HostRun.Run(station, className, s => s["instruments"].AsObject().Remove(sensor), folder);
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: SubModuleService could not find a match for " + sensor + " of type", output);
            Assert.DoesNotContain("Cal array", output);
            Assert.Empty(Directory.GetFiles(folder));
        }

        // With the step attenuator at 0 the sensor reads 18, 17.5, 16 and 14 dBm; the output
        // drops once the attenuator passes 4 dB, 1 dB lower with the LB filter on.
        [Fact]
        public void PmaxAddsTheAttenuatorStepsBeforeCompressionForEachFilterCase()
        {
            var (exitCode, output) = HostRun.Run(Pmax, "PmaxCalibration");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array LB PMAX: 0, 23000, 17500, 18000, 19000, 0", output);
            Assert.Contains("Cal array LB PMAX LBF ON: 0, 22000, 16500, 17000, 18000, 0", output);
        }

        // The starting attenuation: a 4-stage synthesizer starts at 2 dB below 1.3 GHz and 6 dB
        // above; option 521 starts at 0 dB in 360-600 MHz.
        [Theory]
        [InlineData("AB149", "1EU", "Cal array LB PMAX: 0, 21000, 20500, 16000, 14000, 0")]
        [InlineData("AB160", "521", "Cal array LB PMAX: 0, 23000, 22500, 18000, 19000, 0")]
        public void PmaxStartsTheAttenuatorByStagesAndOption521(string vuf, string option, string array)
        {
            // The synthesizer VUF and the option list differ per row, and neither row runs the LB
            // filter case, so no LBF ON array appears.
            var (exitCode, output) = HostRun.Run(Pmax, "PmaxCalibration", s =>
            {
                s["dut"]["moduleVufs"]["YttSynthesizer"] = vuf;
                s["dut"]["options"] = new JsonArray(option);
            });
            Assert.Equal(0, exitCode);
            Assert.Contains(array, output);
            Assert.DoesNotContain("LBF ON", output);
        }

        [Fact]
        public void PmaxOnTheHighPowerBandReadsMmPad20()
        {
            var (exitCode, output) = HostRun.Run(Pmax, "PmaxCalibration", s =>
            {
                // The HighPowerBand flag reads MM_PAD20 instead of LF_PAD. Its readings copy
                // LF_PAD's plus one more reading of 1 dBm. Each nonzero entry comes out 1000 above
                // the default run's: 23000 becomes 24000, and 17500 becomes 18500.
                s["flags"] = new JsonObject { ["AdjustmentBand"] = "HighPowerBand" };
                s["instruments"] = new JsonObject { ["MM_PAD20"] = new JsonObject() };
                s["readings"]["MM_PAD20.Power_dBm"] = s["readings"]["LF_PAD.Power_dBm"].DeepClone();
                s["readings"]["MM_PAD20.Power_dBm"].AsArray().Add(new JsonObject { ["value"] = 1 });
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array LB PMAX: 0, 24000, 18500, 19000, 20000, 0", output);
        }

        // HY2 adds the SNR case (no starting attenuation, 2 dB lower); the sync constant is
        // resynced to 5 unless it already is, and put back at cleanup.
        [Theory]
        [InlineData(4, true)]
        [InlineData(5, false)]
        public void PmaxWithHy2CalibratesSnrAndRestoresTheSyncConstant(double syncConst, bool resync)
        {
            var (exitCode, output) = HostRun.Run(Pmax, "PmaxCalibration", s =>
            {
                // Adding HY2 brings in the SNR case. Entry 0 of the sync constant array is set per
                // row to choose whether a resync happens.
                s["dut"]["options"] = new JsonArray("1EU", "HY2");
                s["dut"]["calArrays"]["FREQ FRACN RF OUT SYNC CONST"][0] = syncConst;
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array LB PMAX SNR: 0, 21000, 20500, 19000, 17000, 0", output);
            // Both the resync message and the rewritten array (5, 7) appear only when the constant
            // started at 4.
            Assert.Equal(resync, output.Contains("It is currently resyncing"));
            Assert.Equal(resync, output.Contains("Cal array FREQ FRACN RF OUT SYNC CONST: 5, 7"));
        }

        [Fact]
        public void PmaxRefusesAnUnknownUseCase()
        {
            // The second vars entry names a use case the algorithm does not know, so it fails
            // before any array is printed.
            var (exitCode, output) = HostRun.Run(Pmax, "PmaxCalibration", s => s["vars"] = new JsonArray("PMAX CAL", "LB FILTER SIDEWAYS"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: the use case doesn't exist in the VAR", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void MaxPowerCheckLogsTheSpecUpToTheMaximumFrequency()
        {
            // With the station's maximum frequency the log reaches 20000 MHz but not the 40000 MHz
            // entry.
            var (exitCode, output) = HostRun.Run("1999-MaxPowerCheckQA.json", "MaxPowerCheckQA");
            Assert.Equal(0, exitCode);
            Assert.Contains("Freq = 11600 MHz ; MaxSpecPower = 16 dBm", output);
            Assert.Contains("Freq = 20000 MHz ; MaxSpecPower = 14 dBm", output);
            Assert.DoesNotContain("Freq = 40000", output);
        }

        [Fact]
        public void MaxPowerCheckStopsAtTheEndOfATableWithinTheMaximumFrequency()
        {
            // Raising the maximum to 40000 MHz lets the check run to the end of its table.
            var (exitCode, output) = HostRun.Run("1999-MaxPowerCheckQA.json", "MaxPowerCheckQA", s => s["dut"]["maxFrequency_MHz"] = 40000);
            Assert.Equal(0, exitCode);
            Assert.Contains("Freq = 40000 MHz", output);
        }

        // The first row is read with the station's power limit DAC (3 dB of clamp), the rest once
        // it is at 4095; the sensor's frequency must follow the DUT's for both readings.
        [Fact]
        public void CorrettoWritesClampAndOutputPowerPerFrequencyUnderTheWorkingDirectory()
        {
            // Path.Combine keeps the folder only where the Windows path is not rooted, as on
            // systems where backslash is an ordinary file name character. There the whole path
            // becomes one file name inside the folder.
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, _) = HostRun.Run(Corretto, "CorrettoLboutCharacterization", null, folder);
            Assert.Equal(0, exitCode);
            string[] rows = File.ReadAllLines(Path.Combine(folder, @"C:\PSG\Corretto\Measurements\US00003999LboutDefaultPrelevelandClamp.csv"));
            // One header plus 118 frequency rows, from 275 MHz in row 1 to 3200 MHz in row 118.
            Assert.Equal(119, rows.Length);
            // The row holds frequency, then two powers 3 dB apart at 275 MHz (15.925 and 18.925).
            // At 3200 MHz both are 16.
            Assert.Equal(new[] { 275, 15.925, 18.925 }, Numbers(rows[1], ';'));
            Assert.Equal(new[] { 3200, 16.0, 16.0 }, Numbers(rows[118], ';'));
        }

        // Per frequency the DACs are read, offset and put back after each point.
        [Fact]
        public void PowerLinearityWritesEveryPointUnderTheWorkingDirectory()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, _) = HostRun.Run(Linearity, "PowerLinearityCharacterization", null, folder);
            Assert.Equal(0, exitCode);
            string[] rows = File.ReadAllLines(Path.Combine(folder, @"C:\PSG\PowerLinearity\US00002999_PowerLinearity.csv"));
            // One header plus 5 * 7 * 7 * 46 = 11270 points. Each of the five outer blocks holds 7
            // * 7 * 46 = 2254 rows.
            Assert.Equal(1 + 5 * 7 * 7 * 46, rows.Length);
            // The seventh field is the sixth minus the fifth: -20.25 - (-20) = -0.25. The first
            // row of the last block (1 + 4 * 2254 = 9017) keeps 10 and 35 but moves to 3200 MHz,
            // with -0.55.
            Assert.Equal(new[] { 10, 35, 1000, 30000, -20, -20.25, -0.25, 0, 0.1 }, Numbers(rows[1], ','));
            Assert.Equal(new[] { 10, 35, 3200, 30000, -20, -20.55, -0.55, 0, 0.1 }, Numbers(rows[1 + 4 * 7 * 7 * 46], ','));
            // The last row ends the inner sweeps at 70, 65 and 25, where 23.85 - 25 = -1.15.
            Assert.Equal(new[] { 70, 65, 3200, 30000, 25, 23.85, -1.15, 4.5, 0.7 }, Numbers(rows[^1], ','));
        }

        private static double[] Numbers(string row, char separator)
        {
            // Rounding to 9 decimals removes parse noise, so whole rows can be compared with exact
            // equality.
            return row.Split(separator).Select(f => Math.Round(double.Parse(f, CultureInfo.InvariantCulture), 9)).ToArray();
        }
    }
}
