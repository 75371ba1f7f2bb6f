using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IQ time skew algorithms, RF and baseband. Each condition of an active IQ filter sleeps over 15 s in
    /// the algorithms' own code, so the passing runs keep the stations' one filter on, whose conditions are the fewest
    /// the code runs for a filter (RF: both polarities in both bands, about 70 s; baseband: both paths, about 40 s).
    /// </summary>
    public class IqTimeSkewAlgorithmTests
    {
        private const string Rf = "565-IQTimeSkewRFCalMeas.json";
        private const string Bb = "570-IQTimeSkewBaseBandCalMeas.json";

        private static readonly Dictionary<string, Action<JsonNode>> Changes = new Dictionary<string, Action<JsonNode>>
        {
            ["rf I reference"] = s => s["readings"]["DUT.Abus.IQM: 4G_MOD_OUT_I_ABUS"][1]["product"][0]["value"] = -0.375,
            ["rf Q reference"] = s => s["readings"]["DUT.Abus.IQM: 4G_MOD_OUT_Q_ABUS"][1]["product"][0]["value"] = -0.375,
            ["rf cal consts unset"] = s => s["dut"]["calArrays"]["IQ CAL CONSTS"][0] = 0,
            ["rf filter 30 MHz"] = s => s["dut"]["calArrays"]["IQ OUT FILT FREQ"] = new JsonArray(30e6, -1, -1, -1),
            ["rf I/Q off"] = s => s["dut"]["queries"]["DM:STATE?"] = new JsonArray("0"),
            ["bb I reference"] = s => s["readings"]["DUT.Abus.IQM: EXT_OUT_I_ABUS"][1]["product"][0]["value"] = -0.375,
            ["bb filter 2.1 MHz"] = s => s["dut"]["calArrays"]["IQ BB EXT OUT FILT FREQ"] = new JsonArray(2.1e6, -1, -1, -1),
            ["bb path 1 not routed"] = s =>
            {
                s["dut"]["statesOn"].AsObject().Remove("SOURCE:DM:SOURCE1 BBG1");
                s["dut"]["latches"] = new JsonObject { ["IQM: PATH1_SEL"] = 5 };
            },
        };

        // The station's one filter (F1, through) runs its four conditions: Normal and Invert polarity, each at 750 MHz
        // (low) and 5 GHz (alt). The analyzer reads each IQ tone 10*log10(1 + b^2 - 2b*sin(theta)) dB above the I tone
        // (b the Q tone over the I tone, in volts), so the code's arcsine gives back theta = 2*pi*tau*f at each tone
        // offset f (-2*pi*tau*f under Normal, whose skew the code negates), with tau 0.154 ns (Normal low), 0.308 ns
        // (Normal alt), 0.231 ns (Invert low) and 0.385 ns (Invert alt). The -40 MHz tone isn't measured and takes the
        // -36 MHz tone's theta: with the offsets' sum of squares 12320 MHz^2, that scales the fitted slope by
        // 1 - 40 * 4 / 12320 = 76/77, so the factors are 76/77 of tau: 0.152, 0.304, 0.228 and 0.38 ns, in slots 9, 13, 17
        // and 21 (the condition's index + 9); slot 0 is 1. Attenuator arrays: the ABUS reading's step at each gain bit,
        // g(2^k) - g(2^k - 1) in fine DAC steps of 1/16384 V, is that bit's delta (I 1788, 1988, 2228, 1948, 2128, 2018;
        // Q 2250, 2100, 1900, 2120, 1980, 2060), which give K6 down to K1; K0 is the reading's offset in fine DAC steps
        // (0.5 and 0.50048828125 V: 8192 and 8200).
        [Fact]
        public void IQTimeSkewRFCalMeasFitsEachConditionsTimeSkewFromTheTonePhases()
        {
            var (exitCode, output) = HostRun.Run(Rf, "IQTimeSkewRFCalMeas");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ BB I PATH 1 ATTEN: 8192, 2048, 30, -50, 80, -120, 0, 200", output);
            Assert.Contains("Cal array IQ BB Q PATH 1 ATTEN: 8200, 2040, -20, 40, -60, 100, 0, -150", output);
            Assert.Contains("Cal array IQ TIME SKEW CAL FACTORS: 1, 0, 0, 0, 0, 0, 0, 0, 0, 0.152, 0, 0, 0, 0.304, 0, 0, 0, 0.228, 0, 0, 0, 0.38, 0, 0, 0", output);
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

        // The station's one filter (F1, 40 MHz) runs its two conditions, path 1 and path 2. The spur that the skew search
        // reads (at full span) is least at a delay of 0.25 ns on path 1 (ext out select 0) and 0.75 ns on path 2 (1);
        // the golden-section search stops within its tolerance (sqrt(0.001) + 0.003 / 3, about 0.033 ns) of each, at
        // 0.244 and 0.76 ns, kept in slots 1 and 5 (the condition's index + 1); slot 0 is 1. The attenuator arrays come
        // as in the RF test, from the same gain tables.
        [Fact]
        public void IQTimeSkewBaseBandCalMeasSearchesEachPathsTimeSkew()
        {
            var (exitCode, output) = HostRun.Run(Bb, "IQTimeSkewBaseBandCalMeas");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array IQ BB I EXT OUT ATTEN: 8192, 2048, 30, -50, 80, -120, 0, 200", output);
            Assert.Contains("Cal array IQ BB Q EXT OUT ATTEN: 8200, 2040, -20, 40, -60, 100, 0, -150", output);
            Assert.Contains("Cal array IQ TIME SKEW CAL FACTORS: 1, 0.244, 0, 0, 0, 0.76, 0, 0, 0", output);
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
