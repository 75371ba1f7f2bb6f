using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IQ time skew algorithms, RF and baseband (issue 15). Each condition of an active IQ filter sleeps over 15 s in
    /// the algorithms' own code, so the passing runs here turn every filter off (-1): they run the attenuator cal and
    /// the closing write. The station files' own runs (one filter on) measure the tones.
    /// </summary>
    public class IqTimeSkewAlgorithmTests
    {
        private const string Rf = "565-IQTimeSkewRFCalMeas.json";
        private const string Bb = "570-IQTimeSkewBaseBandCalMeas.json";

        private static readonly Dictionary<string, Action<JsonNode>> Changes = new Dictionary<string, Action<JsonNode>>
        {
            ["rf filters off"] = s => s["dut"]["calArrays"]["IQ OUT FILT FREQ"] = new JsonArray(-1, -1, -1, -1),
            ["rf I reference"] = s => s["readings"]["DUT.Abus.IQM: 4G_MOD_OUT_I_ABUS"][1]["product"][0]["value"] = -0.375,
            ["rf Q reference"] = s => s["readings"]["DUT.Abus.IQM: 4G_MOD_OUT_Q_ABUS"][1]["product"][0]["value"] = -0.375,
            ["rf cal consts unset"] = s => s["dut"]["calArrays"]["IQ CAL CONSTS"][0] = 0,
            ["rf filter 30 MHz"] = s => s["dut"]["calArrays"]["IQ OUT FILT FREQ"] = new JsonArray(30e6, -1, -1, -1),
            ["rf I/Q off"] = s => s["dut"]["queries"]["DM:STATE?"] = new JsonArray("0"),
            ["bb filters off"] = s => s["dut"]["calArrays"]["IQ BB EXT OUT FILT FREQ"] = new JsonArray(-1, -1, -1, -1),
            ["bb I reference"] = s => s["readings"]["DUT.Abus.IQM: EXT_OUT_I_ABUS"][1]["product"][0]["value"] = -0.375,
            ["bb filter 2.1 MHz"] = s => s["dut"]["calArrays"]["IQ BB EXT OUT FILT FREQ"] = new JsonArray(2.1e6, -1, -1, -1),
            ["bb path 1 not routed"] = s =>
            {
                s["dut"]["statesOn"].AsObject().Remove("SOURCE:DM:SOURCE1 BBG1");
                s["dut"]["latches"] = new JsonObject { ["IQM: PATH1_SEL"] = 5 };
            },
        };

        [Fact]
        public void IQTimeSkewRFCalMeasFillsTheAttenuatorArraysFromEachGainBitsFineDacStep()
        {
            var (exitCode, output) = HostRun.Run(Rf, "IQTimeSkewRFCalMeas", Changes["rf filters off"]);
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ BB I PATH 1 ATTEN: 8192, 2048, 30, -50, 80, -120, 0, 200", output);
            Assert.Contains("Cal array IQ BB Q PATH 1 ATTEN: 8200, 2040, -20, 40, -60, 100, 0, -150", output);
            Assert.Contains("Cal array IQ TIME SKEW CAL FACTORS: 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0", output);
        }

        [Theory]
        [InlineData("rf I reference", "The I reference value measured is out of expected range. Limit is <= 0.2, Measured value is 0.25.")]
        [InlineData("rf Q reference", "The Q reference value measured is out of expected range. Limit is <= 0.2, Measured value is 0.25.")]
        [InlineData("rf cal consts unset", "IQ CAL CONSTS array is not properly defaulted.")]
        [InlineData("rf filter 30 MHz", "Unrecognized filter frequency, 30000000, has been selected")]
        [InlineData("rf I/Q off", "I/Q must be active when performing an I/Q Adjustment")]
        public void IQTimeSkewRFCalMeasFailureRestoresEveryArrayItWrote(string change, string message)
        {
            var (exitCode, output) = HostRun.Run(Rf, "IQTimeSkewRFCalMeas", Changes[change]);
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: " + message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void IQTimeSkewBaseBandCalMeasFillsTheAttenuatorArraysFromEachGainBitsFineDacStep()
        {
            var (exitCode, output) = HostRun.Run(Bb, "IQTimeSkewBaseBandCalMeas", Changes["bb filters off"]);
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ BB I EXT OUT ATTEN: 8192, 2048, 30, -50, 80, -120, 0, 200", output);
            Assert.Contains("Cal array IQ BB Q EXT OUT ATTEN: 8200, 2040, -20, 40, -60, 100, 0, -150", output);
            Assert.Contains("Cal array IQ TIME SKEW CAL FACTORS: 1, 0, 0, 0, 0, 0, 0, 0, 0", output);
        }

        [Theory]
        [InlineData("bb I reference", "The I reference value measured is out of expected range. Limit is <= 0.2, Measured value is 0.25.")]
        [InlineData("bb filter 2.1 MHz", "(2100000) is an unrecongnized filter frequency")]
        [InlineData("bb path 1 not routed", "Incorrect Path1 hardware setup by firmware")]
        public void IQTimeSkewBaseBandCalMeasFailureRestoresEveryArrayItWrote(string change, string message)
        {
            var (exitCode, output) = HostRun.Run(Bb, "IQTimeSkewBaseBandCalMeas", Changes[change]);
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: " + message, output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
