using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>PowerClampCal, LbPowerClampCal, PsgAttenCal and LbfStepAttenCal on their stations.</summary>
    public class ClampAndAttenuatorAlgorithmTests
    {
        private const string PowerClamp = "195-PowerClampCal.json";
        private const string LbPowerClamp = "160-LbPowerClampCal.json";
        private const string Atten = "300-PsgAttenCal.json";
        private const string LbfStepAtten = "221-LbfStepAttenCal.json";

        /// <summary>The values of the cal array the run printed as changed.</summary>
        private static double[] CalArray(string output, string name)
        {
            Match line = Regex.Match(output, "^Cal array " + Regex.Escape(name) + ": (.*?)\r?$", RegexOptions.Multiline);
            Assert.True(line.Success, "No changed cal array " + name + " in:\n" + output);
            return line.Groups[1].Value.Split(", ").Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void AssertFailsAndKeepsTheOriginalArrays(int exitCode, string output)
        {
            Assert.Equal(1, exitCode);
            Assert.Contains("Outcome: Fail", output);
            Assert.DoesNotContain("Cal array", output);
        }

        // PowerClampCal: the detector rises 10 mV per clamp DAC count up to 150 and is flat above,
        // so each point's clamp edge is 150 whatever the stored start value. It also rises 50 uV
        // per level DAC count up to a knee at 50000 and 10 uV above: the 1EA case at 100 MHz
        // starts with the level DAC above the knee (compressed), guesses 1080 counts below it
        // (21.2 dBm is 1.2 dB over max spec power; linear there) and bisects between the two
        // down to a bracket of 100 counts or less.
        // From 50500 the last midpoint 50129 is compressed; from 50550 the midpoint 50112 is not,
        // the bracket's top 50145 is. The search ends there and leaves the level DAC at it.

        [Theory]
        [InlineData(50500, 50129)]
        [InlineData(50550, 50145)]
        public void PowerClampCalFindsTheClampEdgeAtEachPoint(double levelDac, double compressedAt)
        {
            var (exitCode, output) = HostRun.Run(PowerClamp, "PowerClampCal", s => s["dut"]["latches"]["ALC: LVL_DAC"] = levelDac);
            Assert.Equal(0, exitCode);
            Assert.Contains("Compressed ALC DAC level is " + compressedAt, output);
            Assert.Contains("Alc lvl DAC = " + compressedAt + ";", output);
            Assert.Contains("Cal array ALC POWER LIMIT: 150, 150, 150, 0", output);
            Assert.Contains("Cal array ALC POWER LIMIT 1EA: 150, 150, 150, 0", output);
        }

        [Fact]
        public void PowerClampCalWithOption521CalibratesItsHighPowerFilterAndProtectCases()
        {
            var (exitCode, output) = HostRun.Run(PowerClamp, "PowerClampCal", s => s["dut"]["options"] = new JsonArray("521", "1E1", "1EU"));
            Assert.Equal(0, exitCode);
            // 1EA above 700 MHz stays unclamped; LBF ON stops at 2 GHz.
            Assert.Contains("Cal array ALC POWER LIMIT 1EA: 150, 255, 255, 0", output);
            Assert.Contains("Cal array ALC POWER LIMIT LBF ON: 150, 150, 230, 0", output);
            Assert.Contains("Cal array ALC POWER LIMIT ATTEN PROTECT: 150, 150, 150, 0", output);
            Assert.DoesNotContain("Cal array ALC POWER LIMIT:", output);
        }

        [Theory]
        [InlineData(23.8, 182.4)]   // 1.8 dB over 24 dBm: 18 counts per dB
        [InlineData(25, 194)]       // 3 dB over: 36 counts for 2 dB, then 8 per dB
        public void PowerClampCalAddsTheCountsOfAClampPowerCappedAt24Dbm(double maxPowerSetting, double stored)
        {
            var (exitCode, output) = HostRun.Run(PowerClamp, "PowerClampCal", s => s["dut"]["calArrays"]["SYSTEM VALUES"][3] = maxPowerSetting);
            Assert.Equal(0, exitCode);
            double[] array = CalArray(output, "ALC POWER LIMIT");
            Assert.Equal(stored, array[0], 9);
            Assert.Equal(stored, array[1], 9);
            Assert.Equal(150, array[2], 9);   // above 2 GHz: not capped, no counts added
        }

        private static readonly Dictionary<string, Action<JsonNode>> PowerClampFaults = new Dictionary<string, Action<JsonNode>>
        {
            ["integrator railed"] = s => s["readings"]["DUT.Abus.ALC: INT_OUT_ABUS"].AsArray().Add(new JsonObject { ["value"] = 20 }),
            ["max spec power above clamp power"] = s => s["dut"]["maxSpecPower_dBm"]["false"] = JsonNode.Parse("[[100, 25]]"),
            ["detector flat in level DAC"] = s => s["readings"]["DUT.Abus.ALC: DET_LVL_ABUS"].AsArray().RemoveAt(1),
            ["no clamp edge below 255"] = s =>
            {
                s["vars"] = new JsonArray("ATTEN PROTECT");
                s["readings"]["DUT.Abus.ALC: DET_LVL_ABUS"][0]["table"] = JsonNode.Parse("[[0, 0.5], [300, 3.5]]");
            },
        };

        [Theory]
        [InlineData("integrator railed", "Instrument unable to level above 0 dBm.  Cal will fail.")]
        [InlineData("max spec power above clamp power", "dBm, is unlevel at or below the max  specified power level.  Cal will fail.")]
        [InlineData("detector flat in level DAC", "Something went wrong in FindCompressionPtSlopeMethod routine.  Did not converge")]
        [InlineData("no clamp edge below 255", "Can't find a Clamp DAC value at 100 MHz")]
        public void PowerClampCalFailsOnItsOwnChecks(string fault, string message)
        {
            var (exitCode, output) = HostRun.Run(PowerClamp, "PowerClampCal", PowerClampFaults[fault]);
            AssertFailsAndKeepsTheOriginalArrays(exitCode, output);
            Assert.Contains(message, output);
        }

        [Fact]
        public void PowerClampCalFailsWhenOnlyTheSecondPowerSearchFails()
        {
            // The integrator is offset beyond the offset DAC's reach while the ABUS is zeroed for the
            // second time: the second search of the first point fails, every other one passes.
            var (exitCode, output) = HostRun.Run(PowerClamp, "PowerClampCal", s => s["readings"]["DUT.Abus.ALC: INT_OUT_ABUS"].AsArray()
                .Add(new JsonObject { ["table"] = JsonNode.Parse("[[1, 0], [2, 9], [3, 0]]"), ["of"] = "DUT.Uses.ZeroAbusNode" }));
            AssertFailsAndKeepsTheOriginalArrays(exitCode, output);
            Assert.Contains("Unable to successfully do a power search at 19.8", output);
            Assert.DoesNotContain("@ 1000 MHz", output);
        }

        // LbPowerClampCal: its own sleeps take 1 s, and 0.8 s per point.

        /// <summary>Ends the sweep after its first point.</summary>
        private static void OnePoint(JsonNode s) { s["dut"]["calArrays"]["RF CHAIN INDEX"][51] = 4000e6; }

        [Fact]
        public void LbPowerClampCalSetsTheClampHalfADbBelowTheMaximumAndRestoresTheSyncConstant()
        {
            var (exitCode, output) = HostRun.Run(LbPowerClamp, "LbPowerClampCal", s => s["dut"]["calArrays"]["FREQ FRACN RF OUT SYNC CONST"][0] = 3);
            Assert.Equal(0, exitCode);
            // The clamp term falls 10 dB over 3000 counts: 0.5 dB down at 2850, within 0.05 dB (15 counts).
            double[] clamp = CalArray(output, "LOWBAND ANALOG OUTPUT CLAMP SNR");
            Assert.InRange(clamp[50], 2835, 2865);
            Assert.InRange(clamp[51], 2835, 2865);
            Assert.All(clamp.Take(50).Append(clamp[52]), value => Assert.Equal(0, value));
            // A sync constant other than 5 is resynced, and 5 is put back in cleanup.
            Assert.Contains("It is currently resyncing", output);
            Assert.Equal(new double[] { 5 }, CalArray(output, "FREQ FRACN RF OUT SYNC CONST"));
        }

        private static readonly Dictionary<string, Action<JsonNode>> LbPowerClampFaults = new Dictionary<string, Action<JsonNode>>
        {
            ["ALC search error"] = s =>
            {
                s["dut"]["errorsOn"] = new JsonObject { ["pow:alc:sear once"] = new JsonArray(-221) };
                s["dut"]["errorTexts"] = new JsonObject { ["-221"] = "Settings conflict" };
            },
            ["clamp never 0.5 dB down"] = s => s["readings"]["LF_PAD.Power_dBm"][3]["table"] = JsonNode.Parse("[[0, -0.2], [3000, 0]]"),
        };

        [Theory]
        [InlineData("ALC search error", "Error: power is not levelled Settings conflict")]
        [InlineData("clamp never 0.5 dB down", "LOWBAND ANALOG OUTPUT CLAMP SNR @ 1000 MHz: 0")]
        public void LbPowerClampCalFailsOnItsOwnChecks(string fault, string message)
        {
            var (exitCode, output) = HostRun.Run(LbPowerClamp, "LbPowerClampCal", s => { OnePoint(s); LbPowerClampFaults[fault](s); });
            AssertFailsAndKeepsTheOriginalArrays(exitCode, output);
            Assert.Contains(message, output);
        }

        // PsgAttenCal: the 40 dB cards (latches 4 and 16) measure 40.2 and 39.7 dB against the
        // 20 dB card (latch 8); each correction adds the 20 dB card's own.

        [Fact]
        public void PsgAttenCalAddsTheMeasured40DbCardsToTheOtherCards()
        {
            var (exitCode, output) = HostRun.Run(Atten, "PsgAttenCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ATTEN 30DB: 0.15, -0.1, 0.2, 0", output);
            Assert.Contains("Cal array ATTEN 40DB: -0.2, -0.5, 0, 0", output);
            Assert.Contains("Cal array ATTEN 80DB: 0.1, -0.5, 0.5, 0", output);
            Assert.Contains("Cal array ATTEN 115DB: 0.27, -0.63, 0.74, 0", output);
        }

        private static readonly Dictionary<string, Action<JsonNode>> AttenBenches = new Dictionary<string, Action<JsonNode>>
        {
            ["analog"] = s => s["dut"]["digital"] = false,
            ["option 567"] = s =>
            {
                s["dut"]["options"] = new JsonArray("1EU", "567");
                s["dut"]["calArrays"]["ATTEN 0DB 1"] = new JsonArray(0, 0, 0, 0);
                s["readings"]["SA.MarkerBandPower_dBm"][1]["table"] = JsonNode.Parse("[[0, 0], [4, -20.1], [8, -20.2], [28, -60.3]]");
            },
            ["V-band sensor"] = s =>
            {
                s["flags"]["AdjustmentBand"] = "VBand";
                s["instruments"] = new JsonObject { ["V-Band"] = new JsonObject() };
                s["dut"]["maxFrequency_MHz"] = 67000;
                s["dut"]["calArrays"]["ATTEN FREQ INDEX"] = JsonNode.Parse("[10e6, 50000e6, 60000e6, 67000e6]");
                JsonArray terms = s["readings"]["SA.MarkerBandPower_dBm"].DeepClone().AsArray();
                terms.RemoveAt(2);   // the analyzer's flatness
                s["readings"]["V-Band.Power_dBm"] = terms;
            },
        };

        [Theory]
        // 10 and 20 dB cards from ATTEN 15DB and 25DB less ATTEN 5DB; only the odd steps.
        [InlineData("analog", "Cal array ATTEN 115DB: 0.37, -0.71, 0.58, 0", "Cal array ATTEN 30DB")]
        // 20 dB cards of 20.1, 20.2 dB and a 60 dB card of 60.3 dB, in 10 dB steps to 90 dB.
        [InlineData("option 567", "Cal array ATTEN 80DB: 0.4, 0.1, 0.6, 0", "Cal array ATTEN 35DB")]
        // The points above 50 GHz only, read by the V-band sensor.
        [InlineData("V-band sensor", "Cal array ATTEN 80DB: 0, 0, 0.5, -0.1", "Power Measured at Reference Step at 50000")]
        public void PsgAttenCalMeasuresTheCardsOfItsBench(string bench, string written, string absent)
        {
            var (exitCode, output) = HostRun.Run(Atten, "PsgAttenCal", AttenBenches[bench]);
            Assert.Equal(0, exitCode);
            Assert.Contains(written, output);
            Assert.DoesNotContain(absent, output);
        }

        [Fact]
        public void PsgAttenCalFailsOnACardErrorOver3Db()
        {
            var (exitCode, output) = HostRun.Run(Atten, "PsgAttenCal", s => s["readings"]["SA.MarkerBandPower_dBm"][1]["table"][2][1] = -44);
            AssertFailsAndKeepsTheOriginalArrays(exitCode, output);
            Assert.Contains("Too much error measured in \"40 dB\" card.  Cal will fail.", output);
            Assert.DoesNotContain("at 1000 MHz", output);
        }

        // LbfStepAttenCal: step j reads e(j) dB off nominal; the correction is e(j) times the
        // sensitivity (400, 300, 440 counts) over 5, rounded.

        [Fact]
        public void LbfStepAttenCalWritesEachStepsErrorInOffsetDacCounts()
        {
            var (exitCode, output) = HostRun.Run(LbfStepAtten, "LbfStepAttenCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array LB STEP ATTN 1DB CORR: -2, -1, -2, 20", output);
            Assert.Contains("Cal array LB STEP ATTN 8DB CORR: 5, 4, 5, 20", output);
            Assert.Contains("Cal array LB STEP ATTN 16DB CORR: -14, -11, -16, 20", output);
        }

        [Fact]
        public void LbfStepAttenCalFromStep2WritesEachStepToItsOwnArray()
        {
            var (exitCode, output) = HostRun.Run(LbfStepAtten, "LbfStepAttenCal", s => s["vars"] = new JsonArray("LB STEP ATTEN CAL", 2, 16));
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array LB STEP ATTN 2DB CORR: 2, 1, 2, 20", output);
            Assert.Contains("Cal array LB STEP ATTN 3DB CORR: -0, -0, -0, 20", output);
            Assert.Contains("Cal array LB STEP ATTN 16DB CORR: -14, -11, -16, 20", output);
            Assert.DoesNotContain("Cal array LB STEP ATTN 1DB CORR", output);
        }

        [Fact]
        public void LbfStepAttenCalFailsWhenTheOffsetDacCannotNullTheAlc()
        {
            // The integrator's zero lies at 4000 counts, above the DAC's 3000.
            var (exitCode, output) = HostRun.Run(LbfStepAtten, "LbfStepAttenCal", s => s["readings"]["DUT.Abus.ALC: INT_OUT_ABUS"][1]["value"] = -20);
            AssertFailsAndKeepsTheOriginalArrays(exitCode, output);
            Assert.Contains("LB STEP ATTN 16DB CORR @ 3200 MHz", output);
        }

        [Fact]
        public void LbfStepAttenCalMeasuresNothingOnAnAnalogUnit()
        {
            var (exitCode, output) = HostRun.Run(LbfStepAtten, "LbfStepAttenCal", s => s["dut"]["digital"] = false);
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("Frequency(MHz)", output);
            Assert.DoesNotContain("Cal array", output);
        }
    }
}
