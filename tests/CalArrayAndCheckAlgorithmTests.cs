/*
 * Drives the cal array transfers, the self test, the vernier check and CoraxDownloadMeas through
 * HostRun.Run, then checks exit codes, the printed lines and, for the transfers, the CSV files.
 * Each transfer test gets a fresh temporary working directory. Some tests seed that directory with
 * CSVs or run an extraction into it first, so the write must come before the run that reads it.
 * The self test and Corax variants change one query answer, latch or reading to choose the branch
 * under test.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CalArrayExtraction, CalArrayDLfromCsv, SelfTest, NomVernierCheck and CoraxDownloadMeas. The
    /// cal array files' Windows paths are plain file names here, so they land in the working directory.
    /// </summary>
    public class CalArrayAndCheckAlgorithmTests
    {
        /// <summary>
        /// Prefixes of the CSV names: extraction writes under the first and download reads under
        /// the second. The tests append an array name and .csv to find each file in the folder.
        /// </summary>
        private const string AttenFolder = @"R:\Corazon2\57D_CalArrays\SN20_original\Atten Arrays\";
        private const string LbFolder = @"R:\Corazon2\67D_Defaults\LbArrays\";
        /// <summary>
        /// The eight arrays the download reads, with the first tried first. The seeding loop gives
        /// array k values starting at 1000(k+1).
        /// </summary>
        private static readonly string[] LbArrays = { "OUTPUT GAIN ADJUST 2", "OUTPUT GAIN ADJUST 3", "ALC MOD GAIN", "ALC MOD GAIN 3", "ALC MOD BIAS 1", "ALC MOD BIAS 2", "ALC MOD BIAS 3", "ALC MOD BIAS 4" };

        [Fact]
        public void CalArrayExtractionWritesEachAttenArrayToItsCsvFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", workingDirectory: folder);
            Assert.Equal(0, exitCode);
            // Ten ATTEN CSVs, 25 to 115 dB in 10 dB steps. Each file is a serial number line
            // followed by one value per line.
            Assert.Equal(10, Directory.GetFiles(folder, "*.csv").Length);
            Assert.Equal(new[] { "Serial Number,US00000999", "25.1", "25.2", "25.3" }, File.ReadAllLines(Path.Combine(folder, AttenFolder + "ATTEN 25DB.csv")));
            Assert.Equal(new[] { "Serial Number,US00000999", "115.1", "115.2", "115.3" }, File.ReadAllLines(Path.Combine(folder, AttenFolder + "ATTEN 115DB.csv")));
        }

        [Fact]
        public void CalArrayExtractionStopsAtAMissingArrayAndStillPasses()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Removing ATTEN 65DB stops the extraction at that array, so only 25 to 55 dB are
            // written, and the exit code is still 0.
            var (exitCode, output) = HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", s => s["dut"]["calArrays"].AsObject().Remove("ATTEN 65DB"), folder);
            Assert.Equal(0, exitCode);
            Assert.Contains("CalArrayExtraction.cs: The DUT holds no cal array named ATTEN 65DB", output);
            // The dB figure is cut from each name between "ATTEN " and "DB" and sorted as an
            // integer, so the order GetFiles returns does not matter.
            Assert.Equal(new[] { "25", "35", "45", "55" }, Directory.GetFiles(folder).Select(f => f.Split("ATTEN ")[1].Split("DB")[0]).OrderBy(int.Parse));
        }

        [Fact]
        public void CalArrayDLfromCsvLoadsEntries0To79OfEachCsv()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Each CSV holds the serial line and 81 values. For k = 0 these are 1000 to 1080.
            for (int k = 0; k < LbArrays.Length; k++)
                File.WriteAllLines(Path.Combine(folder, LbFolder + LbArrays[k] + ".csv"),
                    new[] { "Serial Number,US00000998" }.Concat(Enumerable.Range(0, 81).Select(i => (1000 * (k + 1) + i).ToString())));
            var (exitCode, output) = HostRun.Run("998-CalArrayDLfromCsv.json", "CalArrayDLfromCsv", workingDirectory: folder);
            Assert.Equal(0, exitCode);
            Assert.Contains("Outcome: Done", output);
            for (int k = 0; k < LbArrays.Length; k++)
                Assert.Contains($"Cal array {LbArrays[k]}: {string.Join(", ", Enumerable.Range(1000 * (k + 1), 80))}, 0\n", output.Replace("\r", ""));
        }

        [Fact]
        public void CalArrayDLfromCsvAfterCalArrayExtractionFindsNoneOfItsFilesAndChangesNothing()
        {
            // The extraction writes the ATTEN arrays under 57D_CalArrays; the download reads LB arrays under 67D_Defaults.
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The extraction's ten CSVs are in the folder before the download starts, but none of
            // them has a name the download looks for.
            Assert.Equal(0, HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", workingDirectory: folder).ExitCode);
            var (exitCode, output) = HostRun.Run("998-CalArrayDLfromCsv.json", "CalArrayDLfromCsv", workingDirectory: folder);
            Assert.Equal(1, exitCode);
            // Still ten files, so the failed download created none.
            Assert.Equal(10, Directory.GetFiles(folder, "*.csv").Length);
            // The first LB array's file is missing, so the download stops there and never tries
            // the second array.
            Assert.Contains($"CalArrayDLfromCsv.cs: Could not find file '{Path.Combine(folder, LbFolder)}OUTPUT GAIN ADJUST 2.csv'", output);
            Assert.DoesNotContain("Downloading OUTPUT GAIN ADJUST 3", output);
            Assert.Contains("Outcome: Fail", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void SelfTestPassesAndLogsEachDetailAgainstItsLimits()
        {
            var (exitCode, output) = HostRun.Run("575-SelfTest.json", "SelfTest");
            Assert.Equal(0, exitCode);
            Assert.Contains("----------------------------------Power Supply----------------------------------", output);
            // Each detail line holds the test number, name, reading, low limit, high limit and P
            // in fixed-width columns.
            Assert.Contains("101  |+15V supply                    |15.02        |14.5      |15.5      |P", output);
            Assert.Contains("101  |-15V supply                    |-14.97       |-15.5     |-14.5     |P", output);
            // Test 205 has no limits, which are logged as NaN, and it still passes.
            Assert.Contains("205  |VCO tune                       |3.1          |NaN       |NaN       |P", output);
        }

        /// <summary>
        /// Per the rows, *TST? answering 1 or an empty test list fails the run. Among the statuses,
        /// only FAIL on test 205 (the last test) fails it: 101 FAIL, 205 NOTRUN, an unknown BUSY
        /// and an empty details answer all still pass.
        /// </summary>
        [Theory]
        [InlineData("*TST?=1", "Fail", "RunSelfTest(): Self test failure")]
        [InlineData("DIAG:TEST:LIST?=0", "Fail", "Executing DUT self test")]
        [InlineData("DIAG:TEST:STATUS? 205=FAIL", "Fail", "Details of test number 205:  FAIL")]
        [InlineData("DIAG:TEST:STATUS? 101=FAIL", "Pass", "Details of test number 101:  FAIL")]
        [InlineData("DIAG:TEST:STATUS? 101=FAIL;DIAG:TEST:STATUS? 205=NOTRUN", "Pass", "Details of test number 205:  NOTRUN")]
        [InlineData("DIAG:TEST:STATUS? 205=BUSY", "Pass", "Unknown self test status: BUSY")]
        [InlineData("DIAG:TEST:DETAILS?=", "Pass", "Details of test number 205:  PASS")]
        public void SelfTestOutcomeFollowsTheSelfTestAndTheLastTestsStatus(string answers, string outcome, string logged)
        {
            var (exitCode, output) = HostRun.Run("575-SelfTest.json", "SelfTest", s =>
            {
                // Each ';'-separated "query=answer" pair replaces that query's answer list with
                // the single answer. The fifth row, for example, sets both 101 and 205.
                foreach (string answer in answers.Split(';'))
                    s["dut"]["queries"][answer.Split('=')[0]] = new JsonArray(answer.Split('=')[1]);
            });
            // Pass means exit code 0 and Fail means 1.
            Assert.Equal(outcome == "Pass" ? 0 : 1, exitCode);
            Assert.Contains("Outcome: " + outcome, output);
            Assert.Contains(logged, output);
        }

        [Fact]
        public void NomVernierCheckReportsMeasurementFailed()
        {
            var (exitCode, output) = HostRun.Run("101-NomVernierCheck.json", "NomVernierCheck");
            // Unchanged, the station's vernier check fails its measurement, writes the original
            // arrays and exits with 1.
            Assert.Equal(1, exitCode);
            Assert.Contains("Measurement failed...writing ORIGINAL arrays", output);
            Assert.Contains("Outcome: MeasurementFailed", output);
        }

        [Fact]
        public void CoraxDownloadMeasWritesTheEepromValuesAndTheDetectorSearchResults()
        {
            var (exitCode, output) = HostRun.Run("521-CoraxDownloadMeas.json", "CoraxDownloadMeas");
            Assert.Equal(0, exitCode);
            Assert.Contains("Eeprom Date = 15/6/2008", output);
            Assert.Contains("Cal array IQ 20 MIXER BIAS 1: 1020, 1173, 1137, 1095", output);
            Assert.Contains("Cal array OUTPUT IQ 20 PRELEVEL 1: 255, 255, 255, 255", output);
            Assert.Contains("Cal array OUTPUT IQ 20 PRELEVEL 2: 0, 0, 0, 0", output);
            Assert.Contains("Cal array OUTPUT IQ 20 PRELEVEL 3: 104, 135, 127, 119", output);
            // 22 and 26 GHz: the DAC where 0.0002 V per step plus the frequency's offset reaches 0.25 and 0.30 V.
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 1: 1, 1100, 1200, 1300, 1400, 1190, 1520, 1", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 2: 2, 510, 548, 610, 685, 552, 568, 538", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 3: 3, 594, 572, 534, 489, 569, 559, 578", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 4: 4, 1100, 1200, 1300, 1400, 1190, 1520, 1", output);
        }

        // FPGA revision 4 reads the older layout's 292 words of the same block (revision 5 reads its first 279):
        // VBLO at the same words, prelevel one word later and gain 2 two words later (so 2 and 10 more on the rising
        // blocks), the CW gain words 274-277 (3000 to 4500) and the detector words 278 and 279 (0.5 and 0.55 V).
        [Fact]
        public void CoraxDownloadMeasReadsTheOlderLayoutBelowFpgaRevision5()
        {
            // Revision 4 selects the older layout described above.
            var (exitCode, output) = HostRun.Run("521-CoraxDownloadMeas.json", "CoraxDownloadMeas", s => s["dut"]["latches"]["MID: IQ20_FPGA_REV"] = 4);
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ 20 MIXER BIAS 1: 1020, 1173, 1137, 1095", output);
            // Prelevel 3 comes one word later, which here is 2 more than under revision 5 (104
            // becomes 106).
            Assert.Contains("Cal array OUTPUT IQ 20 PRELEVEL 3: 106, 137, 129, 121", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 1: 1, 3000, 3500, 4000, 4500, 2440, 2770, 1", output);
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 2: 2, 520, 558, 620, 695, 562, 578, 548", output);
            // Gain adjust 3 repeats gain adjust 2.
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 3: 3, 520, 558, 620, 695, 562, 578, 548", output);
        }

        [Theory]
        // Up to 20 GHz: no search, each point above 20 GHz copies the one before.
        [InlineData(20000, 0.0002, "1, 1100, 1200, 1300, 1400, 1400, 1400, 1400")]
        // The detector never reaches its target: the search's last setting (its upper limit) is stored.
        [InlineData(30000, 0.00005, "1, 1100, 1200, 1300, 1400, 3000, 3000, 1")]
        public void CoraxGainAdjust1AboveTwentyGHz(double maxFrequency_MHz, double detectorGain, string gainAdjust1)
        {
            var (exitCode, output) = HostRun.Run("521-CoraxDownloadMeas.json", "CoraxDownloadMeas", s =>
            {
                s["dut"]["maxFrequency_MHz"] = maxFrequency_MHz;
                // The gain is the detector's volts per DAC step. At 0.00005 the search never
                // reaches the target before its upper limit.
                s["readings"]["DUT.Abus.MID: IQ20_TC672RF_ABUS"][0]["gain"] = detectorGain;
            });
            Assert.Equal(0, exitCode);
            // Gain adjust 4 must repeat gain adjust 1 after its leading index: Substring(1) drops
            // the 1 so that 4 stands in its place.
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 1: " + gainAdjust1 + "\n", output.Replace("\r", ""));
            Assert.Contains("Cal array OUTPUT GAIN ADJUST 4: 4" + gainAdjust1.Substring(1) + "\n", output.Replace("\r", ""));
        }
    }
}
