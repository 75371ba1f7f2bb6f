/*
 * Runs each ALC algorithm through HostRun against a station JSON file and checks the exit code and
 * printed log; the optional lambda first edits that JSON (its vars, DUT options, cal arrays or
 * scripted readings). A passing run expects exit code 0 and exact "Cal array" lines. A failing run
 * expects exit code 1, the algorithm's failure message and no "Cal array" line at all. Iteration
 * lines follow the format IterationRoutines.Log writes (name, then setting, then measured value),
 * so a test can pin where a search stopped.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>The ALC algorithms: linearity, high power DAC, modulator offset DAC sensitivity, modulator cals.</summary>
    public class AlcAlgorithmTests
    {
        /// <summary>
        /// Checks the six arrays the Linearity Adjust step writes; a Contains on a leading prefix
        /// checks only those first entries of the array.
        /// </summary>
        [Fact]
        public void ALCLinearityAdjustsTheFiveDacsAtTheLowBandPoint()
        {
            // The vars array picks the step and passes its number; here that is "Linearity Adjust"
            // with 290.1.
            var (exitCode, output) = HostRun.Run("102-ALCLinearity.json", "ALCLinearity", s => s["vars"] = new JsonArray("Linearity Adjust", 290.1));
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ALC LEVEL DAC OFS: 0, -2999", output);
            Assert.Contains("Cal array ALC LEVEL DAC GAIN: 1, 1.001001", output);
            Assert.Contains("Cal array ALC DETECTOR OFS: 150, 170, 150, 150,", output);
            Assert.Contains("Cal array ALC LOG BREAK PTS: 1000, 1900", output);
            Assert.Contains("Cal array ALC HIPWRCAL: 30, 40", output);
            Assert.Contains("Cal array ALC HIGH PWR CAL: 40, 40, 30, 30, 30", output);
        }

        /// <summary>The detector offset search takes two settings; its result code (0) passes it.</summary>
        [Fact]
        public void ALCLinearityDetectorOffsetFillsTheSlotOfItsFrequency()
        {
            var (exitCode, output) = HostRun.Run("102-ALCLinearity.json", "ALCLinearity", s => s["vars"] = new JsonArray("Detector Offset", 10));
            Assert.Equal(0, exitCode);
            // Log writes the iteration's name, its setting and its last measurement, so this pins
            // the DAC value the detector offset search ended on.
            Assert.Contains("Detector Offset Iteration: setting 166, measured -19.98", output);
            // Only the sixth of the ten entries changes from 150 to 166, so the search fills one
            // slot and leaves the rest as they were.
            Assert.Contains("Cal array ALC DETECTOR OFS: 150, 150, 150, 150, 150, 166, 150, 150, 150, 150", output);
        }

        /// <summary>
        /// Failure path: removing a reading must stop the step and keep every array unwritten.
        /// </summary>
        [Fact]
        public void ALCLinearityDetectorOffsetFailsWhenTheDacDoesNotMoveTheLevel()
        {
            var (exitCode, output) = HostRun.Run("102-ALCLinearity.json", "ALCLinearity", s =>
            {
                s["vars"] = new JsonArray("Detector Offset", 10);
                // RemoveAt(2) drops the third scripted power reading, so each later power reading
                // arrives one measurement earlier than in the passing test.
                s["readings"]["LF_PAD.Power_dBm"].AsArray().RemoveAt(2);
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Failed Detector Offset at 10 MHz", output);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            // No array line may appear, because the failure path writes the original arrays back
            // instead of the new ones.
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void HighPowerALCLinearityFindsTheDacOfEachPointInItsRange()
        {
            var (exitCode, output) = HostRun.Run("114-HighPowerALCLinearity.json", "HighPowerALCLinearity");
            Assert.Equal(0, exitCode);
            // Five points, each DAC value found within its range; these are the full array and not
            // a prefix.
            Assert.Contains("Cal array ALC HIGH PWR CAL: 32, 30, 36, 44, 32", output);
        }

        [Fact]
        public void HighPowerALCLinearityFailsWhenThePowerIsOutOfTheDacsReach()
        {
            // At 1000 MHz the target power needs the DAC at 80, beyond its 64.
            var (exitCode, output) = HostRun.Run("114-HighPowerALCLinearity.json", "HighPowerALCLinearity",
                s => s["readings"]["LF_PAD.Power_dBm"][2]["table"][1][1] = 4);
            // The edited table entry moves the target power at the 1000 MHz point out of the DAC's
            // reach, so the run must fail.
            Assert.Equal(1, exitCode);
            Assert.Contains("ALC HIGH PWR CAL @ 1000 MHz: 64", output);
            Assert.Contains("Can't get in tolerance, adjustment will fail.", output);
            // Split gives one more piece than there are matches, so this asserts exactly five log
            // lines with the setting held at 64.
            Assert.Equal(5, output.Split("High Power Iteration: setting 64").Length - 1);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void AlcModOfsDacSensStoresTheDacStepOfFiveDbAtEachPoint()
        {
            var (exitCode, output) = HostRun.Run("210-AlcModOfsDacSens.json", "AlcModOfsDacSens");
            Assert.Equal(0, exitCode);
            // One DAC step per point; the four values are the whole checked prefix of the array.
            Assert.Contains("Cal array LB MOD OFFSET DAC SENS: 185, 179, 197, 175", output);
        }

        /// <summary>A sensitivity of 238 lies beyond the 150 to 200 limits, within the 100 to 300 of an HY2 unit.</summary>
        [Theory]
        [InlineData(null, 1)]
        [InlineData("HY2", 0)]
        public void AlcModOfsDacSensChecksTheSensitivityAgainstTheLimitsOfItsOptions(string option, int expectedExitCode)
        {
            // The option is added to the DUT's option list only in the HY2 case, so the same
            // sensitivity fails without it and passes with it.
            var (exitCode, output) = HostRun.Run("210-AlcModOfsDacSens.json", "AlcModOfsDacSens", s =>
            {
                if (option != null)
                    s["dut"]["options"].AsArray().Add(option);
                s["vars"] = new JsonArray("LB ALC MOD DAC SENSITIVITY CAL", "ANALOG MODE");
                // Setting both gains of the detector level readings to 0.045 and -0.045 shifts the
                // measured sensitivity at the first point to 238.
                s["readings"]["DUT.Abus.ALC: DET_LVL_ABUS"][0]["gain"] = 0.045;
                s["readings"]["DUT.Abus.ALC: DET_LVL_ABUS"][1]["product"][0]["gain"] = -0.045;
            });
            Assert.Equal(expectedExitCode, exitCode);
            if (option == null)
            {
                Assert.Contains("DAC Sens Value = 238 out of range.  Calibration will fail!!!", output);
                // The failing run must stop at its first point: no line for the 1000 MHz point may
                // follow.
                Assert.DoesNotContain("@ 1000 MHz", output);
                Assert.DoesNotContain("Cal array", output);
            }
            else
                Assert.Contains("Cal array LB MOD OFFSET DAC SENS: 238, 230, 250, 175", output);
        }

        [Fact]
        public void LbAlcModulatorCalFindsBiasAndGainThenTheStepAttenuatorCorrection()
        {
            // Bias, gain and the 16 dB step attenuator correction are each checked as a four-entry
            // prefix.
            var (exitCode, output) = HostRun.Run("230-LbAlcModulatorCal.json", "LbAlcModulatorCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ALC MOD BIAS 1: 2010, 2090, 2210, 2150", output);
            Assert.Contains("Cal array ALC MOD GAIN: 1800, 1850, 1900, 2048", output);
            Assert.Contains("Cal array LB STEP ATTN 16DB CORR: -5, -10, 5, 0", output);
        }

        [Fact]
        public void LbAlcModulatorCalFailsOnABiasArrayFarFromItsDac()
        {
            // Moving the second bias entry to 2300 must trip the offset check before any gain
            // point is logged.
            var (exitCode, output) = HostRun.Run("230-LbAlcModulatorCal.json", "LbAlcModulatorCal", s => s["dut"]["calArrays"]["ALC MOD BIAS 1"][1] = 2300);
            Assert.Equal(1, exitCode);
            Assert.Contains("There is a large offset between the LBOUT: ALC_MOD_OFFSET_DAC DAC and the ALC MOD BIAS 1 array.  Failing Calibration.", output);
            Assert.DoesNotContain("ALC MOD GAIN @ 1000 MHz", output);
            Assert.DoesNotContain("Cal array", output);
        }

        /// <summary>The PSG333xB vintage first sets the unset entries of ALC MOD GAIN 3 to their defaults.</summary>
        [Fact]
        public void LbAlcModulatorCalRunsOnThePsg333xBVintage()
        {
            var (exitCode, output) = HostRun.Run("230-LbAlcModulatorCal.json", "LbAlcModulatorCal", s =>
            {
                s["dut"]["vintage"] = "PSG333xB";
                // An 80-entry ALC MOD GAIN 3 array with 1200 at index 0 and zeros elsewhere, so
                // the defaulting step has unset entries to fill.
                s["dut"]["calArrays"]["ALC MOD GAIN 3"] = new JsonArray(Enumerable.Range(0, 80).Select(i => (JsonNode)(i == 0 ? 1200 : 0)).ToArray());
            });
            Assert.Equal(0, exitCode);
            // The filled entries repeat 1200 and a later run of them meets a 1600, so more than
            // one default value is written.
            Assert.Contains("Cal array ALC MOD GAIN 3: 1200, 1200,", output);
            Assert.Contains(", 1200, 1600,", output);
            Assert.Contains("Cal array ALC MOD GAIN: 1800, 1850, 1900, 2048", output);
        }

        [Fact]
        public void LbAlcModPrepCalCalibratesTheCwAndSnrPaths()
        {
            // Both the CW path (bias 1, gain) and the SNR path (bias 8, gain SNR) must be written
            // in one run.
            var (exitCode, output) = HostRun.Run("205-LbAlcModPrepCal.json", "LbAlcModPrepCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ALC MOD BIAS 1: 2010, 2090, 2210, 2150", output);
            Assert.Contains("Cal array ALC MOD GAIN: 1800, 1850, 1900, 2048", output);
            Assert.Contains("Cal array ALC MOD BIAS 8: 2000, 2040, 2060, 2000", output);
            Assert.Contains("Cal array ALC MOD GAIN SNR: 1800, 1850, 1900, 2048", output);
        }

        /// <summary>The pass status stays failed: the SNR path is set up but calibrates no point.</summary>
        [Fact]
        public void LbAlcModPrepCalAfterAFailedCwPathCalibratesNoSnrPoint()
        {
            // A first bias entry of 2200 fails the CW path's offset check.
            var (exitCode, output) = HostRun.Run("205-LbAlcModPrepCal.json", "LbAlcModPrepCal", s => s["dut"]["calArrays"]["ALC MOD BIAS 1"][0] = 2200);
            Assert.Equal(1, exitCode);
            Assert.Contains("There is a large offset between the LBOUT: ALC_MOD_OFFSET_DAC DAC and the ALC MOD BIAS 1 array.", output);
            // The SNR path is still announced but must log no point, so a failed CW path blocks
            // every SNR point.
            Assert.Contains("Calibrating Analog Mode Mod Gain and Bias: ANALOG CW SNR", output);
            Assert.DoesNotContain("ALC MOD BIAS 8 @", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData("250-HbAlcModulatorCal.json", "HbAlcModulatorCal")]
        [InlineData("251-HbAlcModulatorCalSoft.json", "HbAlcModulatorCalSoft")]
        public void HbAlcModulatorCalsFindGainLinearityAndBiasOfEachPath(string station, string className)
        {
            // Both station files must produce the same eight arrays.
            var (exitCode, output) = HostRun.Run(station, className);
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ALC MOD BIAS 1: 2048, 2048, 1962, 2200, 2048", output);
            Assert.Contains("Cal array ALC MOD GAIN: 128, 128, 120, 130, 128", output);
            Assert.Contains("Cal array ALC MOD LIN: 128, 128, 90, 90, 128", output);
            Assert.Contains("Cal array ALC MOD BIAS 2: 2048, 2048, 1856, 2436, 2048", output);
            Assert.Contains("Cal array ALC MOD GAIN 3: 128, 128, 120, 130, 128", output);
            Assert.Contains("Cal array ALC MOD BIAS 3: 2048, 2048, 1987, 2148, 2048", output);
            Assert.Contains("Cal array ALC MOD BIAS 4: 2048, 2048, 1859, 2430, 2048", output);
            Assert.Contains("Cal array ALC MOD BIAS 5: 2048, 2048, 1859, 2430, 2048", output);
        }

        /// <summary>A path given in vars is calibrated over the band's window, from its first point above the band edge.</summary>
        [Theory]
        [InlineData("250-HbAlcModulatorCal.json", "HbAlcModulatorCal", 3.2e9)]
        [InlineData("251-HbAlcModulatorCalSoft.json", "HbAlcModulatorCalSoft", 3.2e9)]
        [InlineData("250-HbAlcModulatorCal.json", "HbAlcModulatorCal", 3.1e9)]
        [InlineData("251-HbAlcModulatorCalSoft.json", "HbAlcModulatorCalSoft", 3.1e9)]
        public void HbAlcModulatorCalsRunThePathGivenInVars(string station, string className, double belowEdge_Hz)
        {
            var (exitCode, output) = HostRun.Run(station, className, s =>
            {
                s["vars"] = new JsonArray("HB ALC MOD BIAS", "CW HI PWR");
                // The second entry of RF CHAIN INDEX is moved to 3.2 GHz or 3.1 GHz; either value
                // must give the same bias 2 array.
                s["dut"]["calArrays"]["RF CHAIN INDEX"][1] = belowEdge_Hz;
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ALC MOD BIAS 2: 2048, 2048, 1856, 2436, 2048", output);
            // Only the path named in vars runs, so the bias 1 array must not be written.
            Assert.DoesNotContain("Cal array ALC MOD BIAS 1", output);
        }

        /// <summary>At 20 GHz the bias that nulls the integrator lies beyond the DAC's 4095: the sweep stops there.</summary>
        [Theory]
        [InlineData("250-HbAlcModulatorCal.json", "HbAlcModulatorCal")]
        [InlineData("251-HbAlcModulatorCalSoft.json", "HbAlcModulatorCalSoft")]
        public void HbAlcModulatorCalsFailWhenTheBiasCannotNullTheIntegrator(string station, string className)
        {
            // This one table entry moves the integrator reading at the second point so that no
            // bias up to 4095 nulls it.
            var (exitCode, output) = HostRun.Run(station, className, s => s["readings"]["DUT.Abus.ALC: INT_OUT_ABUS"][1]["table"][1][1] = -7.5);
            Assert.Equal(1, exitCode);
            // The first point still calibrates (1962) before the second fails.
            Assert.Contains("ALC MOD BIAS 1 @ 10000 MHz: 1962", output);
            // The minimizeOffset log line shows the search stopped with the DAC at 4095, its upper
            // end.
            Assert.Contains("Minimize Offset Iteration - ALC: ALCMOD_BIAS_DAC: setting 4095", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
