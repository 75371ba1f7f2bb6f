/*
 * Runs the pretune and KV-versus-frequency calibrations through the host. Each test edits
 * firmware, options, error queues, latches, cal arrays, vars and reading tables in the station
 * JSON to steer the algorithm into its pass branch or one of its failure branches. Checks cover
 * the exit code, log text and printed cal arrays; every failing run here that checks arrays finds
 * none printed.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>Pretune and KV-versus-frequency algorithms. Their own sleeps set how long each run takes.</summary>
    public class PretuneAlgorithmTests
    {
        [Theory]
        [InlineData("C.06.20", null, 0, "Outcome: Pass")]
        [InlineData("C.06.20", -300, 1, "Outcome: Fail")]
        [InlineData("C.06.16", null, 1, "Error: Firmware version needs to be greater or equal to C.06.17")]
        public void UnyOffsetLoopPretuneInternalFirmwareCalPassesOnlyWhenTheFirmwareCalLeavesNoError(string firmware, int? error, int expectedExitCode, string expected)
        {
            // The firmware string is set per row. Only the second row queues error -300 for the
            // offset adjust command, and that error alone turns a pass into a fail. C.06.16 is
            // refused for being below C.06.17 before the firmware cal runs.
            var (exitCode, output) = HostRun.Run("416-UnyOffsetLoopPretuneInternalFirmwareCal.json", "UnyOffsetLoopPretuneInternalFirmwareCal", s =>
            {
                s["dut"]["firmware"] = firmware;
                if (error != null)
                    s["dut"]["errorsOn"] = new JsonObject { [":SERV:ADJ:OFFS"] = new JsonArray(error.Value) };
            });
            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void UnyFracnPretuneCalStepsEachDacIntoTheWindow()
        {
            // Up from 2000 to 2010, down from 2020 to 2015, and 2019 kept: its reading is already in (0, 3.5 mV).
            var (exitCode, output) = HostRun.Run("410-UnyFracnPretuneCal.json", "UnyFracnPretuneCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("DAC= 2015 Abus= -0.002", output);
            Assert.Contains("Cal array FREQ FRACN PRETUNE DAC: 2010, 2015, 2019", output);
        }

        [Theory]
        [InlineData(25, "Unable to adjust FracN pretune DAC. Value too high.")]
        [InlineData(-1, "Unable to adjust FracN pretune DAC. Value too low.")]
        public void UnyFracnPretuneCalFailsWhenThePretuneLiesBeyondTheDac(double atSecondPoint_V, string expected)
        {
            // Changes the second point of the integrator output table. 25 V moves the pretune
            // above the DAC's range and -1 V below it, each with its own message.
            var (exitCode, output) = HostRun.Run("410-UnyFracnPretuneCal.json", "UnyFracnPretuneCal",
                s => s["readings"]["DUT.Abus.SYNTH: ABUS_INT_OUTPUT"][0]["table"][1][1] = atSecondPoint_V);
            Assert.Equal(1, exitCode);
            Assert.Contains(expected, output);
            Assert.DoesNotContain("Cal array", output);
        }

        /// <summary>
        /// A pass needs the full 101-point table (81 s of the code's sleeps): the last point pairs with the point below
        /// only from 1015.625 MHz on. On a shorter table its pair lies above, its KV comes out negative, and the run fails.
        /// </summary>
        [Fact]
        public void UnyKVvsFrequencyCalAveragesTenOverTheTuneStepAndChecksTheLastPoint()
        {
            // Shortening the KV path array to two entries gives the short-table case. The last
            // point's KV appears negated, the Datum line never appears, and the run fails.
            var (exitCode, output) = HostRun.Run("455-UnyKVvsFrequencyCal.json", "UnyKVvsFrequencyCal",
                s => s["dut"]["calArrays"]["ANALOG FM SENS KV PATH"] = new JsonArray(0, 0));
            Assert.Equal(1, exitCode);
            Assert.Contains("KV value returned: 36.6541622519", output);
            Assert.Contains("KV value returned: -36.6541622519", output);
            Assert.DoesNotContain("Last KV value returned as Datum", output);
            Assert.DoesNotContain("Cal array", output);
        }

        /// <summary>One frequency each (2.5 s of the code's sleeps); the station has both.</summary>
        [Theory]
        [InlineData(550e6, "79.36507937, 60")]
        [InlineData(900e6, "52.91005291, 60")]
        public void KVvsFrequencyCalStoresTheSlewRateBelowAndAbove600MHz(double frequency_Hz, string stored)
        {
            // 1 / (3.15 * 4 mV/MHz) stepping up from 550 MHz, 1 / (3.15 * 6 mV/MHz) stepping down from 900 MHz.
            var (exitCode, output) = HostRun.Run("460-KVvsFrequencyCal.json", "KVvsFrequencyCal", s => s["dut"]["calArrays"]["ANALOG FM SENS FREQ"] = new JsonArray(frequency_Hz));
            // Only the first entry is recalibrated: 1 / (3.15 * 0.004) = 79.365 and 1 / (3.15 *
            // 0.006) = 52.91. The second entry reads 60 in both rows.
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array ANALOG FM SENS KV PATH: " + stored, output);
        }

        [Theory]
        [InlineData(3200, 0)]
        [InlineData(3201, 1)]
        public void KVvsFrequencyCalFailsOnAGainControlDacAbove3200(double gainControlDac, int expectedExitCode)
        {
            var (exitCode, output) = HostRun.Run("460-KVvsFrequencyCal.json", "KVvsFrequencyCal", s =>
            {
                // An empty frequency array together with the gain control DAC latch at 3200
                // passes, while 3201 fails, so 3200 itself is within the limit.
                s["dut"]["calArrays"]["ANALOG FM SENS FREQ"] = new JsonArray();
                s["dut"]["latches"]["SYNTH: GAIN_CONTROL_DAC"] = gainControlDac;
            });
            Assert.Equal(expectedExitCode, exitCode);
        }

        [Fact]
        public void YD_PretuneCalMeasFitsTheYoConstantsFromTheErrorVoltages()
        {
            // The breakpoints are quantised by the two-point tune (offset 2, gain 1.0004); the refit gives the YO's own
            // line (1.5 counts, 0.3725 counts/MHz) and the 3-count bend at 10 GHz as the cubic.
            var (exitCode, output) = HostRun.Run("420-YD_PretuneCalMeas.json", "YD_PretuneCalMeas");
            Assert.Equal(0, exitCode);
            Assert.Contains("3202.57639132  2.601056993931252", output);
            Assert.Contains("ERROR VOLTS DOWN 4001 2.7473", output);
            Assert.Contains("Cal array FREQ YO CONST: 1.5, 1.000366211, 3.006053603, 7000000000", output);
        }

        [Fact]
        public void YD_PretuneCalMeasReadsTheOffsetLoopIntegratorWithOptionUny()
        {
            var (exitCode, output) = HostRun.Run("420-YD_PretuneCalMeas.json", "YD_PretuneCalMeas", s =>
            {
                // Option UNY makes the algorithm read the offset loop integrator. The error
                // voltages are moved from the phase lock bus node to that node, so the same fitted
                // constants prove the node switch. The vars select the pretune cal.
                s["dut"]["options"] = new JsonArray("UNY");
                JsonObject readings = s["readings"].AsObject();
                JsonNode errorVolts = readings["DUT.Abus.SMP: YO_PHSLK_ABUS"];
                readings.Remove("DUT.Abus.SMP: YO_PHSLK_ABUS");
                readings["DUT.Abus.OFS: YOL_INT_OUT"] = errorVolts;
                s["vars"] = new JsonArray("PRETUNE CAL", "NotSpecified", 999);
            });
            Assert.Equal(0, exitCode);
            Assert.Contains("Cal array FREQ YO CONST: 1.5, 1.000366211, 3.006053603, 7000000000", output);
        }

        [Fact]
        public void YD_PretuneCalMeasFailsAndRestoresTheArrayWhenTheCubicIsBeyondItsLimit()
        {
            var (exitCode, output) = HostRun.Run("420-YD_PretuneCalMeas.json", "YD_PretuneCalMeas", s =>
            {
                // Changing the fifth point of the error voltage table bends the fit until its
                // cubic term reaches 113.228, beyond its limit.
                s["readings"]["DUT.Abus.SMP: YO_PHSLK_ABUS"][0]["table"][4][1] = 5156.4485;
                s["vars"] = new JsonArray("PRETUNE CAL", "NotSpecified", 999);
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("FREQ YO CONST @ 2 MHz: 113.228", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void YD_PretuneCalMeasFailsOnAnErrorVoltageBeyond5V()
        {
            var (exitCode, output) = HostRun.Run("420-YD_PretuneCalMeas.json", "YD_PretuneCalMeas", s =>
            {
                // The first pretune DAC table point is changed so that the error volts up at 4001
                // read 5.43, more than 5 V.
                s["readings"]["DUT.Latch.YO: PRETUNE_DAC"][0]["table"][0][1] = 1487.4545;
                s["vars"] = new JsonArray("ERROR VOLTS", "UP", 4001);
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("ERROR VOLTS UP 4001 5.43", output);
        }

        /// <summary>One band (4) of an E8663D with option 509; the station's two bands take 11 s of the code's sleeps.</summary>
        [Fact]
        public void UnyOffsetLoopPretuneCalStoresTheLockedDacOfEachBandInBothSlots()
        {
            // Down from 900 to the lock edge at 899, then down to 898 where the integrator reads -3 mV and the loop is locked.
            var (exitCode, output) = HostRun.Run("415-UnyOffsetLoopPretuneCal.json", "UnyOffsetLoopPretuneCal", s => s["dut"]["maxFrequency_MHz"] = 3150);
            Assert.Equal(0, exitCode);
            Assert.Contains("DAC= 899 Event= 1", output);
            // Band 4's two slots are entries 9 and 10, both holding the locked DAC 898; every
            // other entry stays 0.
            Assert.Contains("Cal array FREQ OFFSET PRETUNE DAC: 0, 0, 0, 0, 0, 0, 0, 0, 0, 898, 898, 0, 0, 0, 0,", output);
        }

        [Fact]
        public void UnyOffsetLoopPretuneCalFailsWhenTheLoopNeverLocks()
        {
            var (exitCode, output) = HostRun.Run("415-UnyOffsetLoopPretuneCal.json", "UnyOffsetLoopPretuneCal", s =>
            {
                s["dut"]["maxFrequency_MHz"] = 3150;
                // Without any INT_SOURCE readings the loop is never seen locked, so the run fails
                // and prints no array.
                s["readings"].AsObject().Remove("DUT.Latch.OFS: INT_SOURCE");
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("Offset loop is UNLOCKED", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData("503", "Run the firmware version on this E8663D option 503")]
        [InlineData("UNY", "Unexpected options on E8663D passed to run method")]
        public void UnyOffsetLoopPretuneCalRefusesAnE8663DWithoutOption509(string option, string expected)
        {
            // Option 503 is refused with the firmware hint. Option UNY alone, without 509, is
            // refused as unexpected.
            var (exitCode, output) = HostRun.Run("415-UnyOffsetLoopPretuneCal.json", "UnyOffsetLoopPretuneCal", s => s["dut"]["options"] = new JsonArray(option));
            Assert.Equal(1, exitCode);
            Assert.Contains(expected, output);
        }
    }
}
