using System;
using System.IO;
using System.Text.Json.Nodes;
using Host;
using Xunit;

// The host runs one algorithm at a time; the log it prints is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs an algorithm through the host entry, on a station file of stubs/stations changed by the test, in the
    /// given working directory or else in a new temporary one, removed after the run (the files an algorithm
    /// writes land there).
    /// </summary>
    public static class HostRun
    {
        public static string Stations = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/stations");

        public static (int ExitCode, string Output) Run(string station, string className, Action<JsonNode> change = null, string workingDirectory = null)
        {
            JsonNode json = JsonNode.Parse(File.ReadAllText(Path.Combine(Stations, station)));
            change?.Invoke(json);
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json.ToJsonString());
            StringWriter output = new StringWriter();
            string previous = Environment.CurrentDirectory;
            string folder = workingDirectory ?? Directory.CreateTempSubdirectory().FullName;
            Environment.CurrentDirectory = folder;
            int exitCode;
            try
            {
                exitCode = TestExecutive.Run(path, className, output);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                File.Delete(path);
                if (workingDirectory == null)
                    Directory.Delete(folder, true);
            }
            return (exitCode, output.ToString());
        }
    }
}
