/*
 * Runs the external input peak detector, LF output and modulation generator calibrations through
 * the host on their station files, each test optionally editing the station's parsed JSON
 * (readings, vars) before the run. The tests then check the exit code and the printed log. A
 * passing run shows the cal arrays it printed. A failing run shows exit code 1, the algorithm's
 * error text and no "Cal array" line at all, so the arrays stay as they were.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>External input, LF output and modulation generator algorithms.</summary>
    public class ModulationSourceAlgorithmTests
    {
        [Fact]
        public void ExtInputPeakDetectorCalFillsEachPathWithItsTripPoint()
        {
            // The unedited station passes. EXT1's trip DAC of 137 fills all three entries of its
            // array, and EXT2's array ends up with 100 in each entry.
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
            // The first answer to the comparator condition query is replaced by a fixed value, so
            // the overmod bit never changes. With 0 the search walks the DAC down to 1 untripped;
            // with 2 it walks up to 254 still tripped. Either way it then reports the DAC out of
            // range.
            var (exitCode, output) = HostRun.Run("540-ExtInputPeakDetectorCal.json", "ExtInputPeakDetectorCal",
                s => s["readings"]["DUT.STAT:QUES:MOD:COND?"][0] = new JsonObject { ["value"] = condition });
            Assert.Equal(1, exitCode);
            // Carriage returns are stripped so that the two-line match holds with either line
            // ending. The last step line must be followed directly by the error.
            Assert.Contains(lastStep + "\n  MeasureTripPoint(): HW_ERROR: MOD comparator DAC has run out-of-range.", output.Replace("\r", ""));
            // A failure on path 1 ends the run before the EXT2 calibration starts.
            Assert.DoesNotContain("EXT2 peak detector cal.", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void ExtInputPeakDetectorCalRunsThePathItsVarsNameInAnyCase()
        {
            // The vars entry names path 2 in lower case and still selects it. Only that path's
            // array is printed.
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
            Assert.Contains("Cal array ANALOG LF GAIN: 1, 1, 1, 1, 0.9428090416, 0.9428090416", output);
        }

        [Theory]
        [InlineData(-0.2, "1.2856")]
        [InlineData(0.75, "0.6899")]
        public void LFOutputCalGainOutsideItsLimitsFailsAndRestoresTheArray(double dmmOffset_V, string gain)
        {
            // Replaces the value of the second DMM.ACV reading. -0.2 V raises the computed gain to
            // 1.2856 and 0.75 V lowers it to 0.6899; both lie outside the limits for FUNC1.
            var (exitCode, output) = HostRun.Run("530-LFOutputCal.json", "LFOutputCal", s => s["readings"]["DMM.ACV"][1]["value"] = dmmOffset_V);
            Assert.Equal(1, exitCode);
            Assert.Contains("Lf Out Gain=" + gain, output);
            Assert.Contains("Unable to calibration LF OUT gain for FUNC1. It is outside the specified limits.", output);
            // On the out-of-limit gain no array is printed, not even the ones that calibrated
            // before FUNC1.
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void ModGenInternalSourceCalZeroesEachSourcesAbusNode()
        {
            var (exitCode, output) = HostRun.Run("440-ModGenInternalSourceCal.json", "ModGenInternalSourceCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal Value = 1562", output);
            Assert.Contains("Cal array FGEN1 OFFSET DAC: 1562, 1562", output);
            Assert.Contains("Cal array FGEN2 OFFSET DAC: 1333, 1333", output);
        }

        [Theory]
        [InlineData(-0.02, 0, "Cal array FGEN1 OFFSET DAC: 1600, 1600")]
        [InlineData(-0.1, 1, "Outcome: Fail")]
        public void ModGenInternalSourceCalCorrectsOnceWhenTheFirstValueMisses(double atDac1500_V, int expectedExitCode, string expected)
        {
            // FGEN1's bus reading becomes a table over the FGEN1 offset DAC latch: -0.3 V at 0,
            // the row's value at 1500 and 0.3 V at 3000. The first value tried is 1500 in both
            // rows. With -0.02 V there, one correction lands on 1600 and passes. With -0.1 V, the
            // single correction still misses and the run fails.
            var (exitCode, output) = HostRun.Run("440-ModGenInternalSourceCal.json", "ModGenInternalSourceCal", s =>
                s["readings"]["DUT.Abus.AMG: FGEN1_ABUS"] = new JsonArray(new JsonObject
                {
                    ["table"] = new JsonArray(new JsonArray(0, -0.3), new JsonArray(1500, atDac1500_V), new JsonArray(3000, 0.3)),
                    ["of"] = "DUT.Latch.AMG: FGEN1_OFFSET_DAC",
                }));
            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains("Cal Value = 1500", output);
            Assert.Contains(expected, output);
            // Only the failing row checks that no array was printed; the passing row's array is
            // matched by the expected text itself.
            if (expectedExitCode != 0)
                Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void ModGenInternalSourceCalStoresTheDcOffsetOfTheSourceItsVarsName()
        {
            // The vars name the DC offset cal and source INT 2. Only FGEN2's array is printed,
            // with the calibrated 1333 in its first entry and 2048 in its second.
            var (exitCode, output) = HostRun.Run("440-ModGenInternalSourceCal.json", "ModGenInternalSourceCal", s => s["vars"] = new JsonArray("DC OFFSET CAL", "INT 2"));
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array FGEN2 OFFSET DAC: 1333, 2048", output);
            Assert.DoesNotContain("FGEN1 OFFSET DAC:", output);
        }

        /// <summary>
        /// The ALC modes tune the AM bus to the ACOM voltage, then the level DAC; each source of each path gets its
        /// own entry, both internal sources of path 2 included (entries 0 and 1). With AM on, the power falls 10 dB
        /// per volt of AM bus above 5.35 mV, 6.75 counts of the offset DAC above the bus's zero crossing on the DMM
        /// (INT1 of path 1: 1146.5, started at 1146): the power fine tune steps from there to 1153, less 1201 = -48.
        /// </summary>
        [Fact]
        public void MG_AmOffsetCalCalibratesEachModeAndSourceIntoItsOwnEntry()
        {
            var (exitCode, output) = HostRun.Run("445-MG_AmOffsetCalMeas.json", "MG_AmOffsetCalMeas");
            Assert.Equal(0, exitCode);
            Assert.Contains("InitialdacValue = 1146", output);
            Assert.Contains("Cal array ALC AM MOD OFS: 9, 18", output);
            Assert.Contains("Cal array ANALOG AM NON SCALED OFFSET: 1201", output);
            Assert.Contains("Cal array ANALOG AM PATH 1 OFFSET: -48, 93, -24, -24, 52, 52", output);
            Assert.Contains("Cal array ANALOG AM PATH 2 OFFSET: 9, 119, 32, 32, 81, 81", output);
        }

        [Theory]
        [InlineData("E9304A.Power_dBm", 1, null)]
        [InlineData("AmBus_V", 1, "[[0, -0.2363], [500, -0.1363], [1000, -0.1], [2000, 0.2]]")]
        public void MG_AmOffsetCalFailsWhenATuningLoopDoesNotConverge(string reading, int term, string table)
        {
            // Either the power ignores the level DAC, or the AM bus bends away from the line through its two points.
            var (exitCode, output) = HostRun.Run("445-MG_AmOffsetCalMeas.json", "MG_AmOffsetCalMeas", s =>
                s["readings"][reading][term] = table == null
                    ? new JsonObject { ["value"] = 0 }
                    : new JsonObject { ["table"] = JsonNode.Parse(table), ["of"] = "DUT.Latch.AMG: AM_OFFSET_DAC" });
            // Both readings end at the linear AM offset step. In the table, 0 and 500 counts lie
            // on one line of 0.1 V per 500 counts, which predicts -0.0363 V at 1000, but the table
            // reads -0.1 V there.
            Assert.Equal(1, exitCode);
            Assert.Contains("Adjustment failed at: LIN AM OFFSET", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
