using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    // Calibrates the VBLO mixer bias of the IQ modulator path across the IQ frequency index table.
    // At each frequency the burst mod offset, ALC level and gain adjust DACs are iterated against
    // the ALC detector level, then the VBLO DAC setting is searched and stored in the cal array.
    [CalTestAlgorithmAttribute(120, "VBLO Mixer Bias CAL", OperationTypeEnum.Signal, OperationRecoverTypeEnum.OffReset)]
    [DesignerCategory("Code")]
    public class VbloBiasCal : PsgAdjustmentBase
    {
        private List<double> mFreqIndexArray; // IQ Mod position
        private List<double> mPrelevelArray;
        private List<double> mIqBBAttenFreqCutoffArray;
        private string mPrelevelArrayName = "OUTPUT PRELEVEL 3";
        private string mFreqIndexArrayName = "IQ INDEX";
        private string mIqMixerBiasArrayName = "IQ MIXER BIAS 1";
        private string mIqBBAttenFreqCutoffArrayName = "IQ BB ATTEN FREQ CUTOFF";
        private List<double> mIqMixerBias;

        private double mFreqMhz = 350;
        private int measDelay_ms = 150;
        private int measPeriod_ms = 50;
        private int measNumAvg = 16;

        private double mMaxCalFreq_Hz = -999;
        private double mMinCalFreq_Hz = -999;
        private bool mPassStatus = true;
        
        private double BurstModAdjustTarget = 0.66;
        private double AlcLVLAdjustTarget = 0;
        private double GainAdjustTarget = -1;

        private bool mNewAmpFilter = false;

        // designer initilization constructor
        public VbloBiasCal(IContainer container)
            : base(container)
        {
        }
        // default constructor
        public VbloBiasCal()
            : base()
        {
        }
        // setup all the resources & prepare device test ports
        protected override void UserSetup()
        {
            base.UserSetup();

            InitializeDut("IQ");
        }

        // calibrate all resources
        public override PrimaryOutcome UserRun(object[] vars)
        {
            if (mNewAmpFilter)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "Corazon E8267D Calibrating VBLO MIXER BIAS");
            else
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "Cuervo E8267D Calibrating VBLO MIXER BIAS");

            double iDrive = 0.25;
            double qDrive = 0.0;
            double VbloBiasCalPowerLevel = -30;
            
            
            // Dev note: We need an IQ dirve level check before we give the 
            // instrument too much RF to chew on. A failure is a loose cable likely
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "VBLO CAL IQ Drive Level Check");
            // Runs before any cal array is fetched; a drive-level failure throws out of UserRun
            // here.
            VbloCalIQDriveLevelCheck(iDrive, qDrive, VbloBiasCalPowerLevel);

            // Get DIM array reference outside loop for better performance.
            mFreqIndexArray = GetCalArrayForRead(mFreqIndexArrayName);
            mPrelevelArray = GetCalArrayForRead(mPrelevelArrayName);
            mIqBBAttenFreqCutoffArray = GetCalArrayForRead(mIqBBAttenFreqCutoffArrayName);
            // The only array opened for writing; the three above are only read.
            mIqMixerBias = GetCalArrayForReadWrite(mIqMixerBiasArrayName);

            VbloMixerBiasCal();
                                          
            base.Status = UpdateStatus();
            return Status;
        }

        // Sets the modulator to the CAL_DAC_TO_4GHZ_MOD position.
        // Sets the Alc detector to the I channel position.
        // 
        private void VbloCalIQDriveLevelCheck(double iDrive, double qDrive, double VbloBiasCalPowerLevel)
        {          
            PauseService.Check(this);

            // Configure the source and open its ALC loop (required before diagnostic commands are used).
            mDut.AlcOpen = true;

            // Configure source state
            mDut.Frequency_MHz = mFreqMhz;
            mDut.Amplitude_dBm = VbloBiasCalPowerLevel;
            mDut.RFState = true;

            mDut.DigModState = true;

            InitIQMux("DEFAULT");
            // Order matters: DEFAULT writes OFFSET_CAL_ON_L as 1 and this case clears it to 0. In
            // the other order, DEFAULT would overwrite the cleared bit.
            InitIQMux("CAL_DAC_TO_4GHZ_MOD");

            mDut.IqCirclePoint(mDut, 0, "IQ MUX");
            // Overrides the ABUS gain select of 1 that DEFAULT just wrote.
            mDut.WriteLatch("IQM: ABUS_GAIN_SEL", 0);                             

            //Put constant bias on I and Q roll off MIX DAC and at the mixer output.
            mDut.WriteLatch("IQM: COARSE_OFFSET_I_DAC", 8192);
            mDut.WriteLatch("IQM: COARSE_OFFSET_Q_DAC", 8192);

            //Measure I and Q 4G modulator output, convert to rms volts, multiply by 0.5 to get I and Q mod drive         
            AbusMeas abusObjectI = new AbusMeas(mDut, "IQM: 4G_MOD_OUT_I_ABUS", 0, measDelay_ms, measPeriod_ms, measNumAvg);
            AbusMeas abusObjectQ = new AbusMeas(mDut, "IQM: 4G_MOD_OUT_Q_ABUS", 0, measDelay_ms, measPeriod_ms, measNumAvg);

            IQDriveLevelCheck(abusObjectI, iDrive, "Improper I Drive Level");
            IQDriveLevelCheck(abusObjectQ, qDrive, "Improper Q Drive Level");
        }
        private void IQDriveLevelCheck(AbusMeas iqObject, double iqDrive, string failedText)
            {
                iqObject.calAbus(128, 20);
                iqObject.MakeMeas();
                // Halved to turn the modulator output reading into drive level, which is what the
                // expected values are given in.
                double iqMeas = iqObject.MeasValue / 2;

                if (Math.Abs(Math.Abs(iqMeas) - iqDrive) > .100)
                {
                    mPassStatus = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, failedText);
                    // Throws rather than returning, so the calibration arrays are never opened or
                    // written once a drive check fails.
                    throw new Exception(failedText);
                }
                
            }
        private void AdjustDacToDesiredMeas(MinimizeOffsetIteration MinimizeOffsetObj, string adjustDacName, double desiredMeas, double tolerance, int FreqIndex)
        {
            int resultCode;
            int extraInfo;

            // Once any step has failed, every later adjustment is skipped, so one failure leaves
            // all the remaining frequencies uncalibrated.
            if (mPassStatus)
            {
                MinimizeOffsetObj.MakeMeas();

                MinimizeOffsetObj.DesiredMeas = desiredMeas;

                switch (adjustDacName)
                {
                    case "ALC_DET_LVL_ABUS":
                        // Below 1 GHz the detector level is allowed a looser tolerance of 0.3
                        // whatever the caller passes. This applies only to the name
                        // "ALC_DET_LVL_ABUS", which no caller here uses.
                        if (mFreqIndexArray[FreqIndex] < 1e9)
                            MinimizeOffsetObj.Tolerance = .3;
                        else
                            MinimizeOffsetObj.Tolerance = tolerance;
                        break;
                    default:
                        MinimizeOffsetObj.Tolerance = tolerance;
                        break;
                }

                if (adjustDacName == "ALC: LVL_DAC" || adjustDacName == "LBOUT: BURST_MOD_OFFSET_DAC" ||
                    adjustDacName == "LBOUT: GAIN_ADJ_MOD_BIAS_DAC" || adjustDacName == "LBOUT: GAIN_ADJUST_DAC")
                {
                    // Add retry capability for specified algorithms.

                    // For the burst mod offset DAC, failed trials raise the setting lower limit
                    // and then increase the burst mod driver bias before retrying.
                    // Subsequent fail results exit the algorithm.

                    bool Escape = true;
                    int IterationCount = 0;
                    var initialLowerLimit = MinimizeOffsetObj.SettingLowerLimit;
                    while (Escape)
                    {
                        // The "&& mPassStatus" keeps an earlier failure sticky, so a pass here
                        // never clears a fail already recorded.
                        mPassStatus = IterationRoutines.minimizeOffset(MinimizeOffsetObj, out resultCode, out extraInfo) && mPassStatus;

                        // Escalation applies to the burst mod offset DAC only: the first retry has
                        // a lower limit of 1000, the second 2000, and the third also raises the
                        // burst mod driver bias. The other DACs retry with unchanged settings.
                        if (IterationCount == 0 && adjustDacName == "LBOUT: BURST_MOD_OFFSET_DAC")
                        {
                            MinimizeOffsetObj.SettingLowerLimit = 1000;
                        }
                        if (IterationCount == 1 && adjustDacName == "LBOUT: BURST_MOD_OFFSET_DAC")
                        {
                            MinimizeOffsetObj.SettingLowerLimit = 2000;
                        }

                        if (IterationCount == 2 && adjustDacName == "LBOUT: BURST_MOD_OFFSET_DAC")
                        {
                            mDut.WriteLatch("LBOUT: BURST_MOD_DRIVER_BIAS/GAIN_DAC", 1338); // increase burst mod DC
                        }

                        //On fail only, try again.
                        if (mPassStatus || (IterationCount == 3))
                        {
                            Escape = false;
                        }
                        if (!mPassStatus && (IterationCount != 3))
                        {
                            IterationCount++;
                            // Reset so the next attempt's result alone decides; without it the
                            // sticky "&&" above would fail every retry.
                            mPassStatus = true;
                        }
                    }
                    MinimizeOffsetObj.SettingLowerLimit = initialLowerLimit;
                }
                else
                {
                    mPassStatus = IterationRoutines.minimizeOffset(MinimizeOffsetObj, out resultCode, out extraInfo) && mPassStatus;
                }

                if (!mPassStatus)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, adjustDacName + " - Iteration failed at Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1e6) + "MHZ");
                }
            }
        }
        private void VbloMixerBiasCal()
        {
            //--------------------------------------------------------------------------
            // Mixer calibration assumes the following:
            //              1) RF freq doesn't change (only power level is changed).
            //              2) Constant input power.
            //              3) External coffset DAC unchanged.
            //              4) RF VBIAS DAC unchanged.
            //              5) - 4) unchanged since these 4 parameters were used for band crossing optimization
            //                      during production.  As long as this is the condition they were 
            //                      produced at, this calibration will work.  Last change was external coffset
            //                      moved from output mux path to the Cal DAC -> modulator path.
            //--------------------------------------------------------------------------

            // [1] -------------- Initialize all the VBLO driver values.
            // VBLO bias
            int ALC_LVL_DAC = 1400;
            int GAIN_ADJUST_DAC = 2600;
            int BURST_MOD_OFFSET_DAC = 0;
            int VBLO_Mixer_DAC = 2048;
            // Full scale for the ALC level DAC is 65535; the others stop at 4095. The fixed value
            // 22405 applied in the loop suits only the wider range.
            const int DacMax16Bit = 65535;     // ALC: LVL_DAC.
            const int DacMax12Bit = 4095;      // BURST_MOD_OFFSET_DAC, VBLO_DAC, gain adjust DAC.
            const int DacMin = 0;
            const int DacStep = 1;

            double measTrigDelayDefault = 0.0;

            int iterationMaximum = 20;
            double BurstModMeas = 0.0;


            // Modification for Corazon amp/attenuator change.
            string GAIN_ADJ_MOD_BIAS_DAC_name = "LBOUT: GAIN_ADJ_MOD_BIAS_DAC";
            // Without the new amp/filter, the gain step drives the gain adjust DAC itself,
            // starting at 500 with a target of -1.5, instead of the gain adjust mod bias DAC
            // starting at 2600 with a target of -1.
            if (!mNewAmpFilter)
            {
                GAIN_ADJ_MOD_BIAS_DAC_name = "LBOUT: GAIN_ADJUST_DAC";
                GainAdjustTarget = -1.5;
                GAIN_ADJUST_DAC = 500;
            }

            mDut.WriteLatch("LBOUT: H_BYPASS", 0);

            int outputCodeMinI, outputCodeMinQ;

            AbusMeas AlcLvlMeasObject = new AbusMeas(mDut, "ALC: DET_LVL_ABUS", measTrigDelayDefault, measDelay_ms, measPeriod_ms, measNumAvg);
            DacSetting BurstModOffsetDac = new DacSetting(mDut, "LBOUT: BURST_MOD_OFFSET_DAC", BURST_MOD_OFFSET_DAC, DacMin, DacMax12Bit, DacStep);
            DacSetting AlcLvlDac = new DacSetting(mDut, "ALC: LVL_DAC", ALC_LVL_DAC, DacMin, DacMax16Bit, DacStep);
            DacSetting GainAdjustDac = new DacSetting(mDut, GAIN_ADJ_MOD_BIAS_DAC_name, GAIN_ADJUST_DAC, DacMin, DacMax12Bit, DacStep);
            DacSetting VbloDAC = new DacSetting(mDut, "LBOUT: VBLO_DAC", VBLO_Mixer_DAC, DacMin, DacMax12Bit, DacStep);

            MinimizeOffsetIteration minimizeIteration1 = new MinimizeOffsetIteration("Minimize Offset Iteration - BurstModOffset", BurstModOffsetDac, AlcLvlMeasObject, BURST_MOD_OFFSET_DAC, measTrigDelayDefault, BurstModAdjustTarget, .100, 1.0, iterationMaximum);
            MinimizeOffsetIteration minimizeIteration2 = new MinimizeOffsetIteration("Minimize Offset Iteration - AlcLvl", AlcLvlDac, AlcLvlMeasObject, ALC_LVL_DAC, measTrigDelayDefault, AlcLVLAdjustTarget, .100, 1.0, iterationMaximum);
            MinimizeOffsetIteration minimizeIteration3 = new MinimizeOffsetIteration("Minimize Offset Iteration - GainAdjust", GainAdjustDac, AlcLvlMeasObject, GAIN_ADJUST_DAC, measTrigDelayDefault, GainAdjustTarget, .100, 1.0, iterationMaximum);
            FindMinMaxIteration findFindMinMaxIteration = new FindMinMaxIteration("FindMinMax Iteration - VbloMixerBias", VbloDAC, AlcLvlMeasObject, VBLO_Mixer_DAC, measTrigDelayDefault, 0.100, true, iterationMaximum);

            //--------------------------------------------------
            // Set to minimum of 3.2GHz or max freq.
            mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz * 1e6, 3200e6);
            // The lower bound is the later of the instrument minimum and the first table entry.
            // Entries below it are skipped without ending the loop.
            mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz * 1e6, mFreqIndexArray[0]);  // Dev Note: Don't remove this line. For offset calcs

            // [2] ------------- Frequency Loop.

            // Terminate on the last valid requency.  All remaining array contents are 3.21e9 == 321e7 == 3.21GHz.
            for (int FreqIndex = 0; mFreqIndexArray[FreqIndex] <= mMaxCalFreq_Hz; FreqIndex++)
            {
                if (mFreqIndexArray[FreqIndex] >= mMinCalFreq_Hz && mFreqIndexArray[FreqIndex] <= mMaxCalFreq_Hz)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1e6) + "MHZFrequency Index = " + Convert.ToString(FreqIndex));

                    if (mNewAmpFilter)
                    {
                        double StepAtten = mDut.ReadLatch("LBF: STEP_ATTEN");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "LBF Step Atten = " + StepAtten + " dB");
                    }
                    
                    // Check for UI pause or abort condition
                    PauseService.Check(this);

                    // Set the RF frequency and power (for gain level only, the attenuator is unused).
                    mDut.Frequency_MHz = mFreqIndexArray[FreqIndex] / 1e6;
                    // The prelevel array is indexed with the same FreqIndex as the frequency
                    // table, so both tables must be at least as long as the part the loop walks.
                    mDut.WriteLatch("LBOUT: PRE_LEVEL_REF_DAC", mPrelevelArray[FreqIndex]);
                    mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
                    BurstModOffsetDac.ApplySetting(0);
                    GainAdjustDac.ApplySetting(GAIN_ADJUST_DAC);
                    AlcLvlDac.ApplySetting(22405);
                    if (mNewAmpFilter)
                    {
                        // The first index runs with 5 in the step attenuator latch and every later
                        // index with 10, the value InitializeDut also writes.
                        if (FreqIndex == 0)
                            mDut.WriteLatch("LBF: STEP_ATTEN", 5);
                        else
                            mDut.WriteLatch("LBF: STEP_ATTEN", 10);
                    }

                    mDut.WriteLatch("ALC: L_DETLVLX25", 1);
                    // Each frequency starts from fixed DAC values rather than from the previous
                    // frequency's results, so the search outcome at one point does not carry into
                    // the next.
                    BurstModMeas = AlcLvlMeasObject.MakeMeas();

                    // The burst mod offset is adjusted only when the first reading is above
                    // target; a reading at or below target leaves the DAC at 0.
                    if (BurstModMeas > BurstModAdjustTarget)
                    {
                        if (mPassStatus)
                            AdjustDacToDesiredMeas(minimizeIteration1, "LBOUT: BURST_MOD_OFFSET_DAC", BurstModAdjustTarget, .1, FreqIndex);
                    }

                    AdjustDacToDesiredMeas(minimizeIteration2, "ALC: LVL_DAC", AlcLVLAdjustTarget, 0.15, FreqIndex);
                    AdjustDacToDesiredMeas(minimizeIteration3, GAIN_ADJ_MOD_BIAS_DAC_name, GainAdjustTarget, 0.1, FreqIndex);


                    //The following code finds the minimum DC current Setting that meets a burst modulator
                    //specification
                    if (mPassStatus)
                    {
                        findFindMinMaxIteration.MakeMeas();

                        findFindMinMaxIteration.Tolerance = 0.02;
                        // The min-max search runs only after the three DAC adjustments have
                        // passed, and it uses the tighter tolerance of 0.02 set just above.
                        mPassStatus = IterationRoutines.findMinMax(findFindMinMaxIteration, out outputCodeMinI, out outputCodeMinQ) && mPassStatus;
                        if (!mPassStatus)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "VBLO FidminMax Iteration failed at Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1e6) + "MHZFrequency Index = " + Convert.ToString(FreqIndex));
                        }
                    }

                    if (mPassStatus)
                    {
                        // Written only when every step at this frequency passed, so entries for
                        // failed or skipped frequencies keep their earlier contents.
                        mIqMixerBias[FreqIndex] = VbloDAC.ReadSetting();
                        
                        // Out of range marks a fail, but the value is still backed off and written
                        // to the table below.
                        if (mIqMixerBias[FreqIndex] < 500 || mIqMixerBias[FreqIndex] > 3500)
                        {
                            mPassStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAIL, "VBLO DAC value out of expected range.");
                        }
                        // The 500 to 3500 range check is applied before the 50-count back-off, so
                        // the stored value can be as low as 450. For example, a found setting of
                        // 2048 is stored as 1998.
                        mIqMixerBias[FreqIndex] = mIqMixerBias[FreqIndex] - 50;
                        UpdateFrequencyIndexedResult(mIqMixerBiasArrayName, mFreqIndexArray[FreqIndex] / 1e6, mIqMixerBias[FreqIndex]);
                    }

                    // Catch the 3.21e9 position in the array using equal to criteria using == syntax.
                    if (mFreqIndexArray[FreqIndex] == mFreqIndexArray[FreqIndex + 1])
                    {
                        mFreqIndexArray[FreqIndex + 1] = 3.21e9; // this is the flag; real values are always less than 3.21e9
                    }

                }// min - max valid table, reading ends

            }//end of for loop
        }

        // Used to initialize the IQ Mux paths. Default conditions are defined in each state machine.
        // The state machine is at the top of the IQ Cal File Diagram APA LT400.
        private void InitIQMux(string Condition)
        {
           

            switch (Condition)
            {
                case "DEFAULT":  // Sets all MUXs and gains to default values.
                    {

                        mDut.WriteLatch("IQM: EXT_IN_I_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_IN_Q_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: PATH1_I_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: PATH1_Q_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: PATH2_I_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: PATH2_Q_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_I_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_Q_FINE_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_I_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_Q_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_I_BAR_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: EXT_OUT_Q_BAR_OFFSET_DAC", 8192);
                        mDut.WriteLatch("IQM: I_RMS_OFFSET_ADJ_DAC", 8192);
                        mDut.WriteLatch("IQM: Q_RMS_OFFSET_ADJ_DAC", 8192);

                        mDut.WriteLatch("IQM: CW_BIAS_I_DAC", 8192);
                        mDut.WriteLatch("IQM: CW_BIAS_Q_DAC", 8192);
                        mDut.WriteLatch("IQM: CAL_I_DAC", 2048);
                        mDut.WriteLatch("IQM: CAL_Q_DAC", 2048);
                        mDut.WriteLatch("IQM: COARSE_OFFSET_I_DAC", 8192);
                        mDut.WriteLatch("IQM: COARSE_OFFSET_Q_DAC", 8192);
                        mDut.WriteLatch("IQM: FINE_OFFSET_I_DAC", 2048);
                        mDut.WriteLatch("IQM: FINE_OFFSET_Q_DAC", 2048);

                        mDut.WriteLatch("IQM: PATH1_SEL", 5);
                        mDut.WriteLatch("IQM: PATH2_SEL", 5);
                        mDut.WriteLatch("IQM: SUM_SW1", 3);
                        mDut.WriteLatch("IQM: SUM_SW2", 3);
                        mDut.WriteLatch("IQM: SUM_SW3", 3);
                        mDut.WriteLatch("IQM: SUM_SW4", 3);
                        mDut.WriteLatch("IQM: IQ_POL_SEL", 1);
                        mDut.WriteLatch("IQM: EXT_OUT_SEL", 3); // Divert to attenuator
                        mDut.WriteLatch("IQM: PATH1_I_GAIN", 0);
                        mDut.WriteLatch("IQM: PATH1_Q_GAIN", 0);
                        mDut.WriteLatch("IQM: PATH2_I_GAIN", 0);
                        mDut.WriteLatch("IQM: PATH2_Q_GAIN", 0);
                        mDut.WriteLatch("IQM: EXT_OUT_I_GAIN", 0);
                        mDut.WriteLatch("IQM: EXT_OUT_Q_GAIN", 0);
                        mDut.WriteLatch("IQM: IQ_ATT_SEL", 1);
                        mDut.WriteLatch("IQM: CAL_ON", 0);
                        mDut.WriteLatch("IQM: OFFSET_CAL_ON_L", 1);
                        mDut.WriteLatch("IQM: Z600_SEL", 0);
                        mDut.WriteLatch("IQM: DRIFT_CANCEL_INTG_SEL", 3);
                        mDut.WriteLatch("IQM: DRIFT_CANCEL_SEL", 0);
                        mDut.WriteLatch("IQM: CAL_I_POL_SEL", 0);
                        mDut.WriteLatch("IQM: CAL_Q_POL_SEL", 0);
                        mDut.WriteLatch("IQM: ABUS_GAIN_SEL", 1);
                        mDut.WriteLatch("IQM: FADER_ON", 0);

                        break;
                    }
                case "CAL_DAC_TO_4GHZ_MOD":
                    {
                        mDut.WriteLatch("IQM: OFFSET_CAL_ON_L", 0);   
                        break;
                    }
                
                case "EXT_TO_4GHZ_MOD":
                    {
                        mDut.WriteLatch("IQM: PATH1_SEL", 2);
                        mDut.WriteLatch("IQM: PATH1_I_GAIN", 63);
                        mDut.WriteLatch("IQM: PATH1_Q_GAIN", 63);
                        mDut.WriteLatch("IQM: SUM_SW1", 0);
                        mDut.WriteLatch("IQM: SUM_SW2", 0);
                        mDut.WriteLatch("IQM: SUM_SW3", 0);
                        mDut.WriteLatch("IQM: SUM_SW4", 0);
                        mDut.WriteLatch("IQM: IQ_POL_SEL", 0);
                        break;
                    }
                case "EXT_OUT_ON":
                    {
                        mDut.WriteLatch("IQM: EXT_OUT_I_GAIN", 63);
                        mDut.WriteLatch("IQM: EXT_OUT_Q_GAIN", 63);
                        mDut.WriteLatch("IQM: EXT_OUT_SEL", 0);
                        break;
                    }
                default:
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAIL, "Not valid selection on InitIQMux");
                        // Any condition name other than the four cases throws, so a misspelt name
                        // stops the run instead of leaving the mux half set.
                        throw new Exception("Not valid selection on InitIQMux");
                    }
            }
        }

        /// <summary>
        /// Pass only when no drive, iteration or range check has cleared mPassStatus.
        /// </summary>
        private PrimaryOutcome UpdateStatus()
        {
            if (mPassStatus)
                return PrimaryOutcome.Pass;
            else
                return PrimaryOutcome.Fail;
        }

        // Prepares the device for RF calibration by setting the mode and turning the RF on.
        private void InitializeDut(string mode)
        {
            // determine if the corazon E8267 with new amp/filter
            int moduleVersion = 0;
            if (mDut.ProductVintage == PsgProductVintageEnum.Corazon ||
                mDut.ProductVintage == PsgProductVintageEnum.Cuervo)
            {
                try
                {
                    // Three characters from offset 2 of the board string give the module version.
                    // Any parse or read failure counts as version 0, which means the older
                    // hardware.
                    moduleVersion = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.Micro).Substring(2, 3)); // read module version from microUP board
                }
                catch
                {
                    moduleVersion = 0;
                }
            }
            // Version 150 and up selects the new amp/filter path. Otherwise the board part number
            // check below can still select it.
            mNewAmpFilter = (moduleVersion >= 150) ? true : false;
            if (mNewAmpFilter == false)
            {
                string modNumber = "E8257D-60000";
                try
                {
                    modNumber = mDut.ModulePartNumber(PsgBoardNameEnum.Micro);  // read module part number from microUP board
                }
                catch
                {
                    // On a read failure, the default part number never matches, so the older
                    // hardware path is kept.
                    modNumber = "E8257D-60000";
                }

                if (modNumber == "E8257-60098") mNewAmpFilter = true;
            }



            PauseService.Check(this);

            // Configure the source (it should already be in this state)
            mDut.PowerOnPreset();
            mDut.Frequency_MHz = 350;
            if (mDut.OptionPresent("H18"))
                mDut.WriteDevice("freq:lbp norm");
            mDut.AlcOpen = true;
            mDut.RFState = true;

            if (mode == "IQ") // IQ Modulator mode
            {
                mDut.DigModState = true;
            }
            // Here the step attenuator is disabled and the burst mod path is enabled before the
            // loop; the loop relies on this state when it writes the step attenuator latch at each
            // frequency.
            if (mNewAmpFilter)
            {
                // Diabled the step attenutor during bias cal.
                mDut.WriteDevice("DIAG:LBF:ATT:ENAB 0");
                mDut.WriteLatch("LBF: STEP_ATTEN", 10);
                mDut.WriteLatch("LBOUT: ALC_BURST_MOD_EN", 1);
                mDut.WriteLatch("LBOUT: ALC_MOD_GAIN_ADJ_EN", 0);

                // These values are frequency dependant and adjust in the algo loop.
                mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_OFFSET_DAC", 3500);
                mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
            }
            mDut.ClearErrorQueue();
        }

        // Opens the ALC loop and resets the ALC power search.
        private void ClearPowerSearch()
        {
            // Configure the source and open its ALC loop (required before diagnostic commands are used)
            mDut.AlcOpen = true;

            // Reset the ALC power search
            mDut.WriteDevice("diag:pow:alc:sear:res");
        }

        // Required when the vernier table was set.
        private void HardWareOPTTableWasSetRow1()
        {
            mDut.SetVernier(VernierLevelEnum.Level1);
            mDut.AttenHoldState = true;
        }


        // cleanup the class
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
