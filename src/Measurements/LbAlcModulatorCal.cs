using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Common.Initializer;
using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.InstrumentServer;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.PsgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// LB Alc Modulator Cals
    /// </summary>
    [DesignerCategory("Code"), CalTestAlgorithm(230, "LB Alc Modulator Cals", ModuleCommon.OperationTypeEnum.Calibration, ModuleCommon.OperationRecoverTypeEnum.ResetAfterCurrentRevision)]
    public class LbAlcModulatorCal : PsgAdjustmentBase
    {
        #region Algorithm Variables
        #region Signal resources
        [Resource(ResourceKind.FuncGen, "FuncGen", false)]
        protected IFunctionGenerator mModSource;
        #endregion

        protected List<double> mFreqIndexArray;
        protected List<double> mAlcModGainArray;
        protected List<double> mAlcModBiasArray;
        private List<double> mAlcModBiasArrayHP1;
        private List<double> mAlcModBiasArrayHP2;
        private List<double> mLbfStepAttenArray;

        protected int mStartIndex;
        protected int mStopIndex;
        protected double mPcal;
        protected double mPgainSlope;
        protected Boolean mOptionWideBandIQ;
        protected Boolean mPassStatus = true;
        #endregion

        #region Constructors
        public LbAlcModulatorCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public LbAlcModulatorCal()
            : base()
        {
        }
        #endregion

        #region Module Service Overrides
        protected override void UserAssemble()
        {
            base.UserAssemble();

            GetRequiredResources();
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            this.InitializeEte();

            //Will set up LB ALC MOD Gain 3 array for 333C
            if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
            {
                defaultAlcModGain3Array();
            }

            //Memoize LbfStepAtten Table
            mLbfStepAttenArray = GetCalArrayForRead("LBF STEP ATTEN");

            //Memoize RF chain index and start/stop indices and FreqIndexBins
            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            mStartIndex = mFreqIndexArray.IndexOf(mDut.MinFrequency_MHz * 1e6);
            mStopIndex = mFreqIndexArray.IndexOf(Math.Min(mDut.MaxFrequency_MHz, 3200) * 1e6);
        }
        #region Helper Methods - Default Alc Mod Gain Array
        private void defaultAlcModGain3Array()
        {
            //This routine was ported from PSA algorithms

            mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN 3");

            for (int i = 0; i <= 79; i++)
            {
                if (mAlcModGainArray[i] < 300) //Any Mod gain values that are not set to the default of 1200 or 1600
                {
                    if (i < 55)
                    {
                        mAlcModGainArray[i] = 1200;
                    }//Set this range of frequencies to default of 1200
                    else mAlcModGainArray[i] = 1600; //Else set the rest to default of 1600
                }
            }

            CommitModifiedArrayToDut(true, "ALC MOD GAIN 3");
            mDut.OperationComplete();
        }
        #endregion

        protected override void UserCleanup()
        {
            this.CleanUpEte();

            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            String mode;
            String biasArray = "";
            String gainArray = "";
            String biasArray_16dbCorr = "";
            String biasArray_OnlyBias = "";
            String dutMode;
            Boolean h18Dpt = false;
            Boolean option1EH = mDut.OptionPresent("1EH");
            List<object[]> argList = new List<object[]>();

            //vars array is being passed in the remote MWB system, use the passed in vars array instead of the hard coded list
            if (vars != null)
            {
                argList.Add(vars);
            }
            else
            {
                argList.Add(new object[] { "LB ALC MOD DRIVER CAL", "ANALOG CW" });

                //Calibrate Analog SNR Path for option HY2 supported LB Analog Mod
                if (mDut.OptionPresent("HY2"))
                {
                    argList.Add(new object[] { "LB ALC MOD DRIVER CAL", "ANALOG CW SNR" });
                }

                //Cal bias arrays only on non HIC LB Analog
                if (!(mDut.IsDigital))
                {
                    argList.Add(new object[] { "LB ALC MOD BIAS", "16DB STEP ATTEN" });
                    //Calibrate 16DB CORR when option HY2 is present.
                    if (mDut.OptionPresent("HY2"))
                    {
                        argList.Add(new object[] { "LB ALC MOD BIAS", "16DB STEP ATTEN SNR" });
                    }
                }

                // Cal Switched Filter offsets on Opt 1EH - Analog and Digital
                if (option1EH)
                {
                    argList.Add(new object[] { "LB ALC MOD BIAS", "LBF ON ANALOG" });
                    if (mDut.OptionPresent("HY2"))
                    {
                        argList.Add(new object[] { "LB ALC MOD BIAS", "LBF ON ANALOG SNR" });
                    }
                }

                //Cal IQ in Vector Mode if HIC LB Analog
                if (mDut.IsDigital)
                {
                    argList.Add(new object[] { "LB ALC MOD DRIVER CAL", "NB VECTOR" });
                    if (option1EH)
                    {
                        argList.Add(new object[] { "LB ALC MOD BIAS", "LBF ON VECTOR" });
                    }
                    if (mOptionWideBandIQ)
                    {
                        argList.Add(new object[] { "LB ALC MOD BIAS", "WB VECTOR" });
                    }
                }
            }

            //Loop around summary (mod bias array) and path (mod gain array)
            foreach (object[] arg in argList)
            {
                mode = Convert.ToString(arg[1]);
                // Non-short-circuit &, so OptionPresent("H18") is queried on every pass even when
                // the mode text has no "H18"; none of the built-in modes contain it, so h18Dpt is
                // true only for modes passed in through vars.
                h18Dpt = mode.Contains("H18") & mDut.OptionPresent("H18"); //Set this path for all tests containing "H18" String

                //Select Analog, Analog CW SNR or Vector Path
                if (mode.Contains("VECTOR")) dutMode = "IQ";
                else if (mode == "ANALOG CW SNR") dutMode = "ANALOG CW SNR";
                else if (mode == "16DB STEP ATTEN SNR") dutMode = "ANALOG CW SNR";
                else if (mode == "LBF ON ANALOG SNR") dutMode = "ANALOG CW SNR";
                else dutMode = "CW";

                InitializeDut(dutMode, h18Dpt);

                //Determine mPcal(s)
                if (mode.Contains("SNR"))
                {
                    // The index is a position in the LBF STEP ATTEN table, not a dB value computed
                    // here.
                    mPcal = mLbfStepAttenArray[11]; // 11 dB Pcal for Analog SNR Modes
                }
                else
                {
                    mPcal = mLbfStepAttenArray[5]; // 5 dB Pcal for CW Modes
                }
                // The gain-linearity power sits 20 below Pcal; for example a Pcal of 5 gives a P2
                // of -15. The NB vector pass overrides this with its own rule.
                mPgainSlope = mPcal - 20;

                // Analog CW and CW SNR Calibration of Mod Bias and Mod Gain Arrays
                if (mode.Contains("CW"))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Analog Mode Mod Gain and Bias: " + mode);

                    if (mode.Contains("SNR"))
                    {
                        biasArray = "ALC MOD BIAS 8";
                        gainArray = "ALC MOD GAIN SNR";
                    }
                    else
                    {
                        biasArray = "ALC MOD BIAS 1";
                        gainArray = "ALC MOD GAIN";
                    }

                    // On digital units the CW pass also fills the HP1 array from the bias result
                    // inside CalLowBandAlcModulator, so it must be loaded before that call.
                    if (mDut.IsDigital) mAlcModBiasArrayHP1 = GetCalArrayForReadWrite("ALC MOD BIAS 2");

                    mAlcModBiasArray = GetCalArrayForReadWrite(biasArray);
                    mAlcModGainArray = GetCalArrayForReadWrite(gainArray);

                    CalLowBandAlcModulator(mPcal, mPgainSlope, biasArray, gainArray, "LBOUT: ALC_MOD_OFFSET_DAC", "LBOUT: ALC_MOD_DRIVER_BIAS/GAIN_DAC");
                }

                // Analog CW and CW SNR 16dB Correction Calibration
                if ((mode.Contains("16DB")) & !(mDut.IsDigital))
                {
                    double powStart = 15;
                    double powStop = 16;
                    if (mode.Contains("SNR"))
                    {
                        biasArray_16dbCorr = "LB STEP ATTN 16DB CORR SNR";
                    }
                    else
                    {
                        biasArray_16dbCorr = "LB STEP ATTN 16DB CORR";
                    }

                    mAlcModBiasArray = GetCalArrayForReadWrite(biasArray_16dbCorr);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Correction for " + mode + " on LBF");

                    CalLbfStepAttenCorr(mPcal, powStart, powStop, biasArray_16dbCorr);
                }

                //OnlyBiasArray Adjustment
                if (mode.Contains("LBF ON ANALOG"))
                {
                    if (mode.Contains("SNR"))
                    {
                        biasArray_OnlyBias = "LB SWITCHED FILTER OFFS SNR";
                    }
                    else
                    {
                        biasArray_OnlyBias = "LB SWITCHED FILTER OFFS";
                    }

                    mAlcModBiasArray = GetCalArrayForReadWrite(biasArray_OnlyBias);

                    //Read and Zero array
                    for (int i = 0; i <= (mAlcModBiasArray.Count - 1); i++)
                    {
                        mAlcModBiasArray[i] = 0;
                    }
                    mDut.WriteCalArray(biasArray_OnlyBias, mAlcModBiasArray);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Correction for Low Band Filters Turned on: " + mode);

                    mDut.LBFilterOn = true;

                    CalibrateAlcOffset(mode, mPcal, biasArray_OnlyBias, "LBOUT: ALC_MOD_OFFSET_DAC");
                }

                // Digital Calibration of Mod Bias and Mod Gain Arrays - HIC LB Analog (Only in Vector Mode)
                if (mode.Contains("NB"))
                {
                    // Overrides the Pcal chosen above; P2 becomes Pcal + 5 rounded to whole dB,
                    // e.g. 7.6 gives 13.
                    mPcal = mLbfStepAttenArray[8]; // 8 dBm Pcal for Digital NB
                    // Set P2 to be rounded Pcal + 5
                    mPgainSlope = Math.Round((mPcal + 5), 0);

                    mDut.DigModSource = DigModSourceEnum.NBVectorQpsk;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Digital Mode Mod Gain and Bias in the NB IQ Path");

                    mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN 3");
                    // BIAS 3 is the result array; BIAS 4 and BIAS 5 are loaded so
                    // CalLowBandAlcModulator can copy each result into them on digital units.
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 3");
                    mAlcModBiasArrayHP1 = GetCalArrayForReadWrite("ALC MOD BIAS 4");
                    mAlcModBiasArrayHP2 = GetCalArrayForReadWrite("ALC MOD BIAS 5");

                    CalLowBandAlcModulator(mPcal, mPgainSlope, "ALC MOD BIAS 3", "ALC MOD GAIN 3", "LBOUT: ALC_MOD_OFFSET_DAC", "LBOUT: ALC_MOD_DRIVER_BIAS/GAIN_DAC");
                }

                // Calibration of Filters Only - HIC LB Analog (Vector Mode)
                if (mode.Contains("LBF ON VECTOR"))
                {
                    mDut.DigModSource = DigModSourceEnum.NBVectorQpsk;

                    mPcal = mLbfStepAttenArray[9]; // 9 dBm Pcal
                    biasArray_OnlyBias = "LB SWITCHED FILTER OFFS IQ";

                    mAlcModBiasArray = GetCalArrayForReadWrite(biasArray_OnlyBias);

                    //Read and Zero array
                    for (int i = 0; i <= (mAlcModBiasArray.Count - 1); i++)
                    {
                        mAlcModBiasArray[i] = 0;
                    }
                    mDut.WriteCalArray(biasArray_OnlyBias, mAlcModBiasArray);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Correction for Low Band Filters Turned on in Vector mode");

                    mDut.LBFilterOn = true;

                    CalibrateAlcOffset(mode, mPcal, biasArray_OnlyBias, "LBOUT: ALC_MOD_OFFSET_DAC");
                }

                // Wide Band IQ Calibration
                if (mode.Contains("WB") && mOptionWideBandIQ)
                {
                    // The wideband path needs an external pilot tone; mModSource is only obtained
                    // in GetRequiredResources when the unit is digital with a wideband option,
                    // which this branch also requires through the WB VECTOR mode.
                    mModSource.WaveformType = "Sine";
                    mModSource.WaveformAmplitude_Vrms = 0.15;			// Pilot Tone Level
                    mModSource.WaveformFrequency_kHz = 100;	// Pilot Tone Frequency

                    // Declare the Wide Band Path
                    mDut.DigModSource = DigModSourceEnum.WidebandBites;

                    // Pcal here is the instrument's own TSR vernier level rather than a table
                    // entry.
                    mPcal = mDut.GetVernier(VernierLevelEnum.TSR);      // Vernier Level

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating Digital Mode Mod Bias in the WB IQ Path");

                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 6");

                    CalibrateAlcOffset(mode, mPcal, "ALC MOD BIAS 6", "LBOUT: ALC_MOD_OFFSET_DAC");
                }
            }

            // mPassStatus is an AND across all passes, so one failed pass makes the whole step
            // fail.
            UpdateStatus(mPassStatus);
            return Status;
        }

        #endregion

        #region helper methods
        /// <summary>
        /// This routine gets the list of required resources.
        /// </summary>
        /// <ETMS-PreviousHistory />
        protected virtual void GetRequiredResources()
        {
            // Any one of these options marks wideband IQ; it controls both whether the function
            // generator is fetched and whether the WB VECTOR pass is added.
            mOptionWideBandIQ = (mDut.OptionPresent("016") ||
                                 mDut.OptionPresent("H16") ||
                                 mDut.OptionPresent("HBR") ||
                                 mDut.OptionPresent("HBQ"));

            if (mDut.IsDigital && mOptionWideBandIQ)
            {
                mModSource = ((IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator)));
            }
        }
        /// <summary>
        /// This routine initializes all of the pieces of equipment that will be used in this test.
        /// </summary>
        /// <ETMS-PreviousHistory />
        protected virtual void InitializeEte()
        {
            if (mDut.IsDigital && mOptionWideBandIQ)
            {
                mModSource.Reset();
            }
        }

        /// <summary>
        /// This routine configures the test equipment back to a safe state.
        /// </summary>
        /// <ETMS-PreviousHistory />
        protected virtual void CleanUpEte()
        {
            if (mDut.IsDigital && mOptionWideBandIQ)
            {
                mModSource.Reset();
            }
        }

        /// <summary>
        /// Empty hook: the base class leaves the power levels as passed; derived classes may change
        /// Pcal, Pmid and P2 per frequency.
        /// </summary>
        protected virtual void DetermineModulatorCalPowerLevels(double freq_MHz, ref double pCal, ref double pMid, ref double pGainLinDelta)
        {
        }
        protected virtual void InitializeDut(String mode, Boolean h18Dpt)
        {
            this.PauseService.Check(this);

            if (mDut.OptionPresent("HY2"))
            {
                // HY2 units leave the diagnostic test mode and preset before the normal power-on
                // preset.
                mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\""); //Turn specials off.  If specials are turned off it changes to the mode bus but doesn't allow you to change vernier
                mDut.WriteDevice(":SYST:PRES");
                mDut.OperationComplete();
            }

            mDut.PowerOnPreset();

            // Option 1EU is enabled when absent, before any level is set.
            if (!(mDut.OptionPresent("1EU")))
            {
                Agilent.Apa.MfgTools.PsgUtils.PsgUtilities.EnableOption1EU(mDut);
            }

            mDut.Frequency_MHz = 100;

            if (h18Dpt) mDut.H18DownConvOn = true;
            else mDut.H18DownConvOn = false;

            //Instrument settings for CW vs SNR
            if (mDut.OptionPresent("HY2") && mode == "CW")
            {
                mDut.WriteDevice("POW:NOIS:STAT OFF");
                mDut.WriteDevice(":FREQ:LBP NORM");
                mDut.WriteDevice(":LBF OFF");

            }
            else if (mDut.OptionPresent("HY2") && mode == "ANALOG CW SNR")
            {
                mDut.WriteDevice("POW:NOIS:STAT ON");
                mDut.WriteDevice(":FREQ:LBP NORM");
                mDut.WriteDevice(":LBF OFF");
            }

            // Opening the ALC around the search-reset command makes the bias start from its reset
            // place before closed-loop work resumes.
            mDut.AlcOpen = true;
            mDut.WriteDevice("diag:pow:alc:sear:res");  //Sets ALC Bias in right place for CW. Anywhere but AMS 16db on with "Peaking During Bias Cal" ERROR
            mDut.AlcOpen = false;                       //per general ALC up/down section on page 7-64 of 5310 PSG Syncrostar Alignment Manuscript, PE46460

            mDut.RFState = true; //Max Power drops out when RF is off anyway, and it saves the frequency response check on the matlab side

            if (mode == "IQ") mDut.DigModState = true;

            if (mDut.IsDigital)
            {
                mDut.SetVernier(VernierLevelEnum.TSR);
            }
            else
            {
                // Analog units run 2 dB below the analog vernier; digital units use the TSR
                // vernier directly.
                mDut.Amplitude_dBm = mDut.GetVernier(VernierLevelEnum.Analog) - 2;
            }
            // Attenuator hold keeps later amplitude changes on the ALC rather than the step
            // attenuator.
            mDut.AttenHoldState = true;

            // clear any errors from the error queue
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// Per frequency, finds an offset DAC value that makes the detector reading at attenCal
        /// match the one at attenRef, after moving the level DAC by the level slope times the step
        /// difference.
        /// </summary>
        private void CalLbfStepAttenCorr(double calPower, double attenRef, double attenCal, string biasArrayName)
        {
            int iterAborts;
            int iterationCount;

            #region Define the cal parameters
            double tolerance = 0.002;
            int numIterations = 20;
            double gain = -500;
            double attenTripPoint = mDut.AttenTripPoint;

            // The SNR table is taken at the 11th LBF step-atten entry instead of the instrument
            // trip point.
            if (biasArrayName == "LB STEP ATTN 16DB CORR SNR") attenTripPoint = mLbfStepAttenArray[11];

            int attenDacMin = 0;
            int attenDacMax = 4095;
            int attenDacInit = 2048;
            int attenDacStep = 1;

            int settleTime_ms = 10;
            int measDelay_ms = 100;
            int measSettleTime_ms = 1000;
            #endregion

            #region create the abus meas
            AbusMeas abusMeas = new AbusMeas(this.mDut, "ALC: DET_LVL_ABUS", 0.0, settleTime_ms, measDelay_ms, measSettleTime_ms);
            abusMeas.calAbus(128, 20);
            #endregion

            #region create the attenDac setting object
            DacSetting attenDac = new DacSetting(this.mDut, "LBOUT: ALC_MOD_OFFSET_DAC", attenDacInit, attenDacMin, attenDacMax, attenDacStep);
            #endregion

            #region create the minimize offset iteration object
            MinimizeOffsetIteration firstMinimizeOffsetDac = new MinimizeOffsetIteration("Minimize Offset Iteration - LBF " + attenCal + " dB Correction Iteration", attenDac, abusMeas, attenDacInit, 0, 0, tolerance, gain, numIterations);
            #endregion

            // Turn off atten hold
            mDut.AttenHoldState = false;

            //Increase atteotiation to decrease power so SMU doesn't saturate
            mDut.Amplitude_dBm = (attenTripPoint + 1);

            // Turn back on atten hold
            mDut.AttenHoldState = true;

            //Open ALC
            mDut.AlcOpen = true;

            //Turn auto onboard correction on
            mDut.WriteDevice("diag:lbf:att:enab 1");

            //Loop around mStartIndex to mStopIndex in mFreqIndexArray
            for (int i = mStartIndex; i <= mStopIndex; i++)
            {
                mDut.Frequency_MHz = mFreqIndexArray[i] / 1e6;

                //Restore Power to TSR
                mDut.Amplitude_dBm = attenTripPoint + 5;

                //Read the level dac
                double pCalVoltage = mDut.ReadLatch("ALC: LVL_DAC");

                //Restore Power to TSR -5
                mDut.Amplitude_dBm = attenTripPoint - 5;

                //Read the level dac
                double pCalVoltage2 = mDut.ReadLatch("ALC: LVL_DAC");

                //Calculate the Slope of the TSR to TSR - 10 dB
                double slope = (pCalVoltage - pCalVoltage2) / 10;

                //Calculate the Offset between the TSR DAC Attn Correction
                double DacAttnOffset = (attenCal - attenRef) * slope;

                //Set settings
                mDut.Amplitude_dBm = calPower;

                //Read the level dac at the cal power
                double newlvldac = mDut.ReadLatch("ALC: LVL_DAC");

                //Read the bias dac
                double biasDac = firstMinimizeOffsetDac.ReadSetting();

                //Write the update the attenuator
                mDut.WriteLatch("LBF: STEP_ATTEN", attenRef);

                //Set the desired measurement
                double desiredMeas = firstMinimizeOffsetDac.MakeMeas();

                // Reset the step atten to the desired written value to update digital offsets
                mDut.WriteLatch("LBF: STEP_ATTEN", attenCal);

                // Write out the lbf correction
                mDut.WriteLatch("ALC: LVL_DAC", (newlvldac + DacAttnOffset));

                //minimize the tolerance
                firstMinimizeOffsetDac.DesiredMeas = desiredMeas;
                // A measurement at the new attenuator setting is taken before the search starts.
                firstMinimizeOffsetDac.MakeMeas();
                mPassStatus &= IterationRoutines.minimizeOffset(firstMinimizeOffsetDac, out iterAborts, out iterationCount);

                //save the offset DAC setting.
                double offsetDAC = firstMinimizeOffsetDac.ReadSetting();

                //Subtract off current setting and set correct value in array
                mAlcModBiasArray[i] = offsetDAC - biasDac;

                UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i], "");

                this.PauseService.Check(this);
                UpdateStatus(mPassStatus);
            }

            CommitModifiedArrayToDut(mPassStatus, biasArrayName);

            //Turn autoatten off
            mDut.WriteDevice("diag:lbf:att:enab 0");

            mDut.AlcOpen = false;  //Close ALC
            mDut.AttenHoldState = false; //turn off atten hold
        }

        /// <summary>
        /// Closed-loop search of an offset DAC at calPower for each frequency up to 3.2 GHz, or 2
        /// GHz for switched-filter and BIAS 7 arrays; stops at the first failure.
        /// </summary>
        protected void CalibrateAlcOffset(string calPath, double calPower, string biasArrayName, string modBiasDacName)
        {
            double valDiff;
            int iterAborts;
            int iterationCount;

            #region Define the cal parameters
            // mod bias DAC
            int modBiasDacMin = 0;
            int modBiasDacMax = 4095;
            int modBiasDacInit = 2048;
            int modBiasDacStep = 1;

            double tolerance = 0.001;
            int numIterations = 20;
            double freq = 3.2e9; //Set freq to higher range, since we changed to detector scanning.

            double gain = 300;
            double lastSetting = 0.0;

            //Switched filter offsets are calibrated up to 2 GHz only
            if (biasArrayName.Contains("LB SWITCHED FILTER") || biasArrayName.Contains("BIAS 7"))
            {
                freq = 2e9;
            }
            #endregion

            #region create the graph objects

            double xMin = mFreqIndexArray[mStartIndex] / 1e6;
            // The sweep ends at the lower of the stop-index frequency and the path limit.
            double xMax = Math.Min(mFreqIndexArray[mStopIndex], freq) / 1e6;
            IXYGraphProperties graph = CreateGraph(xMin, xMax, calPath, "Frequency (MHz)", "Array Value (bits)");

            IXYCurveProperties curveBias = CreateCurve(biasArrayName, graph);
            #endregion

            #region create the abus meas
            AbusMeas abusMeas = new AbusMeas(this.mDut, "ALC: INT_OUT_ABUS", 0.0000, 10, 1, 25);
            abusMeas.calAbus(128, 20);
            #endregion

            #region create the dac setting objects

            // mod offset dac
            DacSetting modBiasDac = new DacSetting(this.mDut, modBiasDacName, modBiasDacInit, modBiasDacMin, modBiasDacMax, modBiasDacStep);
            #endregion


            #region create the minimize offset iteration object
            MinimizeOffsetIteration firstMinimizeOffsetDac = new MinimizeOffsetIteration("Minimize Offset Iteration - " + modBiasDacName, modBiasDac, abusMeas, modBiasDacInit, 0, 0, tolerance, gain, numIterations);

            #endregion

            #region Set Sweep Up Power Level

            mDut.Amplitude_dBm = calPower;

            #endregion

            #region Calibrate all freqs

            //Close ALC
            mDut.AlcOpen = false;

            //Loop around mStartIndex to mStopIndex in mFreqIndexArray
            for (int i = mStartIndex; mFreqIndexArray[i] <= (xMax * 1e6) && mPassStatus; i++)
            {
                //Calibrating /////////
                mDut.Frequency_MHz = mFreqIndexArray[i] / 1e6;

                //Read the modBiasDac
                double modBiasDacValue = modBiasDac.ReadSetting();
                // valDiff is the array entry minus the live DAC; adding it back to the search
                // result turns a DAC value into an array value.
                valDiff = mAlcModBiasArray[i] - modBiasDacValue;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("Freq_MHz = {0}, Pcal = {1}, BiasDacOffset = {2}", mFreqIndexArray[i] / 1e6, calPower, valDiff));

                //Setup for minimizeOffset
                //Guess should be same for each minimize offset. Upload last values as guess for next iteration to reduce time
                if (i == 0)
                {
                    firstMinimizeOffsetDac.SettingValue = modBiasDacValue;
                }
                else
                {
                    firstMinimizeOffsetDac.ApplySetting(lastSetting);
                }

                firstMinimizeOffsetDac.MakeMeas();

                //Calibrate the first offset DAC first
                mPassStatus &= IterationRoutines.minimizeOffset(firstMinimizeOffsetDac, out iterAborts,
                    out iterationCount);
                lastSetting = firstMinimizeOffsetDac.ReadSetting();

                //Save the mod bias DAC
                mAlcModBiasArray[i] = lastSetting + valDiff;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Bias DAC Setting " + firstMinimizeOffsetDac.SettingValue);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, biasArrayName + " array value = " + mAlcModBiasArray[i] + " DAC counts.\n");

                this.PauseService.Check(this);
                UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i], "");
                GraphingService.AddPointToCurve(graph, curveBias, mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i]);
                UpdateStatus(mPassStatus);
            }
            CommitModifiedArrayToDut(mPassStatus, biasArrayName);
            #endregion
        }

        /// <summary>
        /// Searches the bias and gain DACs per frequency until both targets hold together; the gain
        /// target is the level DAC change between Pcal and P2.
        /// </summary>
        protected void CalLowBandAlcModulator(double pCal, double pGainLinDelta, string biasArrayName, string gainArrayName, string biasDacName, string gainDacName)
        {
            #region variable declarations

            bool bDone = false;
            double valDiff;
            int j = 0;
            double gainLevDacPmid = 0;
            int iterAborts;
            int iterationCount;

            #region Define the cal parameters
            int modBiasDacMin = 0;
            // Both DACs are capped at 3700, below the 4095 used elsewhere in this class.
            int modBiasDacMax = 3700;
            int modBiasDacInit = 2048;
            int modBiasDacStep = 1;
            //The minimum Bias DAC value is 200 for all but the 333C, which will force evaluations on the 
            //mod buffer nodes with a value of 0. This is necessary to make sure that the 
            //gain dac does not hit the min value of 0.
            if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
            {
                modBiasDacMin = 0;
            }
            else
            {
                modBiasDacMin = 200;
            }


            int modGainDacMin = modBiasDacMin;
            int modGainDacMax = 3700;
            int modGainDacInit = 2048;
            int modGainDacStep = 1;

            double tolerance = 0.002;
            double gainTolerance = 0.004; //increased from 0.002 so that the cal can pass
            double weight = 400;
            double gainWeight = 0.004;
            int numIterations = 20;
            double defaultBias = 0;
            double defaultGain = 0;
            double pMid = 0;
            double freq = 3200;

            double minLimit = -9.5;
            double maxLimit = 9.5;
            #endregion

            #region Create Graph and Curves
            //Change name depending on type of path
            string calPath;
            string hp1ArrayName;
            if (biasArrayName == "ALC MOD BIAS 3")
            {
                hp1ArrayName = "ALC MOD BIAS 4";
                calPath = "LB Digital Alc Modulator Cal";
            }
            else if (biasArrayName == "ALC MOD BIAS 8")
            {
                hp1ArrayName = "ALC MOD BIAS 2";
                calPath = "LB CW Alc Modulator Cal SNR";
            }
            else
            {
                hp1ArrayName = "ALC MOD BIAS 2";
                calPath = "LB CW Alc Modulator Cal";
            }


            double xMin = mDut.MinFrequency_MHz;
            double xMax = Math.Min(mDut.MaxFrequency_MHz, freq);

            IXYGraphProperties graph = CreateGraph(xMin, xMax, calPath, "Frequency (MHz)", "Array Value (bits)");
            IXYCurveProperties curveBias = CreateCurve(biasArrayName, graph);
            IXYCurveProperties curveGain = CreateCurve(gainArrayName, graph);
            #endregion

            #region create the abus meas
            AbusMeas abusMeas = new BoundedAbusMeas(this.mDut, "ALC: INT_OUT_ABUS", 0.0, 10, 1, 25, minLimit, maxLimit);
            abusMeas.calAbus(128, 20);
            #endregion

            #region create the dac setting objects

            // mod bias DAC
            DacSetting modBiasDac = new DacSetting(this.mDut, biasDacName, modBiasDacInit, modBiasDacMin, modBiasDacMax, modBiasDacStep);


            // mod gain DAC
            DacSetting modGainDac = new DacSetting(this.mDut, gainDacName, modGainDacInit, modGainDacMin, modGainDacMax, modGainDacStep);

            #endregion

            #region create the setting delta meas
            DacSetting sgDummyGainDac = new DacSetting(this.mDut, "ALC: LVL_DAC", modGainDacInit, modGainDacMin, 65535, modGainDacStep);
            SettingDeltaMeas modGainDacDeltaMeas = new SettingDeltaMeas("ALC Lvl DAC Int Voltage Diff Meas", abusMeas, sgDummyGainDac, PsgUtilities.SettingDeltaMeas, 0.0, 0.0);
            #endregion

            #region create the minimize offset iteration object

            // mod bias DAC
            MinimizeOffsetIteration modBiasMinimizeOffsetDac = new MinimizeOffsetIteration("Minimize Offset Iteration - " + biasDacName, modBiasDac, abusMeas, modBiasDacInit, 0, 0, tolerance, weight, numIterations);


            // mod gain DAC
            MinimizeOffsetIteration modGainMinimizeOffsetDac = new MinimizeOffsetIteration("Minimize Offset Iteration - Mod Gain Dac Delta Meas", modGainDac, modGainDacDeltaMeas, modGainDacInit, 0, 0, gainTolerance, gainWeight, numIterations);
            #endregion

            #endregion

            for (int i = mStartIndex; i <= mStopIndex && mPassStatus; i++)
            {
                DetermineModulatorCalPowerLevels(mFreqIndexArray[i] / 1e6, ref pCal, ref pMid, ref pGainLinDelta);  // Pcal, Pmid and P2 can be updated from this routine

                mDut.Frequency_MHz = mFreqIndexArray[i] / 1e6;

                //See DetermineModulatorCalPowerLevels.cs for mPgainLin values
                mDut.Amplitude_dBm = pGainLinDelta;
                double gainLevDacP2 = mDut.ReadLatch("ALC: LVL_DAC"); //Read the ALC LVL DAC at P2 = Pp1 = mPgainLin, most of the time this is the SG DAC Gain (H111)

                //Set to 5 dB atten during Analog.
                mDut.Amplitude_dBm = pCal;
                double gainLevDacPcal = mDut.ReadLatch("ALC: LVL_DAC");

                //Read settings
                if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
                {
                    mDut.Amplitude_dBm = pMid;
                    gainLevDacPmid = mDut.ReadLatch("ALC: LVL_DAC");
                }
                // The level DAC span between Pcal and P2 that the gain search must reproduce.
                valDiff = gainLevDacPcal - gainLevDacP2;

                // Offset between the bias array entry and the live bias DAC, added back to the
                // stored result.
                double DacBiasValue = mAlcModBiasArray[i] - mDut.ReadLatch(biasDacName);

                //Check if new Bias value is too much off from default. It is possible that the 109 DAC will hit a limit before it gets to its code value.
                // Only needed for IQ path though.
                if (mDut.ProductVintage != PsgProductVintageEnum.PSG333xB)
                {
                    // Outside PSG333xB an offset over 150 counts fails the cal and logs the DAC
                    // equation inputs read from the unit.
                    if (Math.Abs(DacBiasValue) > 150) //arbitrary value. 15dbm for a 109 DAC code of 4095
                    {
                        mPassStatus = false;
                        string busCode = "";
                        mDut.WriteDevice("diag:mfg? \"ALC_BIAS_DAC\"");
                        busCode = mDut.ReadDevice();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "There is a large offset between the " + biasDacName + " DAC and the " + biasArrayName + " array.  Failing Calibration.");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "The inputs to the " + biasDacName + " DAC equation are " + busCode);
                    }
                }

                //SG DAC gain setting
                modGainDacDeltaMeas.SettingDelta = valDiff;

                //Initialize variables
                j = 0;
                bDone = false;

                //Guess should be same for each minimize offset. Upload last values as guess for next iteration to reduce time
                if (i == 0 || i == 40)
                {
                    modBiasMinimizeOffsetDac.SettingValue = modBiasDac.ReadSetting();
                    modGainMinimizeOffsetDac.SettingValue = modGainDac.ReadSetting();
                }
                else
                {
                    modBiasMinimizeOffsetDac.ApplySetting(defaultBias);
                    modGainMinimizeOffsetDac.ApplySetting(defaultGain);
                }

                modBiasMinimizeOffsetDac.MakeMeas();

                //Calibrate the first offset DAC first
                mPassStatus &= IterationRoutines.minimizeOffset(modBiasMinimizeOffsetDac, out iterAborts,
                    out iterationCount);

                if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
                {
                    //Set Gain DAC back to gainLevDacPcal
                    sgDummyGainDac.ApplySetting(gainLevDacPcal);
                }
                modGainMinimizeOffsetDac.MakeMeas();

                double oldval = 0;

                do
                {
                    this.PauseService.Check(this);
                    j++;
                    // At pass 5 the bias moves to the midpoint of its last two values and its
                    // tolerance doubles; at pass 10 both tolerances double again. They are reset
                    // after a good frequency.
                    if (j == 5)
                    {
                        //If oscillation doesn't stop after 5 iterations of the loop.
                        //Set the setting of modBiasMinimizeOffsetDac to the halfway point of the difference between 
                        //it's current value and the previous value.
                        double temp = Math.Round((modBiasMinimizeOffsetDac.SettingValue - oldval) / 2) + oldval;
                        modBiasMinimizeOffsetDac.ApplySetting(temp);
                        modBiasMinimizeOffsetDac.MakeMeas();
                        modBiasMinimizeOffsetDac.Tolerance = modBiasMinimizeOffsetDac.Tolerance * 2;
                    }
                    else if (j == 10)
                    {
                        //If oscillation still doesn't stop, increment the tolerance levels.
                        modGainMinimizeOffsetDac.Tolerance = modGainMinimizeOffsetDac.Tolerance * 2;
                        modBiasMinimizeOffsetDac.Tolerance = modBiasMinimizeOffsetDac.Tolerance * 2;
                    }
                    mPassStatus &= IterationRoutines.minimizeOffset(modGainMinimizeOffsetDac, out iterAborts,
                        out iterationCount);

                    if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
                    {
                        //Set Gain DAC to gainLevDacPmid
                        sgDummyGainDac.ApplySetting(gainLevDacPmid);
                    }
                    oldval = modBiasMinimizeOffsetDac.SettingValue;
                    mPassStatus &= IterationRoutines.minimizeOffset(modBiasMinimizeOffsetDac, out iterAborts,
                        out iterationCount);

                    if (mDut.ProductVintage == PsgProductVintageEnum.PSG333xB)
                    {
                        //Set Gain DAC back to gainLevDac
                        sgDummyGainDac.ApplySetting(gainLevDacPcal);
                    }
                    // Done only when the gain error is within the possibly widened tolerance after
                    // the bias search; at most 20 passes.
                    if ((Math.Abs(modGainMinimizeOffsetDac.MakeMeas()) < modGainMinimizeOffsetDac.Tolerance) &&
                        mPassStatus == true)
                        bDone = true;
                } while (!bDone && mPassStatus == true && j < 20);

                //If up/down doesn't converge on a good answer in 20 iterations, fail this cal.
                if (bDone == false)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "//////////////Cal Failed at " + mFreqIndexArray[i] / 1e6 + " MHz//////////////");
                    mPassStatus = false;
                }

                //Save the mod bias DAC and the mod gain DAC. 
                else
                {
                    //Mod Gain has Found Offset From Datasheet so no subtraction is necessary. For the 333C Gain could be negative.
                    //Mod Bias must be subtracted now to get array. This value was written initially to calibrate gain.
                    mAlcModGainArray[i] = modGainMinimizeOffsetDac.ReadSetting();
                    // The bias result goes back into array terms with DacBiasValue; the gain
                    // result is stored as read.
                    mAlcModBiasArray[i] = modBiasMinimizeOffsetDac.ReadSetting() + DacBiasValue;

                    UpdateFrequencyIndexedResult(gainArrayName, mFreqIndexArray[i] / 1e6, mAlcModGainArray[i], "");
                    UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i], "");
                    GraphingService.AddPointToCurve(graph, curveBias, mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i]);
                    GraphingService.AddPointToCurve(graph, curveGain, mFreqIndexArray[i] / 1e6, mAlcModGainArray[i]);

                    if (mDut.IsDigital && mDut.ProductVintage != PsgProductVintageEnum.PSG333xB)
                    {
                        // Digital units outside PSG333xB share this bias result with HP1, and with
                        // HP2 on the BIAS 3 path; those arrays are committed after the sweep.
                        mAlcModBiasArrayHP1[i] = mAlcModBiasArray[i];
                        if (biasArrayName.Contains("BIAS 3"))
                        {
                            mAlcModBiasArrayHP2[i] = mAlcModBiasArray[i];
                        }
                    }
                    //Use as guesses the next time this loop iterates
                    defaultGain = modGainMinimizeOffsetDac.SettingValue;
                    defaultBias = modBiasMinimizeOffsetDac.SettingValue;

                    #region Change tolerances back now that they isolated the HP1 path from the 109 DAC
                    modBiasMinimizeOffsetDac.Tolerance = tolerance;
                    modGainMinimizeOffsetDac.Tolerance = gainTolerance;
                    #endregion

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("Freq_MHz = {0}, Pcal = {1}, P2 = {2}, BiasDacOffset = {3}", mFreqIndexArray[i] / 1e6, pCal, pGainLinDelta, DacBiasValue));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Gain DAC Setting " + mAlcModGainArray[i]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Bias DAC Setting " + modBiasMinimizeOffsetDac.SettingValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Number of Gain Iterations " + modGainMinimizeOffsetDac.NumIterations);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Number of Bias Iterations " + modBiasMinimizeOffsetDac.NumIterations);
                    modGainMinimizeOffsetDac.NumIterations = 0;
                    modBiasMinimizeOffsetDac.NumIterations = 0;
                }
                UpdateStatus(mPassStatus);
            }

            #region Commit arrays
            // Commit status is the overall pass flag, so a failure at any frequency marks every
            // array commit as failed.
            CommitModifiedArrayToDut(mPassStatus, gainArrayName);
            CommitModifiedArrayToDut(mPassStatus, biasArrayName);

            if (mDut.IsDigital && mDut.ProductVintage != PsgProductVintageEnum.PSG333xB)
            {
                CommitModifiedArrayToDut(mPassStatus, hp1ArrayName);
                if (biasArrayName.Contains("BIAS 3"))
                {
                    CommitModifiedArrayToDut(mPassStatus, "ALC MOD BIAS 5");
                }
            }

            #endregion

        }
        #region Graphing

        private IXYCurveProperties CreateCurve(string arrayName, IXYGraphProperties graph)
        {
            IXYCurveProperties curveProps = GraphingService.GetCurveProperties();
            // BIAS is checked first, so a name holding both words is drawn as a bias curve.
            if (arrayName.Contains("BIAS"))
            {
                curveProps.Color = Color.Red;
                curveProps.LineType = LineType.Solid;
            }
            else if (arrayName.Contains("GAIN"))
            {
                curveProps.Color = Color.Blue;
                curveProps.LineType = LineType.Dashed;
            }
            else
            {
                curveProps.Color = Color.Purple;
                curveProps.LineType = LineType.Dotted;
            }
            curveProps.Label = string.Format(arrayName);
            GraphingService.PlotCurveOnGraph(graph, curveProps);
            return curveProps;
        }

        private IXYGraphProperties CreateGraph(double xMin, double xMax, string graphTitle, string xLabel, string yLabel)
        {
            IXYGraphProperties graphProps = GraphingService.GetGraphProperties();
            graphProps.Title = graphTitle;
            graphProps.Name = graphProps.Title;
            graphProps.YAxisLabel = yLabel;
            graphProps.XAxisLabel = xLabel;
            graphProps.XAxisMin = xMin;
            graphProps.XAxisMax = xMax;
            graphProps.CurveColorAutoMode = false;
            graphProps.SymbolTypeAutoMode = false;
            return graphProps;
        }
        #endregion

        #endregion
    }
}
