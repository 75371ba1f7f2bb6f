/*
 * Runs five FM/PM calibration algorithms through HostRun.Run on their station files and checks the
 * exit code and substrings of the printed log. Each test may first change the parsed station: the
 * DUT's options, the vars list, a flag, or one term or factor of a reading model. Passing runs
 * expect exit code 0 and exact "Cal array" lines. Failing runs expect exit code 1, a named error
 * and no "Cal array" line. The out-of-band YO runs go through RunBounded, which stops waiting
 * after 30 s.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>The FM/PM frequency response and modulation source gain algorithms, run through the host entry.</summary>
    public class FmPmResponseAlgorithmTests
    {
        /// <summary>
        /// HostRun reads these file names from its stations folder, and each test changes only its
        /// own parsed copy, so tests cannot leak changes into one another.
        /// </summary>
        private const string ModSourceStation = "515-ModSourceRelativeGainCal.json";
        private const string FracNStation = "495-UnyFracNDcFMCal.json";
        private const string YoStation = "500-UnyFmOutOfBandYOCal.json";
        private const string FreqCompStation = "490-FMPMYOFreqCompCal.json";
        private const string OutOfBandStation = "520-FMPMOutOfBandCal.json";

        [Fact]
        public void ModSourceRelativeGainCalWritesTheInternalShiftsAndTheConvergedExternalGains()
        {
            // No change action, so the station file runs exactly as stored.
            var (exitCode, output) = HostRun.Run(ModSourceStation, "ModSourceRelativeGainCal");
            Assert.Equal(0, exitCode);
            // Assert.Contains matches a substring, so the whole comma-separated list, with every
            // digit, must appear exactly as the algorithm prints it.
            Assert.Contains("Cal array ANALOG FM MOD PATH 1 GAIN: 0.8, 0.78, 0.7698714041, 0.7400823167, 0.75", output);
        }

        [Fact]
        public void ModSourceRelativeGainCalWithH5KDrivesExt1NegativeAndGetsTheSameGain()
        {
            var (exitCode, output) = HostRun.Run(ModSourceStation, "ModSourceRelativeGainCal", s =>
            {
                // Replaces the DUT's whole option list, so H5K is the only option present.
                s["dut"]["options"] = new JsonArray("H5K");
                s["vars"] = new JsonArray("MOD PATH GAIN CAL", "EXT 1");
                // Path: reading name, then term 3, then factor 1 of its product. Setting that
                // factor's gain to -0.99 makes the frequency respond with the opposite sign to the
                // driven input. The log line asserted below shows the -1 V drive the algorithm
                // uses in this case.
                s["readings"]["SpecAn.MarkerFrequency_MHz"][3]["product"][1]["gain"] = -0.99;
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Frequency with -1V applied to EXT 1 input", output);
            Assert.Contains("Cal array ANALOG FM MOD PATH 1 GAIN: 0.82, 0.82, 0.7698714041, 0.76, 0.75", output);
        }

        [Fact]
        public void ModSourceRelativeGainCalFailsWhenTheExternalShiftIgnoresTheGain()
        {
            // Replacing factor 3 of term 3 with a constant 1.02 removes that factor's dependence
            // on the gain the algorithm sets, so the shift it measures no longer follows its
            // adjustments.
            var (exitCode, output) = HostRun.Run(ModSourceStation, "ModSourceRelativeGainCal",
                s => s["readings"]["SpecAn.MarkerFrequency_MHz"][3]["product"][3] = new JsonObject { ["value"] = 1.02 });
            Assert.Equal(1, exitCode);
            // Exactly 12 logged deviations: this pins how many measurements run before the
            // algorithm gives up.
            Assert.Equal(12, Count(output, "Measured Deviation is"));
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            // On failure the original arrays are written back, so no new array may be printed.
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void UnyFracNDcFMCalTunesTheVernierAndStoresTheGainInBothPaths()
        {
            // Limits the run to the in-band cal on EXT1 by replacing the vars list.
            var (exitCode, output) = HostRun.Run(FracNStation, "UnyFracNDcFMCal", s => s["vars"] = new JsonArray("FM IN BAND CAL", "EXT1"));
            Assert.Equal(0, exitCode);
            Assert.Contains("DAC value= 34960 Freq= 2000100009.3052058", output);
            // The same value lands in the third slot of both path arrays, while the other slots
            // keep the station's values.
            Assert.Contains("Cal array ANALOG FM MOD PATH 1 GAIN: 0.8, 0.8, 0.9601106597, 0.8, 0.75", output);
            Assert.Contains("Cal array ANALOG FM MOD PATH 2 GAIN: 0.8, 0.8, 0.9601106597, 0.8, 0.75", output);
        }

        [Fact]
        public void UnyFracNDcFMCalOnExt2CalibratesExt2ThenVerifiesDcFm()
        {
            // Selecting the second external input moves the stored gain from the third slot to the
            // fourth (compare the EXT1 test above).
            var (exitCode, output) = HostRun.Run(FracNStation, "UnyFracNDcFMCal", s => s["flags"]["ExternalAnalogModInput"] = "Ext2Input");
            Assert.Equal(0, exitCode);
            Assert.Contains("Performing DCFM Cal and Verify", output);
            Assert.Contains("Cal array ANALOG FM MOD PATH 1 GAIN: 0.8, 0.8, 0.8, 0.9649697429, 0.75", output);
        }

        /// <summary>
        /// Each row gives the term index, the reading name, the factor index, the constant that
        /// replaces that factor, and the expected error text. Row 0 pins a factor of the PRESTO_44
        /// latch reading at 0.8, under the 0.84 limit the message quotes. Row 1 pins a factor of
        /// the marker frequency, so the start frequency is off.
        /// </summary>
        [Theory]
        [InlineData(0, "DUT.Latch.SYNTH: PRESTO_44", 3, 0.8, "Value for Kpx is lower than expected. Kpx = 0.8 and value limit is 0.84")]
        [InlineData(1, "SpecAn.MarkerFrequency_MHz", 4, 0.99, "Starting frequency too far from the expected value.")]
        public void UnyFracNDcFMCalFailsOnABadInt1Reading(int term, string reading, int factor, double value, string message)
        {
            var (exitCode, output) = HostRun.Run(FracNStation, "UnyFracNDcFMCal", s =>
            {
                s["vars"] = new JsonArray("FM IN BAND CAL", "INT1");
                s["readings"][reading][term]["product"][factor] = new JsonObject { ["value"] = value };
            });
            Assert.Equal(1, exitCode);
            // Each failure is prefixed with the method name that raised it.
            Assert.Contains("PerformFmInBandCal(): " + message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void UnyFmOutOfBandYOCalFindsTheNullAndTheSidebandMatch()
        {
            // A null change runs the station file unchanged. RunBounded only limits how long the
            // test waits.
            var (exitCode, output) = RunBounded(YoStation, "UnyFmOutOfBandYOCal", null);
            Assert.Equal(0, exitCode);
            Assert.Contains("P51=42678 Amp=-58 Min=-62 St=42672 Stp=42676", output);
            Assert.Contains("Presto51   : 42674", output);
            Assert.Contains("YO: FM_ATTEN = 6", output);
            Assert.Contains("YO FM Gain DAC: 1500", output);
            Assert.Contains("Cal array ANALOG YO FM GAIN TRIM: 0.9767303467, 0.9767303467, 0.9767303467, 0.9767303467", output);
            Assert.Contains("Cal array FREQ YO CONST: 1, 1, 1, 1, 1.707763672E-08, 2, 2", output);
        }

        /// <summary>
        /// Rows 0 and 1 change only the table's middle point at 42672 (-55 and -90 dBm). The
        /// bracketing points stay the same. Row 2 replaces term 3 with a gentle two-point ramp, so
        /// the DAC search runs past its range; the message quotes 4100.
        /// </summary>
        [Theory]
        [InlineData(2, "[[32768, -4], [42368, -30], [42672, -55], [43200, -30], [45200, -14]]", "PerformFracNOutOfBandCal(): Unable to achieve proper Bessel null level.")]
        [InlineData(2, "[[32768, -4], [42368, -30], [42672, -90], [43200, -30], [45200, -14]]", "PerformFracNOutOfBandCal(): No carrier found, possible signal unlock")]
        [InlineData(3, "[[0, -4.5], [4095, -2]]", "YO: FM_GAIN_DAC overrange condition: 4100")]
        public void UnyFmOutOfBandYOCalFailsOnAReadingThatDoesNotNull(int term, string table, string message)
        {
            // Term 2 is the carrier's null over PRESTO_51 (too shallow, too deep), term 3 the sideband balance over the YO gain DAC (never met).
            var (exitCode, output) = RunBounded(YoStation, "UnyFmOutOfBandYOCal", s => s["readings"]["SpecAn.MarkerLevel_dBm"][term]["product"][1]["table"] = JsonNode.Parse(table));
            // All three cases must end in failure, with the named message and no array written.
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FMPMYOFreqCompCalKeepsTheLatchesNearestTheReference()
        {
            var (exitCode, output) = HostRun.Run(FreqCompStation, "FMPMYOFreqCompCal");
            Assert.Equal(0, exitCode);
            // The leading space is part of the logged text, so the assertion keeps it.
            Assert.Contains(" FM Freq Comp Lo Latch Value: 2", output);
            Assert.Contains("Cal array FREQ YO CONST: 1, 1, 1, 1, 2E-08, 3, 1", output);
        }

        [Theory]
        [InlineData(1, -1, -12, "MeasureSidebandDelta: The RF amplitude level is low.")]
        [InlineData(3, 2, -2, "PerformFMPMYOFreqCompCal: The calibration could not achieve specification limits.")]
        public void FMPMYOFreqCompCalFailsOnABadSidebandReading(int term, int factor, double value, string message)
        {
            // Factor -1: the whole term (the carrier's path loss) becomes the constant; else the Lo latch's effect does.
            var (exitCode, output) = HostRun.Run(FreqCompStation, "FMPMYOFreqCompCal", s =>
            {
                // A single constant node serves both branches below. Only its place in the model
                // differs.
                JsonNode constant = new JsonObject { ["value"] = value };
                // Row 0 uses factor -1 to take the whole-term branch; row 1 uses factor 2.
                if (factor < 0)
                    s["readings"]["SpecAn.MarkerLevel_dBm"][term] = constant;
                else
                    s["readings"]["SpecAn.MarkerLevel_dBm"][term]["product"][factor] = constant;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FMPMOutOfBandCalAlignsThePmBandsAndTheFmBands()
        {
            var (exitCode, output) = HostRun.Run(OutOfBandStation, "FMPMOutOfBandCal");
            Assert.Equal(0, exitCode);
            // The two deviations logged after two tries show that both bands converged on the same
            // value.
            Assert.Contains("numTries=2, Meas_dev_fn=100, Meas_dev_yo=100", output);
            Assert.Contains("Cal array FREQ YO CONST: 1, 1, 1, 1, 0.6666666667, 2, 2", output);
            Assert.Contains("Cal array ANALOG YO FM GAIN TRIM: 0.9803921569, 1.041666667, 0.9708737864, 1", output);
        }

        [Theory]
        [InlineData("ModulationAnalyzer.PMDeviation_rad", -1, -1, "PerformAltPmWideCal(): Unable to align the PM bands together due to bad SA readings.")]
        [InlineData("ModulationAnalyzer.PMDeviation_rad", 1, 3, "PerformAltPmWideCal(): Unable to align the PM bands together. Max tries exceeded.")]
        [InlineData("ModulationAnalyzer.FMDeviation_kHz", 2, 2, "PerformAltOBCal(): Unable to align the FM bands together. Max tries exceeded.")]
        public void FMPMOutOfBandCalFailsOnADeviationThatDoesNotFollowItsTrim(string reading, int term, int factor, string message)
        {
            // Term -1: the analyzer finds no peaks (-999); else the trim factor of the term becomes a constant.
            var (exitCode, output) = HostRun.Run(OutOfBandStation, "FMPMOutOfBandCal", s =>
            {
                // A single term replaces the whole reading list, so every read of that deviation
                // returns -999.
                if (term < 0)
                    s["readings"][reading] = new JsonArray(new JsonObject { ["value"] = -999 });
                else
                    s["readings"][reading][term]["product"][factor] = new JsonObject { ["value"] = 0.9 };
            });
            // Each row must fail with its own message and must write no array.
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        /// <summary>The run, which must end within 30 s (UnyFmOutOfBandYOCal's null search has no bound of its own).</summary>
        private static (int ExitCode, string Output) RunBounded(string station, string className, Action<JsonNode> change)
        {
            // Task.Run lets the test stop waiting after 30 s. Task.Wait does not cancel the run,
            // so on timeout the run keeps going in the background while the assertion fails.
            Task<(int, string)> run = Task.Run(() => HostRun.Run(station, className, change));
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), className + " did not end within 30 s");
            // Result is read only after Wait has returned true. If the run threw, Result rethrows
            // it wrapped in an AggregateException.
            return run.Result;
        }

        private static int Count(string text, string part)
        {
            // Splitting leaves one more piece than there are non-overlapping matches. For example,
            // "aXbX" split on "X" gives "a", "b" and "", so the count is 2.
            return text.Split(part).Length - 1;
        }
    }
}
