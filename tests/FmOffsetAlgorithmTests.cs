/*
 * Runs the FM scale, in-band, inverting-amp and path offset cals, F2PreAdjustCalMeas and DCFMCal
 * through HostRun.Run. The carrier and ABUS readings follow the linear models written in each
 * test's comment. Logged takes the number printed after a label, so results are compared as
 * numbers to 6 places rather than as text. Each failure test changes one reading's gain or value
 * so that a computed DAC or error leaves its range, then checks exit code 1 and that no changed
 * cal array is printed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The FM path and DAC offset algorithms on their stations (stubs/stations/4xx, 5xx).</summary>
    public class FmOffsetAlgorithmTests
    {
        /// <summary>The number that follows the text in the output.</summary>
        private static double Logged(string output, string text)
        {
            // Skips any whitespace after the label and takes a run of digits, dots, signs and E,
            // so values such as -100.39 or 1.5E-05 both match. InvariantCulture keeps '.' as the
            // decimal point.
            Match match = Regex.Match(output, Regex.Escape(text) + @"\s*(-?[0-9.E+-]+)");
            Assert.True(match.Success, "Not in the output: " + text);
            return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void FMScaleDacOffsetCalStoresTheCrossingOfTheTwoScaleLines()
        {
            // Carrier = 525 MHz + 300 Hz + 20 Hz x offset - 0.05 Hz x offset x scale + 5.02 Hz x scale: the lines cross at offset 100.4.
            // After the preset the offset latch follows the stored entry, so the verify reads no change over the scale DAC.
            var (exitCode, output) = HostRun.Run("470-FMScaleDacOffsetCal.json", "FMScaleDacOffsetCal");
            Assert.Equal(0, exitCode);
            // M1 and M2 are the carrier slopes per offset code at two scale settings. The model's
            // 20 - 0.05 × scale gives 20 at 0 and 5.05 at 299, and then 14.95 x = 5.02 × 299 =
            // 1500.98 puts the crossing at x = 100.4.
            Assert.Equal(20, Logged(output, "M1="), 6);
            Assert.Equal(5.05, Logged(output, "M2="), 6);
            Assert.Equal(100.4, Logged(output, "RESULT: Scale Offset="), 6);
            Assert.Equal(0, Logged(output, "RESULT: Freq Error="), 6);
            // The crossing goes into the fourth ANALOG FM CONST entry.
            Assert.Contains("Cal array ANALOG FM CONST: 0, 2048, 0, 100.4", output);
        }

        /// <summary>
        /// The crossing rows change the fifth carrier reading's gain so the offset lands at 300 or
        /// -100.39, outside 0 to 255. The preset row makes the offset latch read 0, so the verify
        /// error of -1500.9 Hz exceeds 500 Hz.
        /// </summary>
        [Theory]
        [InlineData("crossing", "is beyond the 255 bit limit, value is: 300", 1.5e-5)]
        [InlineData("crossing", "is beyond the 255 bit limit, value is: -100.39", -5.02e-6)]
        [InlineData("preset", "RESULT: Freq Error=-1500.9")]
        public void FMScaleDacOffsetCalFailsOnAnOffsetOutside0To255OrAVerifyErrorBeyond500Hz(string fault, string message, double scaleShift = 0)
        {
            var (exitCode, output) = HostRun.Run("470-FMScaleDacOffsetCal.json", "FMScaleDacOffsetCal", s =>
            {
                if (fault == "crossing")
                    s["readings"]["SpecAn.MarkerFrequency_MHz"][4]["gain"] = scaleShift;
                else
                    s["readings"]["DUT.Latch.AMG: FM2_OFFSET_DAC"][0] = new JsonObject { ["value"] = 0 };
            });
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Theory]
        [InlineData(1.6, "1.192", "1.192")]
        [InlineData(0.6, "1.016", "1.016")]
        public void F2PreAdjustCalMeasStepsThePotIntoTheWindowFromEitherSide(double start, string final, string afterPreset)
        {
            // The starting F_2 voltage decides from which side the pot is stepped. Starting from
            // 1.6 it ends at 1.192, and starting from 0.6 at 1.016; the preset leaves each value
            // unchanged.
            var (exitCode, output) = HostRun.Run("580-F2PreAdjustCalMeas.json", "F2PreAdjustCalMeas", s => s["readings"]["DUT.Abus.SYNTH: F_2_ABUS"][0]["value"] = start);
            Assert.Equal(0, exitCode);
            Assert.Contains("Final ABUS Measurement is: " + final, output);
            Assert.Contains("After DUT is reinitialized, ABUS measurement is: " + afterPreset, output);
        }

        [Fact]
        public void F2PreAdjustCalMeasFailsWhenThePotMovesTheWrongWay()
        {
            // A gain of 0.008 on the second ABUS reading makes the pot steps move the voltage the
            // wrong way. The adjustment ends at 2.4 and fails before the reread after the preset.
            var (exitCode, output) = HostRun.Run("580-F2PreAdjustCalMeas.json", "F2PreAdjustCalMeas", s => s["readings"]["DUT.Abus.SYNTH: F_2_ABUS"][1]["gain"] = 0.008);
            Assert.Equal(1, exitCode);
            Assert.Contains("Final ABUS Measurement is: 2.4", output);
            Assert.DoesNotContain("After DUT is reinitialized", output);
        }

        [Fact]
        public void FMInBandDacOffsetCalStoresTheCrossingOfTheTwoInBandLines()
        {
            // Carrier = 525 MHz + 300 Hz + 0.5 Hz x offset + 0.001 Hz x offset x inband - 1.2345 Hz x inband: crossing at 1234.5.
            var (exitCode, output) = HostRun.Run("480-FMInBandDacOffsetCal.json", "FMInBandDacOffsetCal");
            Assert.Equal(0, exitCode);
            Assert.Equal(0.5, Logged(output, "M1:"), 6);
            Assert.Equal(0.799, Logged(output, "M2:"), 6);
            // With M1 = 0.5 at inband 0 and M2 = 0.5 + 0.001 × 299, the equation 0.299 x = 1.2345
            // × 299 gives 1234.5.
            Assert.Equal(1234.5, Logged(output, "Cal Value ="), 6);
            Assert.Equal(0, Logged(output, "Delta Freq ="), 6);
            // Stored as the seventh ANALOG FM SENS MULT entry; the other six stay at 1.
            Assert.Contains("Cal array ANALOG FM SENS MULT: 1, 1, 1, 1, 1, 1, 1234.5", output);
        }

        [Fact]
        public void FMInBandDacOffsetCalFailsOnACrossingOutsideTheDacRange()
        {
            // A gain of -5e-6 on the fifth carrier reading moves the crossing to 5000, outside the
            // DAC range.
            var (exitCode, output) = HostRun.Run("480-FMInBandDacOffsetCal.json", "FMInBandDacOffsetCal", s => s["readings"]["SpecAn.MarkerFrequency_MHz"][4]["gain"] = -5e-6);
            Assert.Equal(1, exitCode);
            Assert.Equal(5000, Logged(output, "outside of DAC range.  The value is"), 6);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FMInvertingAmpOffsetCalStoresTheZeroCrossingLessTheStoredDac()
        {
            // FM_ABUS = 0.871 V - 0.01 V x FM1 offset + 0.002 V x FM2 offset (128): zero at 112.7, stored 112 - 100.
            var (exitCode, output) = HostRun.Run("485-FMInvertingAmpOffsetCal.json", "FMInvertingAmpOffsetCal");
            Assert.Equal(0, exitCode);
            // The fitted line of FM_ABUS against the FM1 offset has a slope of -0.01 V per code.
            // Its intercept is 0.871 + 0.002 × 128 = 1.127 V, so it crosses zero at 112.7, which
            // is truncated to 112.
            Assert.Contains("M: -0.01    B: 1.127", output);
            Assert.Contains("Offset Dac Value: 112", output);
            // The third entry is 112 minus the stored 100, and the fourth is the FM2 offset of
            // 128.
            Assert.Contains("Cal array ANALOG FM CONST: 0, 2048, 12, 128", output);
        }

        /// <summary>
        /// At 0.871 V the DAC is 112, which is more than 20 codes from a stored 60, so the run
        /// fails. At 2.371 V the zero falls at 262.7, which clamps to 255. That is within 20 of a
        /// stored 250 but 55 away from a stored 200.
        /// </summary>
        [Theory]
        [InlineData(0.871, 60, 112, 1)]
        [InlineData(2.371, 250, 255, 0)]
        [InlineData(2.371, 200, 255, 1)]
        public void FMInvertingAmpOffsetCalClampsTheDacAndFailsBeyond20CodesFromTheStoredOne(double abus_V, double storedDac, int dac, int exitCode)
        {
            var (code, output) = HostRun.Run("485-FMInvertingAmpOffsetCal.json", "FMInvertingAmpOffsetCal", s =>
            {
                s["readings"]["DUT.Abus.SYNTH: FM_ABUS"][0]["value"] = abus_V;
                s["dut"]["calArrays"]["ANALOG FM MOD PATH 1 OFFSET"][6] = storedDac;
            });
            Assert.Equal(exitCode, code);
            Assert.Contains("Offset Dac Value: " + dac, output);
            // On a pass the stored entry is the DAC minus the stored DAC, for example 255 - 250 =
            // 5.
            if (exitCode == 0)
                Assert.Contains("Cal array ANALOG FM CONST: 0, 2048, " + (dac - storedDac) + ", 128", output);
            else
                Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FMPathOffsetCalStoresEachPathsDacAndFm2AsTheDifferenceFromFm1()
        {
            // Path offsets 120.3 (EXT1), 95.6 (INT1), 130.2 (OFF), 124.8 (FM2 EXT1) codes; FM2 stored less FM1 EXT1 DC's 120.
            var (exitCode, output) = HostRun.Run("475-FMPathOffsetCal.json", "FMPathOffsetCal");
            Assert.Equal(0, exitCode);
            // Each path's offset is truncated: 120.3 becomes 120, 95.6 becomes 95 and 130.2
            // becomes 130.
            Assert.Contains("Cal array ANALOG FM MOD PATH 1 OFFSET: 95, 91, 92, 120, 94, 95, 130", output);
            // FM2 EXT1's 124.8 becomes 124 and is stored as 124 - 120 = 4.
            Assert.Contains("Cal array ANALOG FM MOD PATH 2 OFFSET: 0, 0, 0, 4, 0, 0", output);
        }

        [Theory]
        [InlineData(300.3, 300)]
        [InlineData(-10.3, -10)]
        public void FMPathOffsetCalStopsAtAPathWhoseDacIsOutside0To255(double pathOffset, int dac)
        {
            var (exitCode, output) = HostRun.Run("475-FMPathOffsetCal.json", "FMPathOffsetCal", s =>
            {
                JsonNode carrier = s["readings"]["SpecAn.MarkerFrequency_MHz"];
                // Both carrier terms scale with pathOffset, so the first path's DAC comes out as
                // pathOffset truncated toward zero: 300.3 becomes 300 and -10.3 becomes -10. The
                // run stops before INT1.
                carrier[3]["table"][0][1] = -1e-4 * pathOffset;
                carrier[4]["product"][0]["table"][0][1] = 2e-4 * pathOffset;
            });
            Assert.Equal(1, exitCode);
            Assert.Contains("The value calculated for the FM Offset DAC 1 is beyond the 0-255 bit limit.", output);
            Assert.Contains("FM Offset DAC value= " + dac, output);
            Assert.DoesNotContain("path= INT1", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void FM1FM2PathOffsetCalStoresTheScaleDacThatMatchesTheFm1Shift()
        {
            // FM1 path 100 kHz/V + 2 Hz x FM1 offset (120) against FM2 40 Hz/V per scale code + 2 Hz x 4: (100240 - 8) / 40 = 2505.8.
            var (exitCode, output) = HostRun.Run("510-FM1FM2PathOffsetCal.json", "FM1FM2PathOffsetCal");
            Assert.Equal(0, exitCode);
            Assert.Equal(40, Logged(output, "M:"), 6);
            // Here 2505.8 rounds to 2506 rather than truncating.
            Assert.Contains("FM2 Scale DAC:     2506", output);
            // The scale DAC replaces 2048 in the second entry.
            Assert.Contains("Cal array ANALOG FM CONST: 0, 2506, 12, 100.4", output);
        }

        [Fact]
        public void FM1FM2PathOffsetCalFailsWhenTheScaleDacDoesNotMoveTheCarrier()
        {
            // With zero gain the carrier no longer depends on the scale DAC, and the computed DAC
            // is out of range.
            var (exitCode, output) = HostRun.Run("510-FM1FM2PathOffsetCal.json", "FM1FM2PathOffsetCal", s => s["readings"]["SpecAn.MarkerFrequency_MHz"][2]["product"][0]["gain"] = 0);
            Assert.Equal(1, exitCode);
            Assert.Contains("FM2 Scale DAC out of range:", output);
            Assert.DoesNotContain("Cal array", output);
        }

        [Fact]
        public void DCFMCalLogsThePercentErrorOfTheDeviationPerVolt()
        {
            // 1.002 MHz per volt of the function generator's 1 V DC while FM is on.
            var (exitCode, output) = HostRun.Run("525-DCFMCal.json", "DCFMCal");
            Assert.Equal(0, exitCode);
            Assert.Contains("Frequency with FM off = 1000000000 Hz", output);
            // 1 GHz plus 1.002 MHz for the 1 V DC, so the percent error is (1.002 - 1) / 1 × 100 =
            // 0.2.
            Assert.Equal(1001002000, Logged(output, "Frequency with FM Dev at 1 MHz ="), 3);
            Assert.Equal(0.2, Logged(output, "Percent Error ="), 6);
        }

        [Theory]
        [InlineData("510-FM1FM2PathOffsetCal.json", "FM1FM2PathOffsetCal", "DMM")]
        [InlineData("525-DCFMCal.json", "DCFMCal", "FuncGen")]
        public void ABenchWithoutAnInstrumentItAsksForFails(string station, string className, string instrument)
        {
            // Removing the named instrument makes the run fail when the algorithm asks for it.
            var (exitCode, output) = HostRun.Run(station, className, s => s["instruments"].AsObject().Remove(instrument));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: SubModuleService could not find a match for " + instrument + " of type", output);
        }
    }
}
