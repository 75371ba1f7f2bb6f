/*
 * Runs the target IQ, 1/f corner, IQ boost, IQ power floor and phase coherency algorithms through
 * HostRun. Each test may replace the step sequence, a reading model, DUT fields, the bench
 * instruments or the operator's scripted answers, then checks the exit code and log substrings.
 * Regex match counts pin how many search passes, power reads, prompts or port checks ran.
 */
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
        public void TargetIQCalStoresTheTargetsInterpolatedOverTheIndex()
        {
            // 200 and 3200 MHz settle on the second pass, 20000 MHz (8 dB more noise at 40 dB) on the third;
            // 27 and 31.8 GHz map to 9000 and 6360 MHz less 7 dB, 40 GHz lies above the DUT's range.
            var (exitCode, output) = HostRun.Run("555-TargetIQCal.json", "TargetIQCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("IQ PWR TGT @ 200 MHz: -5.5 dBc", output);
            Assert.Contains("IQ PWR TGT @ 3200 MHz: -5.16 dBc", output);
            Assert.Contains("IQ PWR TGT @ 20000 MHz: -3.16 dBc", output);
            // Eight slots are stored, one per index entry, including the entries interpolated
            // between the three measured frequencies.
            Assert.Contains("Cal array IQ PWR TGT: -5.5, -5.5, -5.296, -4.35047619, -3.16, -11.46952381, -11.78380952, 0", output);
        }

        /// <summary>
        /// Each row gives an ACPR table over attenuation, the number of passes expected and the
        /// target printed at 1000 MHz. A flat table ends after one pass. A 30 dB dip at 10 takes
        /// three passes.
        /// </summary>
        [Theory]
        [InlineData("[[0, -30], [40, -30]]", 1, "-5.83")]
        [InlineData("[[0, -30], [10, -60], [40, -30]]", 3, "-3.84")]
        public void TargetIQCalSearchStopsOnADistortionDropOfAtMost13dBOrStepsBackFromOneBelow9dB(string acpr, int passes, string target)
        {
            var (exitCode, output) = HostRun.Run("555-TargetIQCal.json", "TargetIQCal", s =>
            {
                // One step at a single frequency isolates the search from the other frequencies in
                // the station.
                s["sequence"] = JsonNode.Parse("[[\"Target IQ Cal\", 1000]]");
                // A single table term over DUT.IQAtten makes the distortion depend only on the
                // attenuation the algorithm sets.
                s["readings"]["DigModAnalyzer.Acpr_dB"] = JsonNode.Parse("[{ \"table\": " + acpr + ", \"of\": \"DUT.IQAtten\" }]");
            });
            Assert.Equal(0, exitCode);
            // Each pass logs "Distortion dBc" once, so the count equals the number of passes.
            Assert.Equal(passes, Regex.Matches(output, "Distortion dBc").Count);
            Assert.Contains("IQ PWR TGT @ 1000 MHz: " + target + " dBc", output);
        }

        /// <summary>
        /// In both stations, replacing the fourth sequence entry with a bare unknown step name must
        /// abort the whole run before anything is stored.
        /// </summary>
        [Theory]
        [InlineData("555-TargetIQCal.json", "TargetIQCal", "Store Target", "Invalid driving data for Target IQ Cal")]
        [InlineData("560-OneOverEffCal.json", "OneOverEffCal", "STORE 1/F CORNER", "Invalid driving data for 1/f Corner Cal")]
        public void AStepOfUnknownNameFailsTheRunAndStoresNothing(string station, string className, string step, string error)
        {
            // The new entry holds only the name, with no frequency.
            var (exitCode, output) = HostRun.Run(station, className, s => s["sequence"][3] = new JsonArray(step));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: " + error, output);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void OneOverEffCalStoresTheCornersInterpolatedOverTheIndex()
        {
            // Adjacent less carrier band power is -1e-9 x MHz x offset in Hz: 2.97 dB more at 10 ksps than at
            // 1 Msps at 2000 MHz, 5.94 dB at 4000 MHz; at 200 MHz the 715 found is raised to 1000.
            var (exitCode, output) = HostRun.Run("560-OneOverEffCal.json", "OneOverEffCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("IQ PWR 1_F CORNER @ 200 MHz: 1000 sps", output);
            Assert.Contains("IQ PWR 1_F CORNER @ 2000 MHz: 9815.270258 sps", output);
            Assert.Contains("IQ PWR 1_F CORNER @ 4000 MHz: 29264.49354 sps", output);
            // Six slots follow the index. The first, 1000, is the raised corner at 200 MHz from
            // the comment above.
            Assert.Contains("Cal array IQ PWR 1_F CORNER: 1000, 4917.897892, 19539.8819, 87612.16339, -7, 0", output);
        }

        /// <summary>
        /// Only the fourth slot changes: it is -2400 when the DUT reaches 6000 MHz and 0 when it
        /// stops at 2000 MHz.
        /// </summary>
        [Theory]
        [InlineData(6000, "1000, 250, 250, -2400, 0")]
        [InlineData(2000, "1000, 250, 250, 0, 0")]
        public void IqBoostCalStoresPowerLess5dBAndTheTargetToFloorGapUpTo3200MHzOrTheDutsMaximum(double maxFrequency_MHz, string boost)
        {
            var (exitCode, output) = HostRun.Run("240-IqBoostCal.json", "IqBoostCal", s => s["dut"]["maxFrequency_MHz"] = maxFrequency_MHz);
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ BOOST: " + boost, output);
        }

        [Fact]
        public void IqBoostCalFailsOnABenchWithoutItsPowerSensor()
        {
            // An empty instruments object leaves no LF_PAD power sensor, so lookup fails before
            // any measurement.
            var (exitCode, output) = HostRun.Run("240-IqBoostCal.json", "IqBoostCal", s => s["instruments"] = new JsonObject());
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: SubModuleService could not find a match for LF_PAD of type", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void IqPowerFloorStoresTheLowBandFloorUpTo3200MHz()
        {
            // Floor = 7 - 25.5 + 6 - power + vernier 0.4 dB, power = 16 dBm less the station's table.
            var (exitCode, output) = HostRun.Run("180-IqPowerFloor.json", "IqPowerFloor");
            Assert.Equal(0, exitCode);
            // The final -1 slot keeps the station's value, because that entry lies above 3200 MHz.
            Assert.Contains("Cal array IQ PWR FLOOR: 0.1, 0.4, 0.9, 2, -1", output);
        }

        /// <summary>
        /// Each row gives whether the firmware IQ cal returns an error, the expected exit code and
        /// a log line. With an error nothing above 3200 MHz is measured and the run fails.
        /// </summary>
        [Theory]
        [InlineData(false, 0, "IQ PWR FLOOR @ 6000 MHz: 3")]
        [InlineData(true, 1, "Measurement failed...writing ORIGINAL arrays")]
        public void IqPowerFloorHighBandMeasuresAbove3200MHzOnlyAfterTheFirmwareIqCalPasses(bool calIqError, int exitCode, string expected)
        {
            // The high band index: its 3.2 GHz entry at 36, its first entry above 20 GHz at 213.
            double[] index = Enumerable.Range(0, 214).Select(i => i < 36 ? 100e6 + i * 80e6 : i == 36 ? 3.2e9 : i == 37 ? 4.5e9 : i < 213 ? 6e9 + (i - 38) * 80e6 : 22e9).ToArray();
            var (code, output) = HostRun.Run("180-IqPowerFloor.json", "IqPowerFloor", s =>
            {
                s["flags"]["AdjustmentBand"] = "HighBand";
                // The bench keeps only a meter and a function generator.
                s["instruments"] = JsonNode.Parse("{ \"MM\": {}, \"FuncGen\": {} }");
                s["dut"]["options"] = new JsonArray("544");
                s["dut"]["vintage"] = "P3203";
                s["dut"]["calArrays"]["IQ PWR TGT INDEX"] = new JsonArray(index.Select(f => (JsonNode)f).ToArray());
                // The floor array is sized to match the index, with every entry -1.
                s["dut"]["calArrays"]["IQ PWR FLOOR"] = new JsonArray(index.Select(f => (JsonNode)(-1.0)).ToArray());
                // One term follows the DUT amplitude with gain 1. The other is a table over
                // frequency with points at 4500 and 6000 MHz.
                s["readings"]["MM.Power_dBm"] = JsonNode.Parse("[{ \"gain\": 1, \"of\": \"DUT.Amplitude_dBm\" }, { \"table\": [[4500, -29.6], [6000, -31.1]], \"of\": \"DUT.Frequency_MHz\" }]");
                if (calIqError)
                    s["dut"]["errorsOn"] = JsonNode.Parse("{ \":CAL:IQ\": [-220] }");
            });
            Assert.Equal(exitCode, code);
            Assert.Contains(expected, output);
            // Two floor lines are expected when the cal passes and none when it fails.
            Assert.Equal(calIqError ? 0 : 2, Regex.Matches(output, "IQ PWR FLOOR @").Count);
        }

        [Fact]
        public void PhaseCoherencyPassesWithEveryPortAbove10dBmBelowAndTheSamplerUnlocked()
        {
            var (exitCode, output) = HostRun.Run("599-PhaseCoherency.json", "PhaseCoherency");
            Assert.Equal(0, exitCode);
            Assert.Contains("Outcome: Pass", output);
            Assert.Contains("Power measured is -6.5 dBm.", output);
            Assert.Contains("Remove the H1G jumper and connect the Station RF cable to \"1 GHz OUT\" (H1G) port [Cont] -> Cont", output);
            // Four continue prompts are answered in a passing run.
            Assert.Equal(4, Regex.Matches(output, @"\[Cont\] -> Cont").Count);
        }

        [Fact]
        public void PhaseCoherencyRetriesALowPortWhileTheOperatorSaysYesAndFailsOnNo()
        {
            var (exitCode, output) = HostRun.Run("599-PhaseCoherency.json", "PhaseCoherency", s =>
            {
                // Sets the first table point of the first marker-level term to -20 dBm, below the
                // level the test name requires.
                s["readings"]["SpecAn.MarkerLevel_dBm"][0]["table"][0][1] = -20;
                // Answers are used in order: the fourth answers the first retry prompt (Yes), the
                // fifth the second (No).
                s["answers"] = new JsonArray("Cont", "Cont", "Cont", "Yes", "No", "Cont");
            });
            Assert.Equal(1, exitCode);
            // Two reads at -20 dBm: the first read and the one retry the Yes allows.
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
                // Successive queries return "0" and then "32". The first reply makes the algorithm
                // report the loop as locked; the retry sees it unlocked.
                s["dut"]["queries"][":STAT:QUES:FREQ:COND?"] = new JsonArray("0", "32");
                s["answers"] = new JsonArray("Cont", "Yes");
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("The " + loop + " loop is locked, but it should be unlocked at this time.", output);
            // H1S is checked twice: once first and once after the Yes retry.
            Assert.Equal(2, Regex.Matches(output, "Checking H1S port.").Count);
        }
    }
}
