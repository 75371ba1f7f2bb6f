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
        private const string AttenFolder = @"R:\Corazon2\57D_CalArrays\SN20_original\Atten Arrays\";
        private const string LbFolder = @"R:\Corazon2\67D_Defaults\LbArrays\";
        private static readonly string[] LbArrays = { "OUTPUT GAIN ADJUST 2", "OUTPUT GAIN ADJUST 3", "ALC MOD GAIN", "ALC MOD GAIN 3", "ALC MOD BIAS 1", "ALC MOD BIAS 2", "ALC MOD BIAS 3", "ALC MOD BIAS 4" };

        [Fact]
        public void CalArrayExtractionWritesEachAttenArrayToItsCsvFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", workingDirectory: folder);
            Assert.Equal(0, exitCode);
            Assert.Equal(10, Directory.GetFiles(folder, "*.csv").Length);
            Assert.Equal(new[] { "Serial Number,US00000999", "25.1", "25.2", "25.3" }, File.ReadAllLines(Path.Combine(folder, AttenFolder + "ATTEN 25DB.csv")));
            Assert.Equal(new[] { "Serial Number,US00000999", "115.1", "115.2", "115.3" }, File.ReadAllLines(Path.Combine(folder, AttenFolder + "ATTEN 115DB.csv")));
        }

        [Fact]
        public void CalArrayExtractionStopsAtAMissingArrayAndStillPasses()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var (exitCode, output) = HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", s => s["dut"]["calArrays"].AsObject().Remove("ATTEN 65DB"), folder);
            Assert.Equal(0, exitCode);
            Assert.Contains("CalArrayExtraction.cs: The DUT holds no cal array named ATTEN 65DB", output);
            Assert.Equal(new[] { "25", "35", "45", "55" }, Directory.GetFiles(folder).Select(f => f.Split("ATTEN ")[1].Split("DB")[0]).OrderBy(int.Parse));
        }

        [Fact]
        public void CalArrayDLfromCsvLoadsEntries0To79OfEachCsv()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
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
            Assert.Equal(0, HostRun.Run("999-CalArrayExtraction.json", "CalArrayExtraction", workingDirectory: folder).ExitCode);
            var (exitCode, output) = HostRun.Run("998-CalArrayDLfromCsv.json", "CalArrayDLfromCsv", workingDirectory: folder);
            Assert.Equal(0, exitCode);
            Assert.Equal(10, Directory.GetFiles(folder, "*.csv").Length);
            Assert.Contains($"CalArrayDLfromCsv.cs: Could not find file '{Path.Combine(folder, LbFolder)}OUTPUT GAIN ADJUST 2.csv'", output);
            Assert.DoesNotContain("Downloading OUTPUT GAIN ADJUST 3", output);
            Assert.Contains("Outcome: Done", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
