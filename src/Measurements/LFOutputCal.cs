using System;
using System.Collections.Generic;
using System.ComponentModel;
using Instrument = Agilent.Etms.MeasurementDrivers.Interfaces.IInstrument;
using DMM = Agilent.Etms.MeasurementDrivers.Interfaces.IDigitalMultiMeter;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using AgInstReporting = Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Calibrates the gain of both LF outputs against a DMM reading and stores one gain per output
    /// in the ANALOG LF GAIN array.
    /// </summary>
    [CalTestAlgorithm(530, "LF Output Cal")]
    [DesignerCategory("Code")]
    public class LFOutputCal : PsgAdjustmentBase
    {
        const string mTestName = "LF Output Cal";
        const string mLFGainArrayName = "ANALOG LF GAIN";
        const double mCalVoltsPeak = 1.0;
        //--------------------------------
        // users place resource declarations inside this region
        #region Resource Declarations
        [Resource(ResourceKind.MEASURING, "DMM")]
        DMM mDigitalMultiMeter;
        #endregion

        List<double> mLFGainArray;

        public LFOutputCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public LFOutputCal()
        {
        }

        //--------------------------------
        // no need to change this code
        //------------------------------------------------
        //resource assembling
        //------------------------------------------------
        #region Module Assemble
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Passing true makes a missing DMM throw during assembly instead of failing later on a
            // null reference.
            mDigitalMultiMeter = (DMM)SubmoduleService.GetSubmodule(this, "DMM", typeof(DMM), true);
        }
        #endregion Module Assemble

        //--------------------------------
        // users place setup functionality inside this region
        #region Module Setup

        protected override void UserSetup()
        {
            base.UserSetup();
            mDut.PowerOnPreset();
            mDigitalMultiMeter.Preset();
            //set measurement mode to ACV
            mDigitalMultiMeter.DmmMeasureMode = "ACV";
            mDigitalMultiMeter.PowerLineCycles = 2;

            // Every gain is reset to 1.0 and written to the unit before measuring, so the DMM
            // reading reflects the raw output and is not scaled by an earlier calibration.
            mLFGainArray = GetCalArrayForReadWrite(mLFGainArrayName);
            
            for(int i=0; i<mLFGainArray.Count; i++)
                 mLFGainArray[i] = 1.0;

            mDut.WriteCalArray(mLFGainArrayName, mLFGainArray);
            mDut.ClearErrorQueue();
        }
        #endregion Module Setup

        //--------------------------------
        // users place cleanup functionality inside this region
        #region Module Cleanup

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion Module Cleanup
        //--------------------------------
        // users place execution functionality inside this region
        #region Module Run
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // if arguments passed, throw exception
            if (vars != null && vars.Length > 0)
            {
                throw new Exception("Unexpected arguments passed to run method for " + mTestName);
            }

            bool success = PerformLFOutputCal();

            UpdateStatus(success);
            return Status;
        }

        private bool PerformLFOutputCal()
        {
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Performing LF Output Cal");
            // Each output's gain goes into the element at this index of the gain array; the two
            // arrays are paired by position.
            int[] lfOutChannels = new int[] { 4, 5 };
            string[] lfOutSelect = new string[] { "FUNC1", "FUNC2" };

            for (int i = 0; i < lfOutChannels.Length; i++)
            {
                int channel = lfOutChannels[i];
                string channelString = lfOutSelect[i];

                double measuredVolts, actualcalGain, lastValue;
                AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Calibrating " + channelString + "...");

                mDut.WriteDevice(":SOUR:LFO:" + channelString + ":SHAP SINE");
                mDut.WriteDevice(":SOUR:LFO:STAT ON");
                mDut.WriteDevice(":SOUR:LFO:SOUR " + channelString);
                mDut.WriteDevice(":SOUR:LFO:" + channelString + ":FREQ 1 KHZ");
                mDut.WriteDevice(":SOUR:LFO:AMPL " + mCalVoltsPeak + " V");
                // Waits 200 ms so the output can settle before the DMM reads it.
                AgInstReporting.MiscUtils.sleep(200);
                measuredVolts = mDigitalMultiMeter.MeasureInput;

                // The DMM measures AC RMS, so the peak setting is converted to RMS, and it reads
                // the output unloaded, at twice its level into 50 ohm: a 1.0 V peak setting reads
                // 1.414 V, and a reading of 1.5 V gives 2 * 1.0 / 1.5 / 1.4142 = 0.943. A reading
                // of zero makes the gain infinite, and the range check below rejects it.
                actualcalGain = 2 * mCalVoltsPeak / measuredVolts / Math.Sqrt(2);
                lastValue = mDut.ReadLatch("AMG: LF_OUT_DAC");
                // When the gain is in range the latch is scaled, the output read again and the latch
                // restored; that second reading is only logged and never checked.
                if (actualcalGain >= 0.7 && actualcalGain <= 1.0)
                {
                    mDut.WriteLatch("AMG: LF_OUT_DAC", lastValue * actualcalGain);
                    AgInstReporting.MiscUtils.sleep(200);
                    measuredVolts = mDigitalMultiMeter.MeasureInput;
                    mDut.WriteLatch("AMG: LF_OUT_DAC", lastValue);
                }

                AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Lf Out Gain=" + AgInstReporting.MiscUtils.pround(actualcalGain, -4));
                AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "DMM Out voltage=" + AgInstReporting.MiscUtils.pround(measuredVolts, -4));

                // If the new gain is outside the correct range, then stop
                if (actualcalGain < 0.7 || actualcalGain > 1.0)
                {
                    AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Unable to calibration LF OUT gain for " + channelString + ". It is outside the specified limits.");
                    return false;
                }
                else
                {//do this only when it within the limit as we dont want to crate a firework just because measurement has failed
                    AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.DEBUG, " Current Lf Out Gain=" + AgInstReporting.MiscUtils.pround(mLFGainArray[channel], -4));
                    AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.DEBUG, " After Cal Lf Out Gain=" + AgInstReporting.MiscUtils.pround(actualcalGain, -4));
                }
                mLFGainArray[channel] = actualcalGain;
            }
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Calibration success");
            return true;
        }
        #endregion Module Run
    }
}
