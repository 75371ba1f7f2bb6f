/*
 * Calibrates the low-band burst-mod offset DAC of the instrument over frequency, for one or two
 * calibration arrays chosen from the passed vars or from installed options. UserAssemble binds the
 * power sensor. UserSetup reads the assembly VUF number and presets the instrument through
 * InitializeDut. UserRun picks the arrays, sets the low-band filter for each and calls
 * CalBurstMod, which steps through frequency indices from 40, runs three minimizeOffset searches
 * per point and commits the array. mPassStatus is shared across all of these: once false it stays
 * false, ends the frequency loop and is passed to every commit. UserCleanup writes back the
 * element 0 of FREQ FRACN RF OUT SYNC CONST that InitializeDut saved before overwriting it with
 * 3.0.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Lb burst mod calibration
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(203, "Lb Burst Mod SNR Calibration", OperationTypeEnum.Both, OperationRecoverTypeEnum.Retry)]
    public class LbBurstModCal : PsgAdjustmentBase
    {
        #region Member Data
        /// <summary>
        /// Set per array in UserRun: true for the LBF ON array, which also selects the longer
        /// settling time.
        /// </summary>
        bool mLpfOn = false;
        bool mNewAmpFilter = false;
        /// <summary>
        /// Starts true and is only ever ANDed with search results, so a single failed point keeps
        /// it false for the rest of the run, including later arrays and UserCleanup.
        /// </summary>
        bool mPassStatus = true;
        /// <summary>
        /// Settling time of the ALC_MOD_I_ABUS measurement built in CalBurstMod: 500 ms with the
        /// filter on, 100 ms with it off.
        /// </summary>
        int mSettlingTime_ms;
        bool mOptSnMode = false;
        /// <summary>
        /// Value UserCleanup restores into element 0 of the sync-constant array; InitializeDut
        /// saves the original here, or 5 after it has run a resync.
        /// </summary>
        double mFreqFracnRfOutSyncConstArrayElement0 = 0;
        double mCalFreq_MHz;
        /// <summary>
        /// Upper bound of the frequency loops in CalBurstMod, in Hz.
        /// </summary>
        double mMaxCalFreq_Hz;
        double mMinCalFreq_Hz;
        double mMaxSpecPower;
        string mAlcBurstModCal;
        /// <summary>
        /// Read-only frequencies in Hz, indexed the same way as the arrays being calibrated.
        /// </summary>
        List<double> mFreqIndexArray;
        /// <summary>
        /// Writable array for the current case; CalBurstMod stores each result at the same index as
        /// its frequency.
        /// </summary>
        List<double> mBurstModArray;
        List<double> mFreqFracnRfOutSyncConstArray;
        DacSetting mAlcModOffsetDacSetting;
        DacSetting mBurstModOffsetDacSetting;
        PowerMeterMeas powerSensorMeasObj;
        AbusMeas mAlcModIAbusMeasObj;
        #endregion

        /// <summary>LbBurstModCal constructor use for UI design only</summary>
        /// <param name="container">container</param>
        public LbBurstModCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>LbBurstModCal constructor for programatic use</summary>
        public LbBurstModCal()
        { }


        /// <summary>
        /// The sensor is bound to this field in UserAssemble, which must run before UserSetup
        /// resets it.
        /// </summary>
        [Resource(ResourceKind.Driver,"LF_PAD")]
        IPowerSensor mPowerSensor;


        /// <summary>Operations to perform after all submodules are created</summary>
        protected override void UserAssemble()
        {
            {
                base.UserAssemble();
                // Looks up the LF_PAD submodule and casts it to IPowerSensor.
                mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
            }
        }


        /// <summary>Operations to perform before executing the algorithm</summary>
        protected override void UserSetup()
        {
            // Takes the three characters at offset 2 of the main-assembly VUF string as a number,
            // e.g. "xx152..." gives 152; the call throws if the string is shorter than five
            // characters or those characters are not numeric.
            Int16 moduleVufNumber = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.MainAssembly).Substring(2, 3));
            // True for VUF 150 and above, e.g. 150 gives true and 149 gives false.
            mNewAmpFilter = (moduleVufNumber >= 150);
            base.UserSetup();
            mPowerSensor.Reset();
            mPowerSensor.OperationComplete();
            // Sets the sensor's trigger mode; the mode string is passed to the driver as it
            // stands.
            mPowerSensor.TriggerMode = "WithDelay";
            // get calibration arrays that will be read only
            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            //initialize dut
            InitializeDut("CW");
        }


        /// <summary>
        /// The setter sends POW:NOIS:STAT ON or OFF before caching the value; the getter returns
        /// only the cached value and does not query the instrument.
        /// </summary>
        bool optSnMode
        {
            get
            {
                return mOptSnMode;
            }
            set
            {
                if (value == true)
                {
                    mDut.WriteDevice("POW:NOIS:STAT ON");
                }
                else if (value == false)
                {
                    mDut.WriteDevice("POW:NOIS:STAT OFF");
                }
                mOptSnMode = value;
            }
        }

        /// <summary>Operations to perform to complete the measurement task</summary>
        /// <returns>Pass / Fail status</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            string arrayName = ""; ;
            bool lbpOption = mDut.OptionPresent("1EH");
            // Iterate through the Alc nad Burst Mod
            List<object[]> varsList = new List<object[]>();
            // get the cal graph to plot and refer to the commonly plotted one
            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            graph.XAxisLabel = "Frequency (MHz)";
            graph.YAxisLabel = "Burst Mod Dac Value";
            IXYCurveProperties curve;
            // Passed vars run exactly that one case. Otherwise option 520 adds the LBF-off array
            // and option 1EH adds the LBF-on array. If neither is present the list is empty,
            // nothing is calibrated and the status is reported as passing.
            if (vars != null)
            {
                varsList.Add(vars);
            }
            else
            {
                if (mDut.OptionPresent("520"))
                {
                    varsList.Add(new object[] { "BURST MOD OFFS SNR" });
                }
                if (lbpOption)
                {
                    varsList.Add(new object[] { "BURST MOD OFFS SNR LBF ON" });
                }
            }
            foreach (object[] rVar in varsList)
            {
                // Only the first element of each vars array is used; any string other than the two
                // known names throws.
                mAlcBurstModCal = Convert.ToString(rVar[0]);
                graph.Title = "BURST MOD CAL " + mAlcBurstModCal;
                if (mAlcBurstModCal == "BURST MOD OFFS SNR")
                {
                    arrayName = "BURST MOD OFFS SNR";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Calibrating Lowband BURST MOD OFFSET LBF OFF");
                    mLpfOn = false;
                }
                else if (mAlcBurstModCal == "BURST MOD OFFS SNR LBF ON")
                {
                    arrayName = "BURST MOD OFFS SNR LBF ON";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Calibrating Lowband BURST MOD OFFSET LBF ON");
                    mLpfOn = true;
                }
                else
                {
                    throw new System.Exception("the use case doesn't exist in the VAR");
                }
                // The filter-on case waits 500 ms instead of 100 ms when measuring ALC_MOD_I.
                if (mLpfOn)
                {
                    mSettlingTime_ms = 500;
                    mDut.LBFilterOn = true;
                }
                else
                {
                    mSettlingTime_ms = 100;
                    mDut.LBFilterOn = false;
                }
                curve = GraphingService.GetCurveProperties();
                curve.Label = mAlcBurstModCal;
                curve.SymbolType = SymbolType.Square;
                // Clamps to 3.2 GHz, e.g. a 6000 MHz maximum gives 3.2e9 Hz and a 2000 MHz maximum
                // gives 2e9 Hz.
                mMaxCalFreq_Hz = Math.Min((mDut.MaxFrequency_MHz) * 1e6, 3.2e9);
                // Clamps the lower bound to no less than 100 kHz.
                mMinCalFreq_Hz = Math.Max((mDut.MinFrequency_MHz) * 1e6, 100000);
                GraphingService.PlotCurveOnGraph(graph, curve);
                // Fetched fresh for each case, so CalBurstMod fills and commits only the array
                // named in arrayName.
                mBurstModArray = GetCalArrayForReadWrite(arrayName);
                CalBurstMod(arrayName, graph, curve);
            }
            // update the mPassStatus 
            UpdateStatus(mPassStatus);
            return Status;
        }


        /// <summary>Operations to perform after executing the algorithm</summary>
        protected override void UserCleanup()
        {
            // Re-reads the array and puts back the element 0 value saved by InitializeDut,
            // replacing the 3.0 used during calibration.
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
            mFreqFracnRfOutSyncConstArray[0] = mFreqFracnRfOutSyncConstArrayElement0;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();
            base.UserCleanup();
        }
        /// <summary>
        /// Initialize DUT prior to calibration to put the DUT in a specified initial state
        /// </summary>
        /// <param name="mode">string defining waveform</param>
        private void InitializeDut(string mode)
        {
            // With option HY2, applies a persistent preset, enters manufacturing test mode and
            // presets again before the normal power-on preset.
            if (mDut.OptionPresent("HY2"))
            {
                mDut.WriteDevice(":SYST:PRES:PERS");
                mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\"");
                mDut.WriteDevice(":SYST:PRES");
                mDut.OperationComplete();
            }
            mDut.PowerOnPreset();
            if (!mDut.OptionPresent("1EU"))
            {
                // Option 1EU is enabled if it is not already reported as present.
                PsgUtilities.EnableOption1EU(mDut);
            }
            mDut.Frequency_MHz = 1500;
            Thread.Sleep(1000);
            mDut.RFState = true;
            // Goes through the property so the noise-state command is sent and cached together.
            optSnMode = true;
            mDut.OperationComplete();
            // use the old method for switching the armables
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
            // Saves the original element 0 before it is overwritten below.
            mFreqFracnRfOutSyncConstArrayElement0 = mFreqFracnRfOutSyncConstArray[0];
            // Any value other than 5.0 triggers a sync adjustment with a 60 s completion timeout,
            // after which 5 is the value to restore in UserCleanup.
            if (mFreqFracnRfOutSyncConstArrayElement0 != 5.0)
            {
                // switching armable
                mDut.WriteDevice(":SERV:PROD:ADJ:SYNC");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "It is currently resyncing and find the sweet spot, it takes about 1 minute");
                mDut.OperationComplete(60000);
                mFreqFracnRfOutSyncConstArrayElement0 = 5;
            }
            // Holds element 0 at 3.0 for the whole calibration; the saved value is restored only
            // in UserCleanup.
            mFreqFracnRfOutSyncConstArray[0] = 3.0;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// Calibrates the burst mod offset dac over frequency
        /// </summary>
        /// <param name="arrayName">array to read and write: BURST MOD OFFS SNR, BURST MOD OFFS SNR LBF ON</param>
        /// <param name="graph">graph object</param>
        /// <param name="curve">curve object</param>
        private void CalBurstMod(string arrayName, IXYGraphProperties graph, IXYCurveProperties curve)
        {
            // Initial setting of the burst-mod offset DAC.
            double targetAbusMeasValue = 3500;
            // Per-point arrays of 81 entries indexed by frequency index. The loops start at 40 and
            // end only on frequency or failure, so mFreqIndexArray must exceed mMaxCalFreq_Hz by
            // index 80.
            double[] iModAt5dBAlcAttenArray = new double[81];
            double[] alcModIabusRailValueArray = new double[81];
            double[] targetPowerArray = new double[81];
            int totalIterations;
            int totalEvaluations;
            // minimizeOffset settings
            int psgIterMeasDelay_msec = 350;
            int psgIterSettlingDelay_msec = 250;
            int psgIterMeasAvg = 32;
            double desiredMeasRes = 0.0;
            double desiredMeas = -9999.0;
            double regAdjStepSize = 0.00;
            // Gain of the ALC-mod and critical searches; the first burst-mod search uses 0.1
            // instead.
            double regAdjGain = 0.05;
            double residualLimit = 1.0;
            int regAdjMaxIterations = 25;
            string msg = "";
            double stepAtten = 0.0;
            double alcModDac = 0;
            double pwrLimitDac = 0;
            double pwrLimitLatchValue = 0;
            bool lbAmpFilterSwitched = false;
            // Power-sensor measurement shared by the first two searches, using the delay, 0.1 dB
            // settling tolerance, settling delay and averaging set below.
            powerSensorMeasObj = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false, 1);
            powerSensorMeasObj.MeasDelay_ms = psgIterMeasDelay_msec;
            powerSensorMeasObj.SettlingTolerance_dB = 0.1;
            powerSensorMeasObj.SettlingDelay_mS = psgIterSettlingDelay_msec;
            powerSensorMeasObj.MeasNumAverages = psgIterMeasAvg;
            AbusMeas abusMeasObj = new AbusMeas(mDut, "SYNTH: ABUS_RF_OUT", 0, psgIterMeasDelay_msec, psgIterSettlingDelay_msec, psgIterMeasAvg);
            // Burst-mod offset DAC limited to 0 to 4095 in steps of 1.
            mBurstModOffsetDacSetting = new DacSetting(mDut, "LBOUT: BURST_MOD_OFFSET_DAC", targetAbusMeasValue, 0, 4095, 1);
            mBurstModOffsetDacSetting.ApplySetting(targetAbusMeasValue);
            // ALC-mod offset DAC limited to 0 to 65535, starting from the value currently in its
            // latch.
            mAlcModOffsetDacSetting = new DacSetting(mDut, "LBOUT: ALC_MOD_OFFSET_DAC", mDut.ReadLatch("LBOUT: ALC_MOD_OFFSET_DAC"), 0, 65535, 1);
            // ALC_MOD_I reading averaged 256 times after the case's settling time.
            mAlcModIAbusMeasObj = new AbusMeas(mDut, "LBOUT: ALC_MOD_I_ABUS", 0, mSettlingTime_ms, 20, 256);
            // The first search drives the burst-mod DAC toward a power-sensor target. The second
            // drives the ALC-mod DAC toward another power target. The third drives the burst-mod
            // DAC until ALC_MOD_I matches a captured value. All targets are overwritten per point
            // before use, so the initial -9999 and zero targets are never searched for.
            MinimizeOffsetIteration BurstModIterObj = new MinimizeOffsetIteration("Minimize Offset Iteration - imod at 5dB ALC ATTEN",
                                                                    (Setting)mBurstModOffsetDacSetting, (Meas)powerSensorMeasObj,
                                                                    mBurstModOffsetDacSetting.ReadSetting(), (double)regAdjStepSize,
                                                                    desiredMeas, 0.1, residualLimit, regAdjMaxIterations);
            MinimizeOffsetIteration alcModIterObj = new MinimizeOffsetIteration("Minimize Offset Iteration - imod at 5dB ALC ATTEN",
                                                                    (Setting)mAlcModOffsetDacSetting, (Meas)powerSensorMeasObj,
                                                                    mAlcModOffsetDacSetting.ReadSetting(), (double)regAdjStepSize,
                                                                    desiredMeas, regAdjGain, residualLimit, regAdjMaxIterations);
            MinimizeOffsetIteration criticalModIterObj = new MinimizeOffsetIteration("Minimize Offset Iteration - imod at 5dB ALC ATTEN",
                                                                    (Setting)mBurstModOffsetDacSetting, (Meas)mAlcModIAbusMeasObj,
                                                                    mBurstModOffsetDacSetting.ReadSetting(), (double)regAdjStepSize,
                                                                    iModAt5dBAlcAttenArray[40], regAdjGain, residualLimit, regAdjMaxIterations);
            for (int freqIndex = 40; mFreqIndexArray[freqIndex] <= mMaxCalFreq_Hz && mPassStatus; freqIndex++)
            {
                PauseService.Check(this);
                // At or below 250 MHz, sends FREQ:LBP NORM before tuning.
                if (mFreqIndexArray[freqIndex] / 1e6 <= 250)
                {
                    mDut.WriteDevice("FREQ:LBP NORM");
                }
                mCalFreq_MHz = mFreqIndexArray[freqIndex] / 1e6;
                mDut.Frequency_MHz = mCalFreq_MHz;
                mDut.OperationComplete();
                Thread.Sleep(1000);
                mDut.WriteLatch("LBOUT: RCP_FILTER", 1);
                // Maximum specified power at this frequency, in MHz; the power sensor is tuned to
                // the same frequency.
                mMaxSpecPower = mDut.GetMaxSpecPower(((mFreqIndexArray[freqIndex] / 1e6)), true);
                mPowerSensor.Frequency_MHz = mFreqIndexArray[freqIndex] / 1e6;
                mDut.Amplitude_dBm = mMaxSpecPower;
                mDut.AttenHoldState = true;
                // Sets maximum power, holds the attenuator, then steps down 4 dB, e.g. 13 dBm
                // becomes 9 dBm with the attenuator held.
                mDut.Amplitude_dBm = mMaxSpecPower - 4;
                mDut.AlcOpen = false;
                // The step attenuator latch is read with AlcOpen false, then AlcOpen is set true
                // again.
                stepAtten = mDut.ReadLatch("LBF: STEP_ATTEN");
                mDut.AlcOpen = true;
                pwrLimitDac = mDut.ReadLatch("ALC: PWR_LIMIT_DAC");
                pwrLimitLatchValue = mDut.ReadLatch("LBOUT: PWR_LIMIT_DAC");
                //apply min alc power offset to isolate mod
                mDut.WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);
                mDut.WriteLatch("ALC: PWR_LIMIT_DAC", 255);
                mDut.OperationComplete();
                // set burst_mod_dac to 0 for measuring powersensor
                mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
                mBurstModOffsetDacSetting.ApplySetting(0);
                mDut.WriteDevice("pow:alc:sear once");
                mDut.OperationComplete();
                // A step-attenuator value of 6 or less is replaced with 10 for this point; the
                // flag triggers restoring the saved value later.
                if (stepAtten <= 6)
                {
                    mDut.WriteLatch("LBF: STEP_ATTEN", 10);
                    lbAmpFilterSwitched = true;
                }
                var deltaValue = 0.0;
                // The comparison is in MHz, so only points below 0.25 MHz (250 kHz) get a 10 dB
                // drop; e.g. 100 MHz gets 20 dB.
                if ((mFreqIndexArray[freqIndex] / 1e6) < 0.25)
                {
                    deltaValue = 10;
                }
                else
                {
                    deltaValue = 20;
                }
                // Target for the first search: reference power with the burst-mod DAC at zero,
                // less the drop, e.g. 5 dBm becomes -15 dBm.
                desiredMeas = powerSensorMeasObj.MakeMeas() - (deltaValue);
                BurstModIterObj.DesiredMeas = desiredMeas;

                // The first search starts from DAC 3000.
                mBurstModOffsetDacSetting.ApplySetting(3000);
                msg = String.Format("{0,20:g11} {1,15:g12}", "Freq_MHz = ", (mFreqIndexArray[freqIndex] / 1E6));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                powerSensorMeasObj.MakeMeas();
                // minimize offset industry pack voltage and set to 0 for min. ALC_MOD_V impact
                mPassStatus = IterationRoutines.minimizeOffset(BurstModIterObj, out totalIterations, out totalEvaluations) && mPassStatus;
                alcModDac = mDut.ReadLatch("LBOUT: ALC_MOD_OFFSET_DAC");
                // The ALC-mod offset DAC is zeroed after the first search and before the next
                // reference power is taken.
                mDut.WriteLatch("LBOUT: ALC_MOD_OFFSET_DAC", 0);
                mDut.OperationComplete();

                // Read targetPowerArray
                desiredMeas = powerSensorMeasObj.MakeMeas() - 5;
                targetPowerArray[freqIndex] = desiredMeas;

                //Read abusMeasValue as alc_mod_v
                alcModIabusRailValueArray[freqIndex] = mAlcModIAbusMeasObj.MakeMeas();
                alcModIterObj.DesiredMeas = desiredMeas;
                // The second search starts from DAC 1280.
                mAlcModOffsetDacSetting.ApplySetting(1280);
                msg = String.Format("{0,20:g11} {1,15:g12}", "alcModIabusRailValueArray = ", alcModIabusRailValueArray[freqIndex]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                powerSensorMeasObj.MakeMeas();
                mPassStatus = IterationRoutines.minimizeOffset(alcModIterObj, out totalIterations, out totalEvaluations) && mPassStatus;
                Thread.Sleep(300);
                // After a 300 ms wait, the ALC_MOD_I reading at the adjusted state becomes the
                // target for the third search.
                iModAt5dBAlcAttenArray[freqIndex] = mAlcModIAbusMeasObj.MakeMeas();
                // move the frequency away, before moving back
                mDut.Frequency_MHz = mFreqIndexArray[56] / 1e6 - 1;
                mDut.OperationComplete();
                Thread.Sleep(1000);

                // return Burst_mod_dac back to 0
                mBurstModOffsetDacSetting.ApplySetting(0);
                // When the step attenuator was switched, amplitude is set to 16 dBm, then AlcOpen
                // false and maximum power, before returning to the cal frequency.
                if (lbAmpFilterSwitched)
                {
                    mDut.Amplitude_dBm = 16;
                    mDut.AlcOpen = false;
                    mDut.Amplitude_dBm = mMaxSpecPower;
                    Thread.Sleep(100);
                }
                mDut.Frequency_MHz = mFreqIndexArray[freqIndex] / 1e6;
                mDut.OperationComplete();
                Thread.Sleep(1000);

                if (lbAmpFilterSwitched)
                {
                    // Restores the step-attenuator value read at the start of this point.
                    mDut.WriteLatch("LBF: STEP_ATTEN", stepAtten);
                    mDut.OperationComplete();
                }
                mBurstModOffsetDacSetting.ApplySetting(0);
                // Re-creates the same held-attenuator state, 4 dB below maximum power, as at the
                // start of the point.
                mDut.AlcOpen = false;
                mDut.Amplitude_dBm = mMaxSpecPower;
                mDut.AttenHoldState = true;
                mDut.Amplitude_dBm = mMaxSpecPower - 4;
                mDut.OperationComplete();
                // Optional Criticial IMod Iteration
                criticalModIterObj.DesiredMeas = iModAt5dBAlcAttenArray[freqIndex];
                // Burst Mod Offset cal start point.
                msg = String.Format("{0,20:g11} {1,15:g12}", "Freq_MHz = ", (mFreqIndexArray[freqIndex] / 1E6));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                // Steps the DAC to 4000 then 2000, measuring after each, so the third search
                // starts from 2000.
                criticalModIterObj.ApplySetting(4000);
                mAlcModIAbusMeasObj.MakeMeas();
                System.Threading.Thread.Sleep(200);
                criticalModIterObj.ApplySetting(2000);
                mAlcModIAbusMeasObj.MakeMeas();
                System.Threading.Thread.Sleep(300);
                mPassStatus = IterationRoutines.minimizeOffset(criticalModIterObj, out totalIterations, out totalEvaluations) && mPassStatus;
                // The stored result is the final burst-mod DAC setting plus desiredMeasRes, which
                // is 0.
                mBurstModArray[freqIndex] = mBurstModOffsetDacSetting.ReadSetting() + desiredMeasRes;
                // Reports and plots the result against frequency in MHz.
                UpdateFrequencyIndexedResult(arrayName, mFreqIndexArray[freqIndex] / 1e6, mBurstModArray[freqIndex], "");
                GraphingService.AddPointToCurve(graph, curve, mFreqIndexArray[freqIndex] / 1e6, mBurstModArray[freqIndex]);
                UpdateStatus(mPassStatus);
                // Returns the burst-mod DAC to zero before the next frequency.
                criticalModIterObj.ApplySetting(0);
            }

            msg = String.Format("{0,20:g11} {1,15:g12} {2,15:g12} {3,15:g12} {4,15:g12} ", "Freq_MHz", "alcModIAbusRailValueArray", "targetPowerArray", "iModAt5dBAlcAttenArray", "BurstModDacArray");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
            // Uses the same bounds as the main loop, so if any point failed, mPassStatus is
            // already false and no rows are printed.
            for (int freqIndex = 40; mFreqIndexArray[freqIndex] <= mMaxCalFreq_Hz && mPassStatus; freqIndex++)
            {
                // Frequency is printed in MHz, and the first four fields end in ";" to keep the
                // columns separable.
                msg = String.Format("{0,20:g11} {1,15:g12} {2,15:g12} {3,15:g12} {4,15:g12} ", (mFreqIndexArray[freqIndex] / 1000000 + ";"), (alcModIabusRailValueArray[freqIndex] + ";"), (targetPowerArray[freqIndex] + ";"), (iModAt5dBAlcAttenArray[freqIndex] + ";"), mBurstModArray[freqIndex]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
            }
            // Writes the array to the instrument, passing the accumulated pass status.
            CommitModifiedArrayToDut(mPassStatus, arrayName);
        }
        /// <summary>
        /// Create new graph , curve information 
        /// </summary>
        /// <param name="curveName">curve name</param>
        /// <param name="calStopFreq_MHz">stop frequency of the curve</param>
        /// <param name="calStartFreq_MHz">start frequency of the curve</param>
        /// <param name="graph">graph object</param>
        /// <param name="curve">curve object</param>
        private void CreateGraph(string curveName, double calStartFreq_MHz, double calStopFreq_MHz,
                                                out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            // get the cal graph to plot and refer to the commonly plotted one
            graph = GraphingService.GetGraphProperties();
            // Builds a graph with a green square-symbol curve, titled from curveName, with the x
            // axis limited to the given start and stop frequencies in MHz.
            curve = GraphingService.GetCurveProperties();
            curve.Color = Color.Green;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.Square;
            graph.Title = "Burst Mod Dac Value for " + curveName;
            graph.Name = graph.Title;
            graph.YAxisLabel = "Burst Mod Dac Value";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            // Turning off automatic colour and symbol selection keeps the green colour and square
            // symbol set above.
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // add empty curve to plot
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
    }
}
