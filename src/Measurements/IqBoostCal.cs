/*
 * Measures low-band IQ output power across the RF chain frequency axis and stores the result in
 * the "IQ BOOST" calibration array. UserAssemble binds the LF_PAD power sensor. UserSetup resets
 * it, presets the DUT for internal IQ modulation and reads the frequency axis and the target and
 * floor arrays. UserRun then fills the boost array in two passes over frequencies up to maxFreq.
 * The first pass records measured power. The second pass subtracts the target-minus-floor span,
 * which ConvertIqPwrIndexArrayToFreqIndex interpolates from breakpoints. The result is then
 * committed to the DUT.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataStructures;

using Agilent.Etms.Drivers;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(240, "IQ Boost Cal",
        OperationTypeEnum.Calibration, OperationRecoverTypeEnum.Restart)]
    public class IqBoostCal : PsgAdjustmentBase
    {

        /// <summary>
        /// Power sensor bound to the LF_PAD submodule; UserAssemble fetches it and UserRun reads
        /// output power through it.
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF_PAD")]
        private IPowerSensor mPowerSensor;

        /// <summary>
        /// Frequency axis in Hz shared by every array here; loops walk it from index 0 and stop at
        /// the first entry above maxFreq, so it is read as ascending.
        /// </summary>
        private List<double> mFreqIndexArray;
        private List<double> miqBoostArray;
        /// <summary>
        /// Target and floor values are held only at the breakpoint frequencies in
        /// miqPowerTargetIndex and are spread onto the frequency axis by
        /// ConvertIqPwrIndexArrayToFreqIndex.
        /// </summary>
        private List<double> miqPowerTargetArray;
        private List<double> miqPowerTargetIndex;
        private List<double> miqPowerFloorArray;

        /// <summary>
        /// Starts true and is cleared when a path is skipped; the value is passed to
        /// CommitModifiedArrayToDut and UpdateStatus.
        /// </summary>
        private bool mPassStatus = true;

        #region Constructor(s)

        public IqBoostCal(IContainer container)
            : base(container)
        {
        }

        public IqBoostCal()
        {

        }
        #endregion

        #region PsgModuleBase Members

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor));
        }

        /// <summary>
        /// Reads the arrays that UserRun and the conversion helper index into, so it has to run
        /// before UserRun.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            mPowerSensor.Reset();
            InitializeDut("IQ");
            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            miqPowerFloorArray = GetCalArrayForRead("IQ PWR FLOOR");
            miqPowerTargetArray = GetCalArrayForRead("IQ PWR TGT");
            miqPowerTargetIndex = GetCalArrayForRead("IQ PWR TGT INDEX");
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            PowerMeterMeas PowerMax = new PowerMeterMeas(mPowerSensor, "Pmax Power Meas", 0.0, false, 1);
            PowerMax.SettlingTolerance_dB = 0.1;

            bool devOptionH18 = mDut.OptionPresent("H18");
            bool devOptionH1E = mDut.OptionPresent("1EH");

            // Upper sweep limit in Hz: the DUT maximum, converted from MHz, capped at 3.2 GHz.
            double maxFreq = Math.Min(3.2e9, mDut.MaxFrequency_MHz * 1.0e6);
            string arrayToFill = "";
            List<object[]> tempCmnList = new List<object[]>();
            
            // With no arguments a single default STD path is calibrated; only the first argument,
            // the path name, is read.
            if (vars != null)
            {
                tempCmnList.Add(vars);
            }
            else
            {
                tempCmnList.Add(new object[] { "LB STD PATH IQ BOOST" });
            }

            foreach (object[] args in tempCmnList)
            {
                string targetPath = Convert.ToString(args[0]);
                // Only a STD path sets the array; any other path is logged and skipped.
                if (targetPath.Contains("STD"))
                {
                    arrayToFill = "IQ BOOST";
                    miqBoostArray = GetCalArrayForReadWrite(arrayToFill);
                    // The STD path is measured with the LB filter and the H18 down-converter both
                    // off.
                    mDut.LBFilterOn = false;
                    mDut.H18DownConvOn = false;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "No array defined for path " + targetPath + "; skipped.");
                    mPassStatus = false;
                    continue;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Filling " + arrayToFill + " Array.");
                for (int j = 0; mFreqIndexArray[j] <= maxFreq; j++)
                {
                    this.PauseService.Check(this);
                    mDut.Frequency_MHz = mFreqIndexArray[j] / 1e6;
                    // The step attenuator latch is zeroed at each frequency so the reading carries
                    // no step attenuation.
                    mDut.WriteLatch("LBF: STEP_ATTEN", 0e0);
                    double tempPower = PowerMax.MakeMeas(mFreqIndexArray[j] / 1e6);
                    // Stored in thousandths of a dB relative to 5 dBm: a reading of 7.3 dBm stores
                    // 2300.
                    miqBoostArray[j] = (tempPower - 5.0) * 1000;    
                } 

                // First convert the IQ Boost Targets, Floors to Freq Index
                List<double> boostArrayFreqTarget = ConvertIqPwrIndexArrayToFreqIndex(miqPowerTargetArray);
                // Both conversions use the same breakpoint frequencies, miqPowerTargetIndex.
                List<double> boostArrayFreqFloor = ConvertIqPwrIndexArrayToFreqIndex(miqPowerFloorArray);

                for (int j = 0; mFreqIndexArray[j] <= maxFreq; j++)
                {
                    // Subtracts the target-to-floor span at the same thousandths scale: a stored
                    // 2300 with target 4 and floor 1 gives 2300 - 3000 = -700, logged as -0.7.
                    miqBoostArray[j] = miqBoostArray[j] - 1000.0 * (boostArrayFreqTarget[j] - boostArrayFreqFloor[j]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Freq(MHz) = " + mFreqIndexArray[j] / 1e6 + "; IQ Boost Relative to Power Floor = " + miqBoostArray[j] / 1e3 + " dBm");
                    UpdateFrequencyIndexedResult(arrayToFill, mFreqIndexArray[j] / 1e6, miqBoostArray[j], "");
                }
                CommitModifiedArrayToDut(mPassStatus, arrayToFill);


            }
            
            UpdateStatus(mPassStatus);
            return Status;
        }
        /// <summary>
        /// Builds a list the length of the frequency axis from values given at the breakpoints. A
        /// frequency below the first breakpoint gets iqPwrArray[0]. One between breakpoints i-1 and
        /// i gets the straight-line value between them. Entries at or above the last breakpoint
        /// stay 0. Example: breakpoints 1e9 and 2e9 Hz with values 10 and 20 give 15 at 1.5e9 Hz.
        /// </summary>
        List<double> ConvertIqPwrIndexArrayToFreqIndex(List<double> iqPwrArray)
        {
            List<double> indexArray = new List<double>();
            int i;
                
            for( i = 0; i < mFreqIndexArray.Count; i++)
            {
                indexArray.Add(0);
            }
            int startIdx = 0;

            for (i = 0; i < miqPowerTargetIndex.Count; i++)
            {
                for (int j = startIdx; mFreqIndexArray[j] < miqPowerTargetIndex[i]; j++)
                {
                    if (i == 0)
                    {
                        indexArray[j] = iqPwrArray[i];

                    }
                    else
                    {

                        // Figure out the slope and do the calc.
                        double vPwr2 = iqPwrArray[i];
                        double vPwr1 = iqPwrArray[i - 1];
                        double fIdx2 = miqPowerTargetIndex[i];
                        double fIdx1 = miqPowerTargetIndex[i - 1];
                        indexArray[j] = vPwr1 + (mFreqIndexArray[j] - fIdx1) * (vPwr2 - vPwr1) / (fIdx2 - fIdx1);
                    }

                    // startIdx moves past each filled entry, so the next breakpoint resumes where
                    // this one stopped and each frequency is written once.
                    startIdx = j + 1;
                }
            }

            return indexArray;
        }
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Presets the DUT and leaves it at 100 MHz with RF on, AlcOpen false and the diode as ALC
        /// source; IQ mode also turns on internal digital modulation.
        /// </summary>
        private void InitializeDut(string mode)
        {
            this.PauseService.Check(this);

            mDut.PowerOnPreset();
            mDut.Frequency_MHz = 100e0;
            mDut.AlcOpen = false;

            mDut.RFState = true;

            if (mode == "IQ")
            {
                mDut.DigModState = true;
                mDut.DigModSource = DigModSourceEnum.Internal;
            }

            mDut.SetVernier(VernierLevelEnum.ResetNormal);
            // Power limit adjust is switched on with a 40 dBm limit.
            mDut.WriteDevice("POWER:LIMIT:ADJUST ON");
            mDut.WriteDevice("POWER:LIMIT 40 DBM");

            // The step attenuator latch is zeroed and the LBF attenuator diagnostic is disabled,
            // matching the zero-attenuation readings taken in UserRun.
            mDut.WriteLatch("LBF: STEP_ATTEN", 0);
            mDut.WriteDevice("diag:lbf:att:enab 0");

            mDut.WriteDevice("pow:alc:source diode");


            // Errors raised by the setup commands are cleared before measuring starts.
            mDut.ClearErrorQueue();

        }
        #endregion

    }

}
