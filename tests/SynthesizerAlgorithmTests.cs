using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Frac-N, timebase and spur search algorithms. The FracNSync data collections' fixed Windows file paths
    /// hold backslashes, plain file name characters here: the file lands in the working directory under the whole
    /// path as its name. PsgSpurSearch's "C://" paths name the folder "C:" of the working directory.
    /// </summary>
    public class SynthesizerAlgorithmTests
    {
        private const string StatisticsFile = @"C:\PSG\Corretto\Measurements\FRACN_RFOut.txt";

        /// <summary>The values of a cal array the host printed as changed; null when it printed none.</summary>
        private static double[] CalArray(string output, string name)
        {
            string line = output.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith("Cal array " + name + ": "));
            return line?.Substring(("Cal array " + name + ": ").Length).Split(", ").Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>The factory grid: 25 MHz steps from 1 GHz, 1 mHz above 1 GHz at index 0, 2000.000000001 MHz inserted at index 41.</summary>
        private static double GridHz(int i)
        {
            return i == 0 ? 1000.000000001e6 : i == 41 ? 2000.000000001e6 : (1000 + (i > 41 ? i - 1 : i) * 25) * 1e6;
        }

        /// <summary>The station's ABUS_RF_OUT: 0.5 V, 0.2 V more with RF on, and 0.11 V more from 1000 to 3200 MHz.</summary>
        private static double RfOut(double frequency_Hz, bool rfOn)
        {
            return 0.5 + (rfOn ? 0.2 : 0) + 0.11 * (frequency_Hz / 1e6 - 1000) / 2200;
        }

        [Fact]
        public void FracNRfOutRefillsTheFrequencyArrayAndStoresTheRfOnAndOffReadings()
        {
            var (exitCode, output) = HostRun.Run("90-FracNRfOut.json", "FracNRfOut");
            Assert.Equal(0, exitCode);
            double[] frequencies = CalArray(output, "FREQ FRACN RF OUT SYNC FREQ");
            // The host prints ten digits: 1000.000000001 MHz shows as 1000000000.
            Assert.Equal(Enumerable.Range(0, 90).Select(GridHz), frequencies, (a, b) => Math.Abs(a - b) < 1);
            double[] on = CalArray(output, "FREQ FRACN RF OUT SYNC ABUS");
            double[] off = CalArray(output, "FREQ FRACN RF OUT SYNC ABUS RF OFF");
            for (int i = 0; i < 90; i++)
            {
                Assert.Equal(RfOut(frequencies[i], true), on[i], 9);
                Assert.Equal(RfOut(frequencies[i], false), off[i], 9);
            }
        }

        [Fact]
        public void FracNRfOutSweepsAFrequencyArrayWithTheFactoryAnchorsAsItIs()
        {
            // Entries 0, 41 and 89 as the factory writes them: entry 1 at 3200 MHz is kept and swept.
            JsonArray frequencies = new JsonArray(Enumerable.Range(0, 90).Select(i => (JsonNode)(i == 1 ? 3200e6 : GridHz(i))).ToArray());
            var (exitCode, output) = HostRun.Run("90-FracNRfOut.json", "FracNRfOut", s => s["dut"]["calArrays"]["FREQ FRACN RF OUT SYNC FREQ"] = frequencies);
            Assert.Equal(0, exitCode);
            Assert.Null(CalArray(output, "FREQ FRACN RF OUT SYNC FREQ"));
            Assert.Equal(0.81, CalArray(output, "FREQ FRACN RF OUT SYNC ABUS")[1], 9);
            Assert.Equal(0.61, CalArray(output, "FREQ FRACN RF OUT SYNC ABUS RF OFF")[1], 9);
        }

        [Theory]
        [InlineData(0.2, 0.2)]   // RF off reads 0.2 V at 1000 MHz, below 0.3 V
        [InlineData(0.5, 0.45)]  // RF on reads 1.06 V at 3200 MHz, above 1.0 V
        public void FracNRfOutReadingOutsideItsLimitsFailsAndRestoresEveryArray(double offset, double rfOnGain)
        {
            var (exitCode, output) = HostRun.Run("90-FracNRfOut.json", "FracNRfOut", s =>
            {
                s["readings"]["DUT.Abus.SYNTH: ABUS_RF_OUT"][0]["value"] = offset;
                s["readings"]["DUT.Abus.SYNTH: ABUS_RF_OUT"][1]["gain"] = rfOnGain;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FracNSyncStatisticsWritesTheFourModesSideBySide()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("91-FracNSyncStatisticsDataCollections.json", "FracNSyncStatisticsDataCollections", workingDirectory: folder);
            Assert.Equal(0, exitCode);
            Assert.Equal(89, CalArray(output, "FREQ FRACN RF OUT SYNC FREQ").Length);
            string[] lines = File.ReadAllLines(Path.Combine(folder, StatisticsFile));
            Assert.Equal(90, lines.Length);
            Assert.Equal("Frequency_MHZ ;    RfOnOnePath ;  RfOffOnePath ; RfOnTwoPathes ; RfOffTwoPathes", lines[0].Trim());
            for (int i = 0; i < 89; i++)
            {
                double[] row = lines[i + 1].Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                double frequency_Hz = i == 0 ? 1000000000.001 : (1000 + 25 * i) * 1e6;
                Assert.Equal(frequency_Hz / 1e6, row[0]);
                Assert.Equal(new[] { RfOut(frequency_Hz, true), RfOut(frequency_Hz, false), RfOut(frequency_Hz, true), RfOut(frequency_Hz, false) }, row.Skip(1), (a, b) => Math.Abs(a - b) < 1e-9);
            }
        }

        [Theory]
        [InlineData("RF_ON_One_Path", 1)]
        [InlineData("RF_OFF_One_Path", 2)]
        [InlineData("RF_ON_Two_Pathes", 3)]
        [InlineData("RF_OFF_Two_Pathes", 4)]
        public void FracNSyncStatisticsOneModeFillsOnlyItsColumn(string mode, int column)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("91-FracNSyncStatisticsDataCollections.json", "FracNSyncStatisticsDataCollections", s => s["vars"] = new JsonArray(mode), folder);
            Assert.Equal(0, exitCode);
            double[] row = File.ReadAllLines(Path.Combine(folder, StatisticsFile))[89].Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            for (int k = 1; k <= 4; k++)
                Assert.Equal(k == column ? RfOut(3200e6, column % 2 == 1) : 0, row[k], 9);
        }

        [Fact]
        public void FracNSyncStatisticsWithoutADutFailsOnTheMissingSubModule()
        {
            var (exitCode, output) = HostRun.Run("91-FracNSyncStatisticsDataCollections.json", "FracNSyncStatisticsDataCollections", s => s.AsObject().Remove("dut"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: SubModuleService could not find a match for DUT of type IPsgAdjustment", output);
        }

        // The RF out ABUS reads 0.68 V with both 1/4-path dividers on (DIVIDER_DUAL_CTL 60) and 0.48 V with one off
        // (48), 0.025 V more at 1500 MHz, and 1 mV more per latch write: after the divider path's write, point i is
        // read after write 2 + 2i (both on) and 3 + 2i (one off), so each row differs.
        [Fact]
        public void FracNSync1Over2And1Over4AppendsBothOnAndOneOffPerPoint()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, _) = HostRun.Run("95-FracNSyncDataCollectionon1Over2and1Over4Path.json", "FracNSyncDataCollectionon1Over2and1Over4Path",
                s => s["vars"] = new JsonArray("RF_ON_1Over4_1p5GHZ"), folder);
            Assert.Equal(0, exitCode);
            string[] lines = File.ReadAllLines(Path.Combine(folder, @"C:\PSG\Corretto\Measurements\FRACN_RFONSatisticsBothPathesversusOnePath.txt"));
            Directory.Delete(folder, true);
            Assert.Equal(102, lines.Length);
            Assert.Equal("RF_ON_1Over4_1p5GHZ", lines[0]);
            for (int i = 0; i < 100; i++)
                Assert.Equal(new[] { i, 0.705 + 0.001 * (2 + 2 * i), 0.505 + 0.001 * (3 + 2 * i) },
                    lines[i + 2].Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)), (a, b) => Math.Abs(a - b) < 1e-9);
        }

        [Fact]
        public void FracNSync1Over2And1Over4RefusesAnUnknownModeBeforeMeasuring()
        {
            // A mode it knows takes 20.1 s of the algorithm's own sleeps: 100 points of two 100 ms waits.
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("95-FracNSyncDataCollectionon1Over2and1Over4Path.json", "FracNSyncDataCollectionon1Over2and1Over4Path",
                s => s["vars"] = new JsonArray("RF_ON_1Over8_1GHZ"), folder);
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: no such a case", output);
            Assert.Empty(Directory.GetFiles(folder));
        }
    
        private static int Count(string output, string text)
        {
            return output.Split(text).Length - 1;
        }

        // FracNVcoBiasAdjustment and F2AdjustCalMeas walk the same digital pot: 100 pulses down to 0, up to the tone
        // (pot 3), up to a 4 dB noise rise (34), back to a rise of 1 dB (31), then down to the reading 0.1746 V
        // below the one there. The F_2_ABUS reads 0.7 V + 0.02 V per step.
        [Theory]
        [InlineData("FracNVcoBiasAdjustment")]
        [InlineData("F2AdjustCalMeas")]
        public void PotAdjustmentSettlesOnTheReadingNearestItsTarget(string className)
        {
            var (exitCode, output) = HostRun.Run("430-" + className + ".json", className);
            Assert.Equal(0, exitCode);
            Assert.Equal(3, Count(output, "No signal present"));
            Assert.Contains("Count = 34; Noise Meas = 4", output);
            Assert.Contains("ABUS Target = 1.1453968253968254", output);
            // 1.14 V at pot 22 lies nearer the target than 1.16 V: one step back up.
            Assert.Contains("Count = 22; Abus Meas = 1.14\n", output.Replace("\r", ""));
            Assert.Contains("Final Count = 23", output);
            if (className == "FracNVcoBiasAdjustment")
                Assert.Contains("VCO Bias Voltage = 1.14\n", output.Replace("\r", ""));
        }

        [Theory]
        [InlineData("FracNVcoBiasAdjustment")]
        [InlineData("F2AdjustCalMeas")]
        public void PotAdjustmentKeepsAFirstStepThatReachesItsTarget(string className)
        {
            // 0.2 V per step: the first step from 1.3 V reads 1.1 V, 0.025 V from the target, nearer than 1.3 V.
            var (exitCode, output) = HostRun.Run("430-" + className + ".json", className, s =>
                s["readings"]["DUT.Abus.SYNTH: F_2_ABUS"] = new JsonArray(new JsonObject { ["value"] = -4.9 }, new JsonObject { ["gain"] = 0.2, ["of"] = "DUT.Counter.SYNTH: E_POT" }));
            Assert.Equal(0, exitCode);
            Assert.Contains("Count = 30; Abus Meas = 1.0999999999999996", output);
            Assert.Contains("Final Count = 31", output);
        }

        [Theory]
        [InlineData("FracNVcoBiasAdjustment")]
        [InlineData("F2AdjustCalMeas")]
        public void PotAdjustmentWithoutAToneFailsAtOnce(string className)
        {
            var (exitCode, output) = HostRun.Run("430-" + className + ".json", className, s => s["readings"]["SpecAn.MarkerLevel_dBm"] = new JsonArray(new JsonObject { ["value"] = -20 }));
            Assert.Equal(1, exitCode);
            Assert.Equal(100, Count(output, "No signal present"));
            Assert.Contains("Too many DAC increments.  Cal will fail.", output);
            Assert.DoesNotContain("Final Count", output);
        }

        [Theory]
        [InlineData("FracNVcoBiasAdjustment")]
        [InlineData("F2AdjustCalMeas")]
        public void PotAdjustmentOutsideOneTo1p4VoltsFailsAfterThreeTries(string className)
        {
            // 1 V more: the chosen reading is 2.14 V; each try starts again from the pot's end and the tone search.
            var (exitCode, output) = HostRun.Run("430-" + className + ".json", className, s => s["readings"]["DUT.Abus.SYNTH: F_2_ABUS"][0]["value"] = 1.7);
            Assert.Equal(1, exitCode);
            Assert.Equal(9, Count(output, "No signal present"));
            Assert.Equal(3, Count(output, "Final Count = 23"));
            Assert.Contains("Unable to adjust VCO bias within spec.  Aborting Adjustment.", output);
        }
    
        [Fact]
        public void TimeBaseDacCalCountsTheTenMHzOutputWithinOneHz()
        {
            // The analyzer reads 0.05 ppm high: 0.5 Hz at 10 MHz.
            var (exitCode, output) = HostRun.Run("465-TimeBaseDacCal.json", "TimeBaseDacCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Measured Frequency is 10.0000005 MHz", output);
        }

        [Theory]
        [InlineData("EXT", 1.00000005, "Outcome: Fail")]
        [InlineData("INT", 1.0000005, "Measured frequency is more than 1 Hz away from set Frequency.Timebase Check will fail!!")]
        public void TimeBaseDacCalFailsOnAnExternalReferenceOrAFrequencyError(string referenceSource, double analyzerGain, string logged)
        {
            var (exitCode, output) = HostRun.Run("465-TimeBaseDacCal.json", "TimeBaseDacCal", s =>
            {
                s["dut"]["queries"]["ROSC:SOUR?"] = new JsonArray(referenceSource);
                s["readings"]["SpecAn.MarkerFrequency_MHz"][0]["gain"] = analyzerGain;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains(logged, output);
            Assert.Equal(referenceSource == "INT", output.Contains("Measured Frequency is"));
        }

        [Theory]
        [InlineData("UNR", 2.5, 0)]
        [InlineData("UNX", -6.5, 1)]
        public void TimeBaseDacCalOnAnE8267DWithUnrOrUnxChecksTheTuneVoltageInstead(string option, double tuneVoltage, int expectedExit)
        {
            var (exitCode, output) = HostRun.Run("465-TimeBaseDacCal.json", "TimeBaseDacCal", s =>
            {
                s["dut"]["model"] = "E8267D";
                s["dut"]["options"] = new JsonArray(option);
                s["readings"]["DUT.Abus.REF: 100MHZ_TUNE_B"][0]["value"] = tuneVoltage;
            });
            Assert.Equal(expectedExit, exitCode);
            Assert.Contains("Measured Voltage at REF: 100MHZ_TUNE_B abus node:     " + tuneVoltage, output);
            Assert.DoesNotContain("Measured Frequency is", output);
        }
    
        /// <summary>PsgSpurSearch writes "C://...csv": the folder "C:" of the working directory must exist.</summary>
        private static (int ExitCode, string Output, string Folder) RunSpurSearch(Action<JsonNode> change = null)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "C:"));
            var (exitCode, output) = HostRun.Run("899-PsgSpurSearch.json", "PsgSpurSearch", change, folder);
            return (exitCode, output, Path.Combine(folder, "C:"));
        }

        [Fact]
        public void PsgSpurSearchStoresEachCarriersSpursWithTheirOrder()
        {
            // Carriers 1000 and 1500 MHz, the DUT set to half of each (scaling 0.5): the analyzer sees twice the DUT's
            // frequency, so a 5 Hz nudge of the DUT moves a spur 10 Hz, order 2. The second spur of 1000 MHz is only
            // found with the DUT back at 500 MHz after the first spur's nudge.
            var (exitCode, output, folder) = RunSpurSearch();
            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "Spurs1000MHz.csv", "Spurs1500MHz.csv" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new[] { "Spur Freq (MHz), Offset Freq (MHz), Spur Level (dBc),Spur Order", "994.699999,-5.300001,-90", "994.7,-5.3,-70,2",
                "994.700001,-5.299999,-90", "1003.999999,3.999999,-90", "1004,4,-65,2", "1004.000001,4.000001,-90" }, File.ReadAllLines(Path.Combine(folder, "Spurs1000MHz.csv")));
            Assert.Equal("1507.3,7.3,-72,2", File.ReadAllLines(Path.Combine(folder, "Spurs1500MHz.csv"))[2]);
            Assert.DoesNotContain("Unable to zoom in", output);
        }

        [Fact]
        public void PsgSpurSearchTakesTheOrderFromA1HzNudgeWhenThe5HzNudgeLosesTheSpur()
        {
            // The analyzer sees the DUT's output at 1000 MHz only while the DUT is set within 3 Hz above 500 MHz.
            var (exitCode, output, folder) = RunSpurSearch(s =>
            {
                s["readings"]["SA.MarkerLevel_dBm"][1]["table"][2][0] = 500.000003;
                s["readings"]["SA.MarkerLevel_dBm"][1]["table"][3][0] = 500.000004;
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("1004,4,-65,2", File.ReadAllLines(Path.Combine(folder, "Spurs1000MHz.csv")));
        }

        /// <summary>
        /// One spur beside the 1000 MHz carrier, seen by every analyzer window that holds it: at 1001 MHz, past the
        /// last fine window (up to 1000.9 MHz) where the next cell starts, it is stored; 50 Hz below the second
        /// harmonic, within one RBW (100 Hz), it is skipped.
        /// </summary>
        [Theory]
        [InlineData(1.0, true, "1001,1,-70,2")]
        [InlineData(999.99995, false, null)]
        public void PsgSpurSearchSweepsBesideTheFineWindowsAndSkipsAHarmonicOnEitherSide(double offset_MHz, bool deltaRange, string row)
        {
            double spur_MHz = 1000 + offset_MHz;
            Func<double, JsonArray> window = value => new JsonArray(new JsonArray(spur_MHz - 0.55, 0), new JsonArray(spur_MHz - 0.5, value),
                new JsonArray(spur_MHz + 0.5, value), new JsonArray(spur_MHz + 0.55, 0));
            var (exitCode, output, folder) = RunSpurSearch(s =>
            {
                s["properties"]["StopFreqMhz"] = 1000;
                s["properties"]["SpurFreqDelta"] = deltaRange;
                s["properties"]["ImpAbsoluteStartFreqMhz"] = 1995;
                s["properties"]["ImpAbsoluteStopFreqMhz"] = 2005;
                s["readings"]["SA.MarkerLevel_dBm"][2]["table"] = window(-70);
                s["readings"]["SA.MarkerFrequency_MHz"][1]["table"] = window(offset_MHz);
            });
            Assert.Equal(0, exitCode);
            string[] lines = File.ReadAllLines(Path.Combine(folder, "Spurs1000MHz.csv"));
            if (row == null)
                Assert.Single(lines);
            else
                Assert.Contains(row, lines);
        }

        [Theory]
        [InlineData("carrier", "Carrier Power too low!! -40 dBm")]
        [InlineData("order", "Unable to find spur order, spur dissapeared!")]
        [InlineData("range", "ImpDeltaStop must be greater than ImpDeltaStart")]
        public void PsgSpurSearchStopsOnItsOwnChecks(string fault, string error)
        {
            var (exitCode, output, folder) = RunSpurSearch(s =>
            {
                if (fault == "carrier")
                    s["readings"]["SA.MarkerLevel_dBm"].AsArray().Add(new JsonObject { ["value"] = -40 });
                else if (fault == "order") // seen only within 0.5 Hz above 500 MHz: lost at either nudge
                {
                    s["readings"]["SA.MarkerLevel_dBm"][1]["table"][2][0] = 500.0000005;
                    s["readings"]["SA.MarkerLevel_dBm"][1]["table"][3][0] = 500.0000006;
                }
                else
                    s["properties"]["ImpDeltaStartFreqMhz"] = 10;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: " + error, output);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
