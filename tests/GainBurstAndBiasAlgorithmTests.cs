/*
 * These tests run four calibration algorithms through HostRun on their own station files. Before
 * each run a test may edit the parsed station JSON: the selected vars, the DUT's frequency limits
 * or type, or single terms of a reading. Each test then checks the exit code (0 when the run
 * passes, 1 when it fails) and the text of the printed log. Passing runs look for the cal arrays
 * the host prints as changed. Failing runs look for the error text and for the absence of any "Cal
 * array" line. No state is shared, because every HostRun call reads the station file afresh.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>LbBypassGainAdjust (140), DigitalGainAdjust (150), LbBurstModCal (203) and VbloBiasCal (120) on their stations.</summary>
    public class GainBurstAndBiasAlgorithmTests
    {
        /// <summary>
        /// A file name under HostRun.Stations; HostRun loads it fresh for every run, so one test's
        /// edits never reach another test.
        /// </summary>
        private const string LbBypass = "140-LbBypassGainAdjust.json";
        /// <summary>
        /// This is the key of the drive ABUS reading. Several tests rewrite single terms of it by
        /// index, so those indexes depend on the term order in the station file.
        /// </summary>
        private const string DriveAbus = "DUT.Abus.LBOUT: PRELEVEL_DRIVE_ABUS";

        [Fact]
        public void LbBypassGainAdjustWritesTheGainDacThatBringsTheDriveToItsTarget()
        {
            var (exitCode, output) = HostRun.Run(LbBypass, "LbBypassGainAdjust");
            Assert.Equal(0, exitCode);
            // The log records the prelevel DAC setting as well as the gain found at 1500 MHz; the
            // printed array below places that 1650 in slot 1.
            Assert.Contains("Prelevel Dac Adjust: setting 600,", output);
            Assert.Contains("OUTPUT GAIN ADJUST 1 @ 1500 MHz: 1650", output);
            Assert.Contains("Outcome: Pass", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 1: 2200, 1650, 1000", output);
        }

        [Fact]
        public void LbBypassGainAdjustKeeps4095WhenTheDriveIsAboveItsTargetAtFullGain()
        {
            // With the maximum at 1000 MHz the 1500 MHz point does not run, so slots 1 and 2 keep
            // 1000, unlike the 1650 in the first test.
            var (exitCode, output) = HostRun.Run(LbBypass, "LbBypassGainAdjust", s =>
            {
                s["dut"]["maxFrequency_MHz"] = 1000;
                // The first point of term 3's table is raised to 10, so the drive stays above its
                // target even at full gain and slot 0 keeps 4095.
                s["readings"][DriveAbus][3]["table"][0][1] = 10;
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 1: 4095, 1000, 1000", output);
        }

        /// <summary>
        /// The first case moves the detector offset so that its value check fails. The second keeps
        /// the offset and lowers the gain, so that check passes and the run fails later at 500 MHz.
        /// </summary>
        [Theory]
        [InlineData(-0.6, 0.0005, "Failed at prelevel Detector value check")]
        [InlineData(-0.5, 0.0001, "Insufficient power available to lock the loop with an additional 6 dB of power. at 500MHZ")]
        public void LbBypassGainAdjustFailsOnItsPrelevelDetectorChecks(double offset, double gain, string message)
        {
            var (exitCode, output) = HostRun.Run(LbBypass, "LbBypassGainAdjust", s =>
            {
                s["dut"]["maxFrequency_MHz"] = 1000;
                s["readings"]["DUT.Abus.LBOUT: PRE_LEVEL_DET_ABUS"][0]["value"] = offset;
                s["readings"]["DUT.Abus.LBOUT: PRE_LEVEL_DET_ABUS"][1]["gain"] = gain;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.Contains("Outcome: Fail", output);
            // A failed run leaves the stored arrays as they were, so no changed array appears in
            // the log.
            Assert.DoesNotContain("Cal array", output);
        }

        /// <summary>
        /// The high-power mode calibrates array 4, which only a digital unit has: an analog unit
        /// writes nothing; on a digital unit the gain search at 500 MHz can't reach its target,
        /// and the outlier handling that passes it stores 4095 and leaves array 1 alone; the
        /// search at 1500 MHz starts again from the whole DAC range and finds 800.
        /// </summary>
        [Theory]
        [InlineData(false, null)]
        [InlineData(true, "Cal array OUTPUT GAIN ADJUST 4: 4095, 800, 3000")]
        public void LbBypassGainAdjustHighPowerModeWritesOnlyArray4OfADigitalUnit(bool digital, string array4)
        {
            var (exitCode, output) = HostRun.Run(LbBypass, "LbBypassGainAdjust", s =>
            {
                // The vars array replaces the station's own mode list and selects only the
                // high-power cal.
                s["vars"] = new JsonArray("GAIN ADJUST CAL HP");
                s["dut"]["maxFrequency_MHz"] = 1000;
                s["dut"]["digital"] = digital;
                if (digital)
                {
                    // Term 1 of the drive reading is made to follow the gain adjust DAC latch, so
                    // the search's DAC writes change what it reads.
                    s["readings"][DriveAbus][1]["of"] = "DUT.Latch.LBOUT: GAIN_ADJ_MOD_BIAS_DAC";
                    s["readings"][DriveAbus][3]["table"][0][1] = -6;
                    s["readings"][DriveAbus][3]["table"][1][1] = -2.2;
                    // Raising the maximum to 2000 MHz brings in the 1500 MHz point, which gives
                    // the 800 in slot 1 of array 4.
                    s["dut"]["maxFrequency_MHz"] = 2000;
                }
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Outcome: Pass", output);
            Assert.DoesNotContain("Cal array OUTPUT GAIN ADJUST 1", output);
            if (array4 == null)
                Assert.DoesNotContain("Cal array", output);
            else
                Assert.Contains(array4, output);
        }

        [Fact]
        public void DigitalGainAdjustWritesGains2And3FromTheExcessGainAndGain6FromTheWidebandPower()
        {
            // One cal 1 point (500 MHz, 3 s of the code's own wait) and one cal 6 point (100 MHz).
            var (exitCode, output) = HostRun.Run("150-DigitalGainAdjust.json", "DigitalGainAdjust", s =>
            {
                s["dut"]["minFrequency_MHz"] = 400;
                s["dut"]["maxFrequency_MHz"] = 1000;
            });
            Assert.Equal(0, exitCode);
            // In the log line, [5] is the slot of the point that ran; it is the only slot of
            // arrays 2 and 3 that differs from 2200.
            Assert.Contains("The Gain Dac Knee = 1120,OUTPUT GAIN ADJUST 2 [5] = 2660", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 2: 2200, 2200, 2200, 2200, 2200, 2660, 2200, 2200", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 3: 2200, 2200, 2200, 2200, 2200, 2660, 2200, 2200", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 6: 3150, 2060, 1800, 1670, 2185, 2660, 2200, 2200", output);
        }

        [Fact]
        public void DigitalGainAdjustCal6FailsWithoutTheFunctionGeneratorsDrive()
        {
            var (exitCode, output) = HostRun.Run("150-DigitalGainAdjust.json", "DigitalGainAdjust", s =>
            {
                s["vars"] = new JsonArray("GAIN ADJUST CAL 6");
                // A gain of 0 on term 3 stops the pad power from following its source, so the
                // wideband power check fails before any array is written.
                s["readings"]["LF_PAD.Power_dBm"][3]["gain"] = 0;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Check the test station Func Gen output = 0.2Vrms??", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void LbBurstModCalWritesTheBurstDacThatGivesTheModulatorCurrentOf5dBAlcAttenuation()
        {
            // One point (1000 MHz): the code waits about 5 s per point.
            var (exitCode, output) = HostRun.Run("203-LbBurstModCal.json", "LbBurstModCal", s => s["dut"]["maxFrequency_MHz"] = 2000);
            Assert.Equal(0, exitCode);
            // The doubles print with their full round-off digits, so the row's text must match
            // exactly, including its padding.
            Assert.Contains("1000; 4.3999999999999995;           -9.5; 4.8999999999999995;            2150", output);
            // The expected array has 57 slots: slot 40 holds 2150 and every other slot keeps 1500.
            string array = string.Join(", ", Enumerable.Repeat("1500", 40).Append("2150").Concat(Enumerable.Repeat("1500", 16)));
            // Removing "\r" lets the trailing "\n" mark the end of the line, so no extra slot can
            // follow the last 1500.
            Assert.Contains("Cal array BURST MOD OFFS SNR: " + array + "\n", output.Replace("\r", ""));
            Assert.DoesNotContain("Cal array FREQ FRACN RF OUT SYNC CONST", output);
        }

        [Fact]
        public void LbBurstModCalFailsWhenTheBurstDacCannotReachItsPower()
        {
            var (exitCode, output) = HostRun.Run("203-LbBurstModCal.json", "LbBurstModCal", s =>
            {
                s["dut"]["maxFrequency_MHz"] = 2000;
                // With gain 0 the measured power no longer depends on the burst DAC, so the search
                // never reaches its power.
                s["readings"]["LF_PAD.Power_dBm"][1]["gain"] = 0;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Outcome: Fail", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void VbloBiasCalWritesThePeakOfTheDetectorLessItsBackOff()
        {
            var (exitCode, output) = HostRun.Run("120-VbloBiasCal.json", "VbloBiasCal");
            Assert.Equal(0, exitCode);
            // At 2000 MHz the detector starts above 0.66: the burst offset search retries from 1000.
            Assert.Contains("BurstModOffset: setting 1420, measured 0.66", output);
            Assert.Contains("AlcLvl: setting 15800", output);
            // Only slot 3 reaches 2000; slots 0 to 2 stay at 1750.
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
