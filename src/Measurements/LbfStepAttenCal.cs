/*
 * Calibrates, per frequency, offset DAC corrections for each low-band step attenuator state.
 * UserSetup resets the LF_PAD sensor, presets the DUT for IQ or CW and reads the frequency axis
 * and the offset DAC sensitivity array. UserRun acts only on digital DUTs and passes the start
 * step to CalLbfStepAttenCorr with a 0 dB reference. At each frequency that method nulls the ALC
 * modulator offset with an iteration, measures power at the reference step and then at every step.
 * It turns each step error into DAC counts and finally commits the correction arrays.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataStructures;

using Agilent.Etms.Drivers;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

#endregion

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(221, "Lbf Step Atten Cal",
       OperationTypeEnum.Calibration, OperationRecoverTypeEnum.Restart)]
    [DesignerCategory("Code")]
    public class LbfStepAttenCal : PsgAdjustmentBase
    {        
        /// <summary>
        /// Power sensor bound to the LF_PAD submodule, fetched in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF_PAD")]
        private IPowerSensor mPowerSensor;

     
        private List<double> mFreqIndexArray;
        /// <summary>
        /// Offset DAC sensitivity per frequency entry, used to turn a step error in dB into DAC
        /// counts.
        /// </summary>
        private List<double> mOffsetDacSensArray;
        /// <summary>
        /// One read-write correction array per step from startAtten to 16; position 0 holds
        /// startAtten.
        /// </summary>
        private List<List<double>> mStepAttenCorrArray;

        private bool mPassStatus = true;

        #region Constructor(s)

        public LbfStepAttenCal(IContainer container) : base(container)
        {
        }

        public LbfStepAttenCal()
        {

        }
        #endregion

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            mPowerSensor.Reset();

            // Digital DUTs are set up for internal IQ modulation and others for CW, but UserRun
            // calibrates only digital ones.
            if (mDut.IsDigital)
            {
                InitializeDut("IQ");
            }
            else
            {
                InitializeDut("CW");
            }

            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            mOffsetDacSensArray = GetCalArrayForRead("LB MOD OFFSET DAC SENS");
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            List<object[]> tempCmnList = new List<object[]>();

            if (mDut.IsDigital)
            {
                if (vars != null)
                {
                    tempCmnList.Add(vars);
                }
                else
                {
                    // Default run: step states 1 through 16.
                    tempCmnList.Add(new object[] { "LB STEP ATTEN CAL", 1, 16 });
                }

                // Values go through a string so an int or a string argument both parse; a value
                // outside the Int16 range throws.
                int startAtten = Convert.ToInt16(Convert.ToString(tempCmnList[0][1]));
                int stopAtten = Convert.ToInt16(Convert.ToString(tempCmnList[0][2]));

                // Every step error is measured relative to the power at this 0 dB step.
                int attenReferenceDb = 0;
                CalLbfStepAttenCorr(startAtten, stopAtten, attenReferenceDb);
            }
            
            UpdateStatus(mPassStatus);

            return this.Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        private void InitializeDut(string mode)
        {
            this.PauseService.Check(this);

            mDut.PowerOnPreset();
            mDut.Frequency_MHz = 100e0;

            if (mDut.OptionPresent("H18"))
            {
                mDut.WriteDevice("freq:lbp norm");
            }

            // The ALC search reset command is sent while AlcOpen is true, and AlcOpen is then set
            // back to false.
            mDut.AlcOpen = true;
            mDut.WriteDevice("diag:pow:alc:sear:res");
            mDut.AlcOpen = false;

            mDut.RFState = true;

            if (mode == "IQ")
            {
                mDut.DigModState = true;
                mDut.DigModSource = DigModSourceEnum.Internal;
            }

            mDut.SetVernier(VernierLevelEnum.ResetNormal);
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// Fills mStepAttenCorrArray for frequencies up to maxFreq and steps from startAtten to 16,
        /// then commits each array with the accumulated pass status.
        /// </summary>
        private void CalLbfStepAttenCorr(int startAtten, int stopAtten, int attenRef)
        {
            double attenTripPoint = mDut.AttenTripPoint;

            int iterations = 0, resultCode = 0;
            int offsetDacMin = 200, offsetDacLimit = 3000,
                measDelay_ms = 10, measPeriod = 1;

            int numAverages = 25;
            int measIterations = 20;
            // These values configure the bounded ABUS measurement and the offset DAC search on the
            // ALC modulator offset path built below.
            double offsetDacInit = 0, offsetDacStep = 1, measSensitivity = 400,
                offsetTolerance = 0.01, refPower = 0.0, desiredMeas = 0.0;
            
            double abusMin = -9.5, abusMax = 9.5;

            double maxFreq = Math.Min(3.2e9, mDut.MaxFrequency_MHz * 1.0e6);
            
            string DigOffsetpath = "LBOUT: ALC_MOD_OFFSET_DAC";
            BoundedAbusMeas meas = new BoundedAbusMeas(mDut, "ALC: INT_OUT_ABUS", refPower, measDelay_ms, measPeriod, numAverages, abusMin, abusMax);
            meas.calAbus(128, 20);

            DacSetting dacSetting = new DacSetting(mDut, DigOffsetpath, offsetDacInit, offsetDacMin, offsetDacLimit, offsetDacStep);
            MinimizeOffsetIteration mIter = new MinimizeOffsetIteration("Minimize Offset Iteration - " + DigOffsetpath, dacSetting, meas, offsetDacInit, refPower, desiredMeas, offsetTolerance, measSensitivity, measIterations);

            mStepAttenCorrArray = new List<List<double>>();

            // Loads one correction array per step; the loop bound matches the step loop below, so
            // indices line up.
            for (int i = startAtten; i <= 16; i++)
            {
                mStepAttenCorrArray.Add(GetCalArrayForReadWrite("LB STEP ATTN " + i.ToString() + "DB CORR"));
            }

            PowerMeterMeas PowerRef = new PowerMeterMeas(mPowerSensor, "Power Meas", refPower, false, 100);
            PowerRef.SettlingTolerance_dB = 0.01;
            PowerRef.MeasDelay_ms = 250;
             
            // Amplitude is set one dB above the trip point while hold is off, then hold is
            // switched on so that attenuator state stays for the sweep; hold is released at the
            // end.
            mDut.AttenHoldState = false;
            mDut.Amplitude_dBm = attenTripPoint + 1.0;
            mDut.AttenHoldState = true;
            mDut.WriteDevice("diag:lbf:att:enab 1");

            for (int i = 0; mFreqIndexArray[i] <= maxFreq; i++)
            {
                mDut.Frequency_MHz = mFreqIndexArray[i] / 1e6;
                // Range is reset to Auto at each frequency before it may be forced to Low below.
                mPowerSensor.SensorRange = "Auto";
                double attenRefPower = FindRefPower(mFreqIndexArray[i] / 1.0e6);
                mDut.AlcOpen = false;
                mDut.Amplitude_dBm = attenRefPower;
                mDut.WriteLatch("LBF: STEP_ATTEN", attenRef);

                // The iteration is seeded with the DAC value currently in the DUT, so the search
                // starts from there.
                mIter.SettingValue = dacSetting.ReadSetting();
                mIter.MakeMeas();
                // Results are ANDed, so one frequency whose offset search fails clears the pass
                // status for all arrays.
                mPassStatus &= IterationRoutines.minimizeOffset(mIter, out iterations, out resultCode);

                mDut.AlcOpen = true;

                // FindRefPower gives -5 dBm, so this branch runs at each frequency.
                if (attenRefPower <= 0)
                {
                    mPowerSensor.SensorRange = "Low";

                }
                double intPower = PowerRef.MakeMeas();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "************Frequency(MHz) = " + mFreqIndexArray[i] / 1e6 + "************");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF output power with " + attenRef + " dB of attenuation = " + intPower + " dBm");

                for (int j = startAtten; j <= 16; j++)
                {
                    // Correction arrays are held from startAtten upward.
                    int attenIndexHybrid = j - startAtten;
                    mDut.WriteLatch("LBF: STEP_ATTEN", j);
                    // Error is measured loss minus nominal step: a reference of -5.0 dBm and -8.9
                    // dBm at the 4 dB step give -8.9 + 5.0 - 4 ... stored as 0.1 dB.
                    double stateCorrDb = PowerRef.MakeMeas() - intPower + j;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Error in " + j + " dB step = " + stateCorrDb + " dB");
                    // Converted to whole DAC counts: 0.1 dB with a sensitivity of 400 gives
                    // round(0.1 * 400 / 5) = 8.
                    mStepAttenCorrArray[attenIndexHybrid][i] = Math.Round(stateCorrDb * mOffsetDacSensArray[i] / 5, 0);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Offset DAC correction = " + mStepAttenCorrArray[attenIndexHybrid][i] + " DAC counts");
                    UpdateFrequencyIndexedResult("LB STEP ATTN " + j + "DB CORR", mFreqIndexArray[i] / 1e6, mStepAttenCorrArray[attenIndexHybrid][i], "");

                    this.PauseService.Check(this);
                    // Corrections beyond 150 counts are only logged; pass status comes from the
                    // offset search alone.
                    if (Math.Abs(mStepAttenCorrArray[attenIndexHybrid][i]) > 150)
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AbovePass, "*******Cal Failed at " + mFreqIndexArray[i] / 1e6 + "MHz. ************");
                }
            }
            mPowerSensor.SensorRange = "Auto";

            // Commits every array from startAtten to 16 with the same pass status.
            for (int i = startAtten; i <= 16; i++)
            {
                CommitModifiedArrayToDut(mPassStatus, "LB STEP ATTN " + i.ToString() + "DB CORR");
            }

            mDut.AlcOpen = false;
            mDut.AttenHoldState = false;

        }

        /// <summary>
        /// Each branch returns -5.0, so the reference power is -5 dBm at every frequency.
        /// </summary>
        private double FindRefPower(double freq_MHz)
        {
            if (freq_MHz <= 500.0e-3)
                return -5.0;
            else if (freq_MHz <= 250.0)
                return -5.0;
            else if (freq_MHz <= 600.0)
                return -5.0;
            else if (freq_MHz <= 1300.0)
                return -5.0;
            else
                return -5.0;
        }
    }
}
