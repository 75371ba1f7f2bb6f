/*
 * Calibrates the trip point of the modulation over-range comparator for each external FM input
 * (EXT1, EXT2) and writes it into that path's calibration array. UserSetup wraps the function
 * generator and DMM in a DMM-corrected source, presets the DUT and fetches both arrays for
 * read-write. UserRun then runs one or both paths. For each path, a 1 kHz sine of 1.03 V peak is
 * applied with FM sourced from that input. MeasureTripPoint then searches the comparator DAC
 * through WriteLatch, reading the over-range bit via StatusCondition, and the DAC value it finds
 * fills every element of that path's array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Algorithms_10x;
using Agilent.CalTest.ModuleCommon.Framework.FirmwareCalSupport;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.Modules;
using Agilent.Apa.MfgTools.Modules.MiscEquip;
using Agilent.Apa.MfgTools.ModuleServices;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;

using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(540, "External Input Peak Detector Cal", OperationTypeEnum.Driver, OperationRecoverTypeEnum.NextMeasurement)]
    [DesignerCategory("Code")]
    public class ExtInputPeakDetectorCal : PsgAdjustmentBase
    {
        private const string mTestName = "External Input Peak Detector Cal";

        /// <summary>
        /// Names of the calibration arrays fetched in UserSetup; the path 1 and path 2 results are
        /// written into these.
        /// </summary>
        const string mModCompPath1ArrayName = "ANALOG EXT 1 MOD COMP";
        const string mModCompPath2ArrayName = "ANALOG EXT 2 MOD COMP";
        /// <summary>
        /// Settling time passed to MiscUtils.sleep after each DAC write, before the condition
        /// register is read; both search loops in MeasureTripPoint use it.
        /// </summary>
        const int mWaitTime = 500;

        [Resource(ResourceKind.Device, "FuncGen", true)]
        private IFunctionGenerator mFg;
        [Resource(ResourceKind.Device, "DMM", true)]
        private IDigitalMultiMeter mDmm;

        /// <summary>
        /// Created in UserSetup from mFg and mDmm, so it is null until setup has run; both
        /// PerformExtInputPeakDetectorCal and UserCleanup rely on it.
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;

        /// <summary>
        /// Read-write views of the two arrays, filled in UserSetup; once a path succeeds, every
        /// element of its array is overwritten with the same trip DAC value.
        /// </summary>
        List<double> mModCompPath1Array;
        List<double> mModCompPath2Array;

        public ExtInputPeakDetectorCal(IContainer container) : base(container) { }
        public ExtInputPeakDetectorCal() : base() { }

        #region implemented abstract methods
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Fetches the same devices the Resource attributes name, cast to the interfaces the
            // rest of the class uses.
            mFg = (IFunctionGenerator)this.SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mDmm = (IDigitalMultiMeter)this.SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
        }
        protected override void UserSetup()
        {
            base.UserSetup();

            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);

            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "Sine";


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"UserSetup Preset");
            mDut.PowerOnPreset();

            // Both arrays are fetched even when only one path is requested, so a run for EXT1
            // alone leaves the EXT2 array as fetched.
            mModCompPath1Array = GetCalArrayForReadWrite(mModCompPath1ArrayName);
            mModCompPath2Array = GetCalArrayForReadWrite(mModCompPath2ArrayName);

            mDut.ClearErrorQueue();
        }
        protected override void UserCleanup()
        {
            // Resets the generator before the DUT, then lets the base class finish; this assumes
            // UserSetup created mFunctionGenerator.
            mFunctionGenerator.Reset();
            mDut.Reset();
            base.UserCleanup();
        }
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            bool status = true;
            List<object[]> testRequests = new List<object[]>();
            // With no driving data both paths run in order, EXT1 then EXT2; otherwise the given
            // array is a single request whose first element names the path.
            if (vars == null)
            {
                testRequests.Add(new object[] { "EXT1 PEAK DET CAL" });
                testRequests.Add(new object[] { "EXT2 PEAK DET CAL" });
            }
            else
            {
                testRequests.Add(vars);
            }

            foreach (object[] request in testRequests)
            {
                PauseService.Check(this);
                string requestId = System.Convert.ToString(request[0]);

                // The request name is upper-cased, so "ext1 peak det cal" also matches; any other
                // name throws instead of returning a failed status.
                switch (requestId.ToUpper())
                {

                    case "EXT1 PEAK DET CAL":
                    {
                        status &= PerformExtInputPeakDetectorCal(1);
                        break;
                    }

                    case "EXT2 PEAK DET CAL":
                    {
                        status &= PerformExtInputPeakDetectorCal(2);
                        break;
                    }

                    default:
                    {
                        throw new Exception("Invalid driving data for External Input Peak Detector Cal");                        
                    }
                }
                // Stops at the first failing path, so if EXT1 fails, EXT2 is not calibrated.
                if (!status) break;
            }
            UpdateStatus(status);
            return Status;
        }
        #endregion

        private bool PerformExtInputPeakDetectorCal(int path)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Performing External Input Peak Detector Cal");
            // Only paths 1 and 2 have a DAC latch, a status bit and an array; any other value
            // fails before the hardware is touched.
            if ((path < 1) || (path > 2))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Invalid EXT path specfied: " + path);
                return false;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"EXT" + path + " peak detector cal.");
            // Set amplitude of mFg for 1.03 Vin
            double Vrms = (Math.Sqrt(2) / 2) * 1.03;
            // Vrms above is the sine RMS for this peak: 1.03 × √2/2 ≈ 0.728 V, and Vpp below is
            // twice the peak, 2.06 V. ResolveVoltage then adjusts the generator toward 0.728 Vrms
            // within 0.002 using the DMM; the value it returns in voltageResult is not checked.
            double Vpeak = 1.03;
            double precision = 0.002;
            double voltageResult = 0;
            mFunctionGenerator.WaveformFrequency_kHz = 1;
            mFunctionGenerator.WaveformAmplitude_Vrms = Vrms;
            mFunctionGenerator.WaveformAmplitude_Vpp = 2.0 * Vpeak;
            mFunctionGenerator.ResolveVoltage(Vrms, precision, out voltageResult);


            // FM path 1 is taken from EXT1 or EXT2, AC coupled, switched on with 100 kHz
            // deviation, so the applied sine drives the chosen input's modulation circuit.
            mDut.WriteDevice(":SOUR:FM1:SOUR EXT" + path);
            mDut.WriteDevice(":SOUR:FM1:EXT" + path + ":COUP AC");
            mDut.WriteDevice(":SOUR:FM1:STAT ON");
            mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");

            // Cal to trip point is tripped at over-range.
            bool status;
            int modTripPointDac;
            // Both names are built from the path: path 2 gives "AMG: EXT2_PEAK_VREF_DAC" and "MOD
            // 2 OVERMOD", and the latter maps to status bit 3 in StatusCondition.
            string driverWriteName = "AMG: EXT" + path + "_PEAK_VREF_DAC";
            string statusConditionName = "MOD " + path + " OVERMOD";
            status = MeasureTripPoint(driverWriteName, statusConditionName, out modTripPointDac);
            // On a failed search the calibration arrays are left unchanged.
            if (!status) return false;

            // Every element receives the same value; the array lengths come from the calibration
            // store, and an empty array stays empty.
            switch (path)
            {
                case 1:
                    for (int i = 0; i < mModCompPath1Array.Count; i++)
                    {
                        mModCompPath1Array[i] = (double)modTripPointDac;
                    }
                    break;
                case 2:
                    for (int i = 0; i < mModCompPath2Array.Count; i++)
                    {
                        mModCompPath2Array[i] = (double)modTripPointDac;
                    }
                    break;
                default:
                    {
                        throw new Exception("Invalid path number " + Convert.ToString(path));
                    }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Trip point dac value=" + modTripPointDac);

            return true;
        }

        private bool MeasureTripPoint(string modCompDacName, string modConditionName, out int modCompDac)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Adjusting " + modCompDacName + " for over-range condition.");
            // Find over-ranged DAC setting.
            bool isTripped = false;
            // The coarse search starts at the top DAC value 0xFF (255) and walks down until the
            // over-range bit sets.
            modCompDac = 0xFF;

            do
            {
                PauseService.Check(this);
                mDut.WriteLatch(modCompDacName, modCompDac);
                MiscUtils.sleep(mWaitTime);

                isTripped = ((StatusCondition(modConditionName) == 1));

                // If we are at the maximum DAC value, check for trip condition while
                // test signal is on.
                if ((modCompDac == 0xFF) && (isTripped))
                {
                    MiscUtils.sleep(1000);
                    isTripped = ((StatusCondition(modConditionName) == 1));
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Dac value=" + modCompDac + "  IsTripped=" + isTripped);

                // Steps by 10 while above 10, then by 1. From 255 the values run 255, 245, … 15,
                // 5, 4, 3, 2, 1, and reaching 0 fails, so 0 itself is never tried in this loop.
                if (!isTripped)
                {
                    if (modCompDac > 10)
                    {
                        modCompDac -= 10;
                    }
                    else
                    {
                        modCompDac--;
                    }
                    if (modCompDac == 0)
                    {
                        LoggingUtils.logErrorMessage("MeasureTripPoint()", "HW_ERROR: MOD comparator DAC has run out-of-range.");
                        return false;
                    }
                }
            } while (!isTripped);

            // Find the minimum DAC setting within the coarse range.
            if (modCompDac > 11)
            {
                // Backs off one coarse step from the first tripped value; for example, a trip at
                // 105 gives a fine-search start of 95. At 11 or below, the fine search starts at
                // 0.
                modCompDac -= 10;
            }
            else
            {
                modCompDac = 0;
            }

            // The fine search counts up one at a time from the start value and returns the first
            // value that does not trip; if the start value does not trip, it is returned at once.
            do
            {
                PauseService.Check(this);
                mDut.WriteLatch(modCompDacName, modCompDac);
                MiscUtils.sleep(mWaitTime);

                isTripped = (StatusCondition(modConditionName) == 1);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging,"Dac value=" + modCompDac + "  IsTripped=" + isTripped);

                if (isTripped)
                {
                    // Increment DAC if trip out.
                    modCompDac++;
                    // Reaching 255 while still tripped fails, so this loop never returns 255.
                    if (modCompDac == 0xFF)
                    {
                        LoggingUtils.logErrorMessage("MeasureTripPoint()", "HW_ERROR: MOD comparator DAC has run out-of-range.");
                        return false;
                    }
                }
            } while (isTripped);
            return true;
        }

        private int StatusCondition(string modConditionName)
        {
            int returnCondition = 0;
            // Maps each known name to bit index 0–3 of the questionable modulation status
            // register; an unknown name throws ArgumentException.
            switch (modConditionName)
            {
                case "MOD 1 UNDERMOD":
                    returnCondition = 0;
                    break;
                case "MOD 1 OVERMOD":
                    returnCondition = 1;
                    break;
                case "MOD 2 UNDERMOD":
                    returnCondition = 2;
                    break;
                case "MOD 2 OVERMOD":
                    returnCondition = 3;
                    break;
                default:
                    throw new System.ArgumentException("StatusCondition(): Invalid condition name specified: "+modConditionName);

            }
            int bit, result;
            int testResult;


            // Check for under mod/over mod, both EXT 1 and EXT 2.
            mDut.WriteDevice("STAT:QUES:MOD:ENAB 32767");
            // The enable mask written just above is 0x7FFF, which sets all 15 bits; this query
            // then reads the current condition bits into result.
            mDut.QueryDevice("STAT:QUES:MOD:COND?", out result);

            // Tests a single bit. For example, "MOD 2 OVERMOD" gives index 3 and mask 8, and a
            // register value of 10 (binary 1010) gives 1.
            bit = 1 << returnCondition;
            testResult = ((result & (bit)) == (bit)) ? 1 : 0;
            
            return testResult;
        }
    }
}
