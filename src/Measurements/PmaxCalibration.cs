/*
 * Calibrates the maximum output power (Pmax) of the device under test (DUT) across the low-band
 * frequencies, writing one calibration array per use case: low-band filter off or on, each with or
 * without noise mode. UserSetup loads the frequency and system-value arrays and finds the start
 * index, then presets the DUT. UserRun builds the list of use cases and configures filter and
 * noise state for each. It then calls CalibratePmax, which steps the attenuator latch at each
 * frequency until the sensor reading falls, stores the result in millidB and commits the array.
 * With option HY2, one element of a sync-constant array is changed during setup and restored in
 * UserCleanup.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

#endregion



namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Registered as an adjustment algorithm; the attribute's numeric argument and recover type are
    /// passed straight to the framework.
    /// </summary>
    [CalTestAlgorithm(200, "Pmax Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Clean)]
    [DesignerCategory("Code")]
    public class PmaxCalibration : PsgAdjustmentBase
    {
        #region privates

        /// <summary>
        /// Requested only when the adjustment band is LowBand, according to the attribute's
        /// condition string.
        /// </summary>
        [Resource(ResourceKind.Driver, "LF_PAD", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.LowBand")]
        private IPowerSensor mLFSensor;

        /// <summary>
        /// Requested only when the adjustment band is HighPowerBand, according to the attribute's
        /// condition string.
        /// </summary>
        [Resource(ResourceKind.Driver, "MM_PAD20", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.HighPowerBand")]
        private IPowerSensor mHPSensor;

        /// <summary>
        /// Whichever of the two sensors GetPowerSensor chose; it is null until the first call.
        /// </summary>
        private IPowerSensor mPowerSensor;

        /// <summary>
        /// Index of the last RF CHAIN INDEX frequency at or below SYSTEM VALUES element 7; each
        /// Pmax sweep starts here.
        /// </summary>
        private int mMinFreqIndex;
        /// <summary>
        /// Calibration frequencies in Hz, read from the "RF CHAIN INDEX" array and indexed in step
        /// with mLbPmaxArray.
        /// </summary>
        private List<double> mFreqIndexArray;
        private List<double> mSystemValuesArray;
        /// <summary>
        /// Read/write Pmax array for the current use case, holding dBm times 1000 at each frequency
        /// index.
        /// </summary>
        private List<double> mLbPmaxArray;
        private List<double> mFreqFracnRfOutSyncConstArray;
        private bool mOptSnMode = false;
        private bool mPassStatus = true;
        private bool mOptionHY2 = false;
        /// <summary>
        /// Value written back to element 0 of the sync-constant array in UserCleanup; it becomes 5
        /// after a resync.
        /// </summary>
        private double mFreqFracnRfOutSyncConstArrayElement0 = 0;
        #endregion



        #region constructors

        public PmaxCalibration(IContainer container) : base(container)
        {
        }

        public PmaxCalibration()
        {
        }

        #endregion



        #region privates

        /// <summary>
        /// Resolves the sensor on first access, so it can be used before UserAssemble has run.
        /// </summary>
        protected IPowerSensor PowerSensor
        {
            get
            {
                GetPowerSensor();
                return mPowerSensor;
            }
        }

        /// <summary>
        /// Chooses the sensor once: HighPowerBand gets MM_PAD20, and every other band gets LF_PAD;
        /// later calls keep the first choice.
        /// </summary>
        private void GetPowerSensor()
        {
            if (mPowerSensor == null)
            {
                var band = AdjustmentBand;
                if (band == AdjustmentBandEnum.HighPowerBand)
                {
                    mHPSensor =
                        (IPowerSensor) SubmoduleService.GetSubmodule(this, "MM_PAD20", typeof (IPowerSensor), true);
                    mPowerSensor = mHPSensor;
                }
                else
                {
                    mLFSensor = (IPowerSensor) SubmoduleService.GetSubmodule(this, "LF_PAD", typeof (IPowerSensor), true);
                    mPowerSensor = mLFSensor;
                }
            }
        }

        #endregion



        #region ICalTestAlgorithm<OperationTypeEnum> Members

        protected override void UserAssemble()
        {
            base.UserAssemble();
            GetPowerSensor();
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            PowerSensor.Reset();

            // Both arrays must be loaded before the start-index search and InitializeDut, which
            // read them.
            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            mSystemValuesArray = GetCalArrayForRead("SYSTEM VALUES");

            if (mDut.OptionPresent("HY2"))
            {
                mOptionHY2 = true;
            }
            else
            {
                mOptionHY2 = false;
            }
            // Leaves mMinFreqIndex at the last index whose frequency does not exceed element 7; if
            // the first entry already exceeds it, the field stays 0.
            for (var freqIndex = 0; mFreqIndexArray[freqIndex] <= mSystemValuesArray[7]; freqIndex++)
            {
                mMinFreqIndex = freqIndex;
            }

            // The DUT is set up for CW only; the IQ branch of InitializeDut is not taken from
            // here.
            InitializeDut("CW");
        }

        /// <summary>
        /// Setting the value sends the noise-state command to the DUT before storing it, so reading
        /// it back shows the last state sent.
        /// </summary>
        private bool optSnMode
        {
            get { return mOptSnMode; }
            set
            {
                if (value)
                {
                    mDut.WriteDevice("POW:NOIS:STAT ON");
                }
                else if (!value)
                {
                    mDut.WriteDevice("POW:NOIS:STAT OFF");
                }
                mOptSnMode = value;
            }
        }

        /// <summary>
        /// When vars is given, only the use case in vars[1] runs; otherwise every use case the
        /// installed options allow runs in sequence.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool optionH18 = mDut.OptionPresent("H18");
            bool optionLBF = mDut.OptionPresent("1EH");
            bool modeSnr = optionLBF && mOptionHY2;
            string useCase;
            string pMaxArrayNameString = "";
            var graph = GraphingService.GetGraphProperties();
            graph.XAxisLabel = "Frequency (MHz)";
            graph.YAxisLabel = "Pmax Power(dBm)";
            IXYCurveProperties curve;

            var varStructList = new List<object[]>();
            if (vars != null)
            {
                varStructList.Add(vars);
            }
            else
            {
                // LB FILTER OFF always runs; filter cases need option 1EH, SNR cases need HY2, and
                // filter-on SNR needs both.
                varStructList.Add(new object[] { "PMAX CAL", "LB FILTER OFF" });
                if (optionLBF) varStructList.Add(new object[] { "PMAX CAL", "LB FILTER ON" });
                if (mOptionHY2) varStructList.Add(new object[] { "PMAX CAL", "LB FILTER OFF SNR" });
                if (modeSnr) varStructList.Add(new object[] { "PMAX CAL", "LB FILTER ON SNR" });
            }


            foreach (var varStruct in varStructList)
            {
                // Each use case selects its target array name and sets the filter and noise-mode
                // state before any measurement.
                useCase = Convert.ToString(varStruct[1]);
                graph.Title = "PMAX CAL " + useCase;

                if (useCase == "LB FILTER OFF")
                {
                    pMaxArrayNameString = "LB PMAX";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        "Calibrating Pmax with LB Filters Off");
                    if (mOptionHY2) optSnMode = false;
                    // The filter is switched off only when option 1EH is present and the filter
                    // currently reports on.
                    if (optionLBF & mDut.LBFilterOn) mDut.LBFilterOn = false;
                }
                else if (useCase == "LB FILTER ON")
                {
                    pMaxArrayNameString = "LB PMAX LBF ON";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        "Calibrating Pmax with LB Filters ON");
                    if (mOptionHY2) optSnMode = false;
                    mDut.LBFilterOn = true;
                }
                else if (useCase == "LB FILTER OFF SNR")
                {
                    pMaxArrayNameString = "LB PMAX SNR";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        "Calibrating Pmax with LB Filters Off SNR");
                    if (mOptionHY2) optSnMode = true;
                    if (optionLBF & mDut.LBFilterOn) mDut.LBFilterOn = false;
                }
                else if (useCase == "LB FILTER ON SNR")
                {
                    pMaxArrayNameString = "LB PMAX SNR LBF ON";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        "Calibrating Pmax with LB Filters ON SNR");
                    if (mOptionHY2) optSnMode = true;
                    mDut.LBFilterOn = true;
                }
                else
                {
                    // Any other vars[1] text stops the run here, before any array is fetched.
                    throw (new Exception("the use case doesn't exist in the VAR"));
                }

                curve = GraphingService.GetCurveProperties();
                curve.Label = useCase;
                curve.SymbolType = SymbolType.Diamond;
                // Must be fetched before CalibratePmax, which writes into this array by frequency
                // index.
                mLbPmaxArray = GetCalArrayForReadWrite(pMaxArrayNameString);
                GraphingService.PlotCurveOnGraph(graph, curve);

                CalibratePmax(pMaxArrayNameString, graph, curve);
            }

            // The overall status reflects mPassStatus after all use cases have run.
            UpdateStatus(mPassStatus);
            return Status;
        }

        /// <summary>
        /// With HY2, restores element 0 of the sync-constant array to the saved value (or 5 after a
        /// resync) before base cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            if (mOptionHY2)
            {
                mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
                mFreqFracnRfOutSyncConstArray[0] = mFreqFracnRfOutSyncConstArrayElement0;
                CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
                mDut.OperationComplete();
            }
            {
                base.UserCleanup();
            }
        }

        /// <summary>
        /// Presets the DUT and fixes its output at SYSTEM VALUES element 11, with the power limit
        /// at the same level, ALC open and the step attenuator at 0.
        /// </summary>
        private void InitializeDut(string mode)
        {

            if (mOptionHY2)
            {
                // With HY2, enters manufacturing test mode and does a system preset before the
                // power-on preset.
                mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\"");
                mDut.WriteDevice(":SYST:PRES");
                mDut.OperationComplete();
            }



            this.mDut.PowerOnPreset();

            // Option 1EU is enabled here when the DUT does not report it.
            if (!mDut.OptionPresent("1EU"))
            {
                PsgUtilities.EnableOption1EU(mDut);
            }

            this.mDut.Frequency_MHz = 100;


            if (mDut.OptionPresent("H18"))
            {
                mDut.H18DownConvOn = false;
            }
            mDut.AlcOpen = false;
            mDut.RFState = true;

            var maxamppwr = mSystemValuesArray[11];

            // The power limit is set before the amplitude so that the DUT accepts the requested
            // level.
            mDut.WriteDevice("POWER:LIMIT:ADJUST ON");
            mDut.WriteDevice("POWER:LIMIT " + maxamppwr.ToString(System.Globalization.CultureInfo.InvariantCulture) + " DBM");
            mDut.Amplitude_dBm = maxamppwr;

            if (mode == "IQ")
            {
                mDut.DigModState = true;
                mDut.DigModSource = DigModSourceEnum.IgnoreDataInputN;
            }
            mDut.WriteLatch("LBF: STEP_ATTEN", 0);
            mDut.WriteDevice("pow:alc:source diode");

            if (mOptionHY2)
            {
                optSnMode = false;
                mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
                mFreqFracnRfOutSyncConstArrayElement0 = mFreqFracnRfOutSyncConstArray[0];
                // A value other than 5 triggers the sync adjustment, with a wait of up to 60 s;
                // afterwards 5 is recorded as the value to restore.
                if (mFreqFracnRfOutSyncConstArrayElement0 != 5)
                {
                    mDut.WriteDevice(":SERV:PROD:ADJ:SYNC");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProgressChanged,"It is currently resyncing and find the sweet spot, it takes about 1 minute");
                    mDut.OperationComplete(60000);
                    mFreqFracnRfOutSyncConstArrayElement0 = 5;
                }
                // Element 0 is held at 3 for the rest of the calibration and committed right away.
                mFreqFracnRfOutSyncConstArray[0] = 3;
                CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
                mDut.OperationComplete();
            }
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// For each frequency from mMinFreqIndex up to min(3.2 GHz, DUT max), finds how many 1 dB
        /// latch steps the output can take before the reading drops 0.3 dB from the unattenuated
        /// reading.
        /// </summary>
        private void CalibratePmax(string pMaxArrayName, IXYGraphProperties graph, IXYCurveProperties curve)
        {
            var PowerSensorMeter = new PowerMeterMeas(PowerSensor, "Pmax Power Meas", 0, true, 50);
            // Characters 2 to 4 of the YTT synthesizer VUF string are parsed as a number; a value
            // below 150 selects the 4-stage attenuation table.
            int freqFirstStage = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.YttSynthesizer).Substring(2, 3));
            int stepAtten; //initial atten
            // The sweep stops at 3.2 GHz, or lower when the DUT's maximum frequency is lower.
            var maxFrequencyHzsensor = Math.Min(3.2e9, mDut.MaxFrequency_MHz * 1e6);
            for (var freqIndex = mMinFreqIndex; mFreqIndexArray[freqIndex] <= maxFrequencyHzsensor; freqIndex++)
            {
                if (freqFirstStage < 150) // 4-stage PSG
                {
                    if (mFreqIndexArray[freqIndex] < 1.3e9)
                        stepAtten = 2;
                    else
                        stepAtten = 6;
                    
                }

                else //5-stage PSG
                {
                    if ((mFreqIndexArray[freqIndex] >= 3.6010e8) && (mFreqIndexArray[freqIndex] < 6.0e8)) //again with great tolerance say 300-580Mz covered
                    {
                        if(mDut.OptionPresent("521"))
                        {
                            stepAtten = 0;
                        }
                        else
                        {
                            stepAtten = 6;
                        }
                    }

                        
                    else if ((mFreqIndexArray[freqIndex] >= 6E8) && (mFreqIndexArray[freqIndex] <= 1e9))
                        stepAtten = 6;
                    else if ((mFreqIndexArray[freqIndex] > 1e9) && (mFreqIndexArray[freqIndex] < 1.55e9)) // Yig3 (aka PEDW 2)4- 
                        stepAtten = 3;
                    else // Yig3 (aka PEDW 2)4+ YIG2 1500+
                        stepAtten = 0;


                }

                // In noise mode the search always starts at attenuation 0, whatever the table
                // gave.
                if (optSnMode)
                {
                    stepAtten = 0;
                }
                PauseService.Check(this);
                mDut.Frequency_MHz = mFreqIndexArray[freqIndex] / 1e6;
                // The reference "loading" power is always measured with the latch at 0, before the
                // search starts.
                mDut.WriteLatch("LBF: STEP_ATTEN", 0);
                var valueOfLoadingPower = PowerSensorMeter.MakeMeas(mFreqIndexArray[freqIndex] / 1e6);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                    "Freq(MHz) = " + mFreqIndexArray[freqIndex] / 1e6 + "; Step Atten = " + 0 + " dB; Pmeas = " +
                    valueOfLoadingPower + " dB");

                var count = -1;
                // Caps the search so that count + stepAtten never exceeds 15; for example,
                // stepAtten 6 allows count 0 to 9.
                var maxCount = 15 - stepAtten; //not necessary to test 20,25,30 step atten
                double valueOfStepAtten;

                var powerDifferenceThreshold = 0.3;
            

                // Stops once the reading falls 0.3 dB or more below the reference, or at maxCount.
                // For example: reference 20.0, count 0 reads 19.9 (continue), count 1 reads 19.6
                // (stop).
                do
                {
                     count++;
                    mDut.WriteLatch("LBF: STEP_ATTEN", count + stepAtten);
                    valueOfStepAtten = PowerSensorMeter.MakeMeas(mFreqIndexArray[freqIndex] / 1e6);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        "Freq(MHz) = " + mFreqIndexArray[freqIndex]/1e6 + "; Step Atten = " + (count + stepAtten) +
                        " dB; Pmeas = " + valueOfStepAtten + " dB");
     
                } while ((count < maxCount) && (valueOfLoadingPower - valueOfStepAtten < powerDifferenceThreshold));
                // Pmax is the reference power plus the final count, in millidB. In the example,
                // (20.0 + 1) * 1000 = 21000.
                mLbPmaxArray[freqIndex] = (valueOfLoadingPower + count) *1000; //count start with 0
                // In noise mode, indices 0 to 39 are lowered by 2000, which is 2 dB.
                if (optSnMode && (freqIndex<=39)) mLbPmaxArray[freqIndex] = mLbPmaxArray[freqIndex] - 2000; //decrease 2 dB for the first several frequency point 
                UpdateFrequencyIndexedResult(pMaxArrayName, mFreqIndexArray[freqIndex] / 1e6,
                    mLbPmaxArray[freqIndex], ""); //tolerance is ""

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                    "Pmax for Freq(MHz) = " + mFreqIndexArray[freqIndex] / 1e6 + " equals " +
                    mLbPmaxArray[freqIndex] / 1000 + " dB");

                GraphingService.AddPointToCurve(graph, curve, mFreqIndexArray[freqIndex] / 1e6,
                    mLbPmaxArray[freqIndex] / 1000);
            }

            // The array is written to the DUT once per use case, after the whole sweep.
            CommitModifiedArrayToDut(mPassStatus, pMaxArrayName);
        }

        #endregion
    }
}
