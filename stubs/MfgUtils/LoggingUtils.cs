// Stand-in for the manufacturing utility library's logging (Agilent.Apa.MfgTools.MfgUtils):
// every line is kept in order so that the host can print the run's log.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public enum LogVerbosityEnum
    {
        AbovePass, Basic, Brief, CimExtended, DEBUG, DETAILED, Debug, DebugExtra, DebugInfo, Default, Detail, Detailed,
        Development, Diagnostic, EngHigh, Error, Errors, ErrorsOnly, EverythingLevelVerbose, ExtraSummary, FAIL, FAILURE,
        Failure, Full, General, HIGH, INFORMATION, Info, Inform, L, L1, L3, Low, MINIMAL, Medium, Minimal, NORMAL, NoLogging, None,
        Normal, PassFail, Production, ProgressChanged, Quiet, SPECIALDETAILED, Terse, TestStepFunction, VERBOSE,
        VERY_DETAILED, Verbose, Verbosity_Minimal, Verbosity_Normal, detail, general
    }

    public static class LoggingUtils
    {
        /// <summary>The lines written since the log was last cleared.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            lock (Lines) Lines.Add(text);
        }

        /// <summary>Logs the start of a step that may take up to the given number of seconds.</summary>
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text, double expectedDuration_s)
        {
            WriteTextBasedOnVerbosity(verbosity, string.Format("{0} (up to {1} s)", text, expectedDuration_s));
        }

        public static void logErrorMessage(string source, string message)
        {
            WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, source + ": " + message);
        }
    }
}
