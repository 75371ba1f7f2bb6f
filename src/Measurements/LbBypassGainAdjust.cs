using System;
using System.ComponentModel;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Attributes;
using Agilent.CalTest.ModuleCommon.Attributes.MetaData;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{    /// <summary>
    /// The <see cref="LbBypassGainAdjust"/> class modifies the Low Band Bypass Gain Adjust Calibration
    /// mode values to be used for leveling when Low Band Bypass mode is used.
    /// A CalTest 'Algorithm' runs under control of CalTest's
    /// Measurement Module Executive (MainController).  A CalTest Algorithm
    /// typically derives from the <see cref="GondorAlgorithmInterface"/> class.
    /// Its constructor looks like: public LbBypassGainAdjust(IContainer container)
    /// Refer to Help&gt;Start the Algorithm/Module Developers Tutorial.
    /// </summary>
    [CalTestAlgorithm(140, "LB Bypass Gain Adjust Calibration", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class LbBypassGainAdjust : PsgAdjustmentBase
    {
        #region Fields
        private List<double> mFreqIndexArray;
        private string mFreqIndexArrayName = "RF CHAIN INDEX";
        private List<double> mOutputGainAdjust1Array;
        private List<double> mOutputGainAdjust4Array;
        private string mOutputGainAdjust1ArrayName = "OUTPUT GAIN ADJUST 1";
        private string mOutputGainAdjust4ArrayName = "OUTPUT GAIN ADJUST 4";
        /// <summary>
        /// -999 marks the limits as not yet computed. They are set at the start of each cal run.
        /// </summary>
        private double mMaxCalFreq_Hz = -999;
        private double mMinCalFreq_Hz = -999;
        private bool mPassStatus = true;
        /// <summary>
        /// This is the gain-adjust detector target, and also the excess-power threshold checked
        /// after parking the gain-adjust DAC.
        /// </summary>
        private double mGainAdjustTarget = 6.5;
        #endregion

        #region Construction
        public LbBypassGainAdjust(IContainer container)
            : base(container)
        {
        }

        public LbBypassGainAdjust()
        {
        }

        #endregion // Construction

        #region IInstrument Members
        protected override void UserSetup()
        {
            base.UserSetup();

            // With option HY2 present, no arrays are acquired. UserRun checks the same option, so
            // the cal loop never touches the null arrays.
            if (!mDut.OptionPresent("HY2"))
            {
                // Setup
                this.InitializeDut("BypassGainAdjust");

                // Acquire data arrays used in the algorithm
                mFreqIndexArray = base.GetCalArrayForRead(mFreqIndexArrayName);

                // Acquire data arrays used in the algorithm
                mOutputGainAdjust1Array = GetCalArrayForReadWrite(mOutputGainAdjust1ArrayName);

                // Acquire digital only calibration array
                if (mDut.IsDigital)
                {
                    mOutputGainAdjust4Array = GetCalArrayForReadWrite(mOutputGainAdjust4ArrayName);
                }
            }
            
        }

        /// <summary>
        /// This method performs the acutal meat of the Module.
        /// It executes a measurement module loop based on the instrument state
        /// table eitehr read from an embedded resource in the Module DLL or optionally
        /// from a resource (typically in a Module.progressDescriptionXMLfile) that 
        /// can be replaced without requiring an updated Module DLL.
        /// Refer to Help&gt;Start the Algorithm/Module Developers Tutorial.
        /// </summary>
        ///<param name="vars"> 
        ///vars[0] contains the Module Call Type passed in from the Measurement Calls Executive (EtmsCallsController).
        ///  </param>
        /// <returns></returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            if (!mDut.OptionPresent("HY2"))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "LB Bypass Gain Adjust Calibration");

                string callType;
                System.Collections.Generic.List<object[]> callList = new System.Collections.Generic.List<object[]>();
                // A null vars list runs the default low-power cal. Any unrecognized call type does
                // nothing and still reports the current status.
                if (vars != null)
                    callList.Add(vars);
                else
                    callList.Add(new object[] { "GAIN ADJUST CAL" });

                foreach (object[] callValue in callList)
                {
                    callType = Convert.ToString(callValue[0]);
                    switch (callType)
                    {
                        case "GAIN ADJUST CAL":     // Case as normal
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "LB Bypass GAIN ADJUST CAL");

                            LowBandBypassGainAdjustCal("CAL_LP");
                            break;
                        case "GAIN ADJUST CAL HP":     // Case as normal
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "LB Bypass GAIN ADJUST CAL HP");
                            LowBandBypassGainAdjustCal("CAL_HP");
                            break;

                    }
                }

            }
            // When option HY2 is present, no cal runs and the status comes from the initial
            // mPassStatus, which is true.
            this.Status = this.UpdateStatus(); // Return an updated status
            return this.Status;
        }
        #endregion

        #region Non public members
        /// <summary>
        /// Adjusts a DAC to the ssetting that results in the desired Measured Value
        /// </summary>
        /// <param name="MinimizeOffsetObj">The iteration object to operate on, containing a measurement and a setting</param>
        /// <param name="adjustDacName">The name of the DAC being iterated on for error reporting</param>
        /// <param name="desiredMeas">Desired measurement value</param>
        /// <param name="tolerance">convergence tolerance</param>
        private void AdjustDacToDesiredMeas(MinimizeOffsetIteration MinimizeOffsetObj,
            string adjustDacName,
            double desiredMeas,
            double tolerance,
            int FreqIndex)
        {

            // If fail, there is no need to keep on running.
            if (mPassStatus == false)
                return;

            //Performs measurement
            MinimizeOffsetObj.MakeMeas();

            //Defines the desired measurment value
            MinimizeOffsetObj.DesiredMeas = desiredMeas;
            // The retries below relax these on the shared object; each call starts from the
            // caller's tolerance and the object's own limit and delay, and puts them back.
            MinimizeOffsetObj.Tolerance = tolerance;
            double settingLowerLimit = MinimizeOffsetObj.SettingLowerLimit;
            int measDelay_ms = MinimizeOffsetObj.MeasObj.MeasDelay_ms;

            int iterationloop;
            int iterationCount;

            if ((adjustDacName == "Gain_Adjust") || (adjustDacName == "LBOUT: PRE_LEVEL_REF_DAC")) //extra iteration for Gain Adjust iteration
            {
                bool continueLoop = true;
                int adjustmentindex = 0;

                while (continueLoop)
                {
                    // minimizeOffset's result is ANDed into mPassStatus, so a failure from any
                    // earlier step also counts as a failure here. The reset at the end of each
                    // pass clears it only while retries remain.
                    mPassStatus &= Agilent.Apa.MfgTools.MfgUtils.IterationRoutines.minimizeOffset(MinimizeOffsetObj, out iterationloop, out iterationCount);

                    //Change tolerance, lowerlimit to eventually get it to pass.  Stop when it has been iterated 5 times. (adjustmentindex =0,1,2,3,4,5).
                    if ((mPassStatus == false) && (adjustmentindex == 0) && (adjustDacName == "Gain_Adjust"))
                    {
                        //Only modify upper right corner.
                        MinimizeOffsetObj.SettingLowerLimit = 1000;

                        //Originally goes out of loop at 0.25 dB max tolerance if there has been adjusting of tolerance, then stop. 
                        MinimizeOffsetObj.Tolerance = 0.25;

                    }

                    if ((mPassStatus == false) && (adjustmentindex == 1) && (adjustDacName == "Gain_Adjust"))
                    {
                        //Only modify upper right corner.
                        MinimizeOffsetObj.SettingLowerLimit = 1500;

                        //Originally goes out of loop at 0.3 dB max tolerance if there has been adjusting of tolerance, then stop. 
                        MinimizeOffsetObj.Tolerance = 0.3;

                        //Only modify upper right corner.
                        MinimizeOffsetObj.MeasObj.MeasDelay_ms = 50;
                    }

                    if ((mPassStatus == false) &&  (adjustmentindex == 2) &&  (adjustDacName == "Gain_Adjust"))
                    {
                        //Only modify upper right corner.
                        MinimizeOffsetObj.SettingLowerLimit = 1500;

                        //Originally goes out of loop at 0.35 dB max tolerance if there has been adjusting of tolerance, then stop. 
                        MinimizeOffsetObj.Tolerance = 0.35;


                    }

                    if ((mPassStatus == false) &&  (adjustmentindex == 3) &&  (adjustDacName == "Gain_Adjust"))
                    {
                        //Only modify upper right corner.
                        MinimizeOffsetObj.SettingLowerLimit = 2000;

                        //Originally goes out of loop at 0.4 dB max tolerance if there has been adjusting of tolerance, then stop. 
                        MinimizeOffsetObj.Tolerance = 0.4;


                    }

                    if ((mPassStatus == false) && (adjustmentindex == 4) && (adjustDacName == "Gain_Adjust"))
                    {
                        //Only modify upper right corner.
                        MinimizeOffsetObj.SettingLowerLimit = 2500;

                        //Originally goes out of loop at 0.5 dB max tolerance if there has been adjusting of tolerance, then stop. 
                        MinimizeOffsetObj.Tolerance = 0.5;


                    }
                    //End of modifying upper right corner

                    if ((mPassStatus == true) || (adjustmentindex == 5))
                    {
                        continueLoop = false;
                    }

                    //After each loop, if fails, update adjustmentindex and set MeasStatus back to true
                    if ((mPassStatus == false) && (adjustmentindex != 5))
                    {
                        adjustmentindex++;
                        mPassStatus = true;
                    }

                }
                MinimizeOffsetObj.SettingLowerLimit = settingLowerLimit;
                MinimizeOffsetObj.MeasObj.MeasDelay_ms = measDelay_ms;
            }
            else
            {
                mPassStatus &= IterationRoutines.minimizeOffset(MinimizeOffsetObj, out iterationloop, out iterationCount);
            }
         
            if (mPassStatus == false)
            {
                //Check which iteration failed
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal,
                    adjustDacName + " - Iteration failed at Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex]/1000000) + "MHZ");
            }
            
        }

        private void LowBandBypassGainAdjustCal(string calMode)
        {
            // Any mode other than CAL_HP keeps -30 dBm.
            double preferredPower = -30;

            if (calMode == "CAL_LP")
            {
                preferredPower = -30;
            }
            else if (calMode == "CAL_HP")
            {
                preferredPower = -15;
            }

            // Setup

            // Initial Gain Adjust DAC setting
            double preferredLbPreLevelDetMeasured = 500;
        
            double dacMin = 0;
            double dacMax = 4095;
            double dacStep = 1;

            int preLevelDetSettlingTime = 200;
            int gainAdjustSettlingTime = 150;

            // fine tuned only for analysing up front cal.
            double preLevelDetVoltageTolerance = 0.005;

            // fine tuned only for analysing up front cal.
            double gainAdjustVoltageTolerance = 0.25;

            int iterationTimeout = 32;


            int iterationSafetyFactor = 20;
            double prelevelDetMin = 0;
            double prelevelDetMax = 0;
            double estimatedInitialGainAdjust = -0.56;
            double maxGainAdjust = 2048;

            string gainAdjustDacName = "LBOUT: GAIN_ADJ_MOD_BIAS_DAC";

            // Non-digital units use a different gain-adjust DAC and longer settling times.
            if (!mDut.IsDigital)
            {
                gainAdjustDacName = "LBOUT: GAIN_ADJUST_DAC";
                preLevelDetSettlingTime = 250;
                gainAdjustSettlingTime = 200;
            }

            /*Create an AbusMeas object for reading Prelevel Det*/
            AbusMeas preLevelDet = new AbusMeas(mDut, "LBOUT: PRE_LEVEL_DET_ABUS", 0, preLevelDetSettlingTime, gainAdjustSettlingTime,
                                                iterationTimeout);
            AbusMeas gainAdjustDet = new AbusMeas(mDut, "LBOUT: PRELEVEL_DRIVE_ABUS", 0, preLevelDetSettlingTime, gainAdjustSettlingTime,
                                               iterationTimeout);

            /*Create an DAC setting for reading Prelevel DAC*/
            DacSetting preLevelDac = new DacSetting(mDut, "LBOUT: PRE_LEVEL_REF_DAC", 0, dacMin,
                                                    dacMax, dacStep);

            /*Create an DAC setting for reading Gain Adjust DAC*/
            DacSetting gainAdjustDac = new DacSetting(mDut, gainAdjustDacName, preferredLbPreLevelDetMeasured, dacMin,
                                                      dacMax, dacStep);

            /*Create an minimize offset iteration object*/
            MinimizeOffsetIteration prelevelDac = new MinimizeOffsetIteration("Minimize Offset Iteration - Prelevel Dac Adjust",
                preLevelDac, preLevelDet, 2048, prelevelDetMin, prelevelDetMax,
                preLevelDetVoltageTolerance, 1.0, iterationSafetyFactor);
            /*Create an minimize offset iteration object*/
            MinimizeOffsetIteration gainAdjust = new MinimizeOffsetIteration("Minimize Offset Iteration - GainAdjust",
                gainAdjustDac, gainAdjustDet, 2048, prelevelDetMin, mGainAdjustTarget,
                gainAdjustVoltageTolerance, 1.0, iterationSafetyFactor);

            // Condition array frequency limits
            mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz * 1.0e6, 3.2e9);
            // The lowest frequency in the cal array acts as a floor, so mFreqIndexArray must hold
            // at least one entry before this runs.
            mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz * 1.0e6, mFreqIndexArray[0]);

            // Iterate, 
            int FrequencyIndex = 0; //Frequency index in the loop.
            // The loop stops at the first entry above mMaxCalFreq_Hz, so it assumes the index
            // array is sorted ascending. Entries below mMinCalFreq_Hz are skipped but still
            // advance the index.
            while (FrequencyIndex < mFreqIndexArray.Count && mFreqIndexArray[FrequencyIndex] <= mMaxCalFreq_Hz)
            {
                // Snap Shot of Prelevel Det Value
                double presetPrelevelDetSnapShot = -999;
                double prelevelDetMeasured = -999;
                double prelevelDetMaxMeasured = -999;

                //Is the Freq Index in the range
                if (mFreqIndexArray[FrequencyIndex] >= mMinCalFreq_Hz && mFreqIndexArray[FrequencyIndex] <= mMaxCalFreq_Hz)
                {
                    // Log all the freq to see
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "Freq = " + Convert.ToString(mFreqIndexArray[FrequencyIndex] / 1.0e6) + "MHZ" + "Frequency Index = " + Convert.ToString(FrequencyIndex));

                    // Support user Pause and Abort commands from CalTest.
                    this.PauseService.Check(this);

                    // Set frequency and power on the PSG.
                    if ((mFreqIndexArray[FrequencyIndex] / 1.0e6) > 1000)
                    {
                        // Once above 1000 MHz the longer settling is assigned, but the measurement
                        // objects were built with the earlier values, and these locals are not
                        // passed to them again.
                        preLevelDetSettlingTime = 300;
                        gainAdjustSettlingTime = 300;
                    }
                    // Frequency is set before amplitude, and both are set before the latch
                    // snapshot so the snapshot reflects this frequency.
                    mDut.Frequency_MHz = mFreqIndexArray[FrequencyIndex] / 1.0e6;
                    mDut.Amplitude_dBm = preferredPower;

                    // Snap shot current pre level dac settings
                    presetPrelevelDetSnapShot = mDut.ReadLatch("LBOUT: PRE_LEVEL_REF_DAC");

                    // Set the ALC DAC as per King Tut requirement for low band up front cal
                    mDut.WriteLatch("ALC: LVL_DAC", 6000d);

                    //Write the Gain Adjust DAC.  Lowband up front Gain Adjust DAC Safety setting for analyser up front cal.
                    gainAdjustDac.ApplySetting(dacMax);

                    //Measure prelevel Det with Gain Adjust at max.
                    prelevelDetMeasured = preLevelDet.MakeMeas();

                    //For PD Prelevel, since it is mostly likely to be negative values, unlike digital.
                    if (prelevelDetMeasured > 0 || prelevelDetMeasured < -0.6)
                    {
                        // Alert user
                        mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "Failed at prelevel Detector value check");
                    }

                    // Initially start up low band with safe pre level parameters for analyser front cal purposes - very powerful.
                    mDut.WriteLatch("LBOUT: PRE_LEVEL_REF_DAC", 10d);

                    // Take a settling into consideration.  Use Pisces fixed value for MD Development
                    System.Threading.Thread.Sleep(200);

                    //Take prelevel measurement, used at the upper right corner to analyse if there is sufficient power to lock the loop for an additional +6 dB of power
                    preLevelDet.MakeMeas();
                    prelevelDetMaxMeasured = preLevelDet.MeasValue;

                    // Fails the run when the reading with the pre-level reference parked at 10
                    // exceeds twice the earlier reading. Example: first reading -0.3 gives a
                    // threshold of -0.6, so a parked reading of -0.5 fails and -0.7 passes.
                    // maxGainAdjust is set to 4095 here and stays 4095 into the gain-adjust branch
                    // below.
                    if (prelevelDetMaxMeasured > 2 * prelevelDetMeasured)
                    {
                        // This situation happens when the power is not sufficient enough to lock the loop. 
                        maxGainAdjust = 4095;

                        // Alert user
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Normal, "Insufficient power available to lock the loop with an additional 6 dB of power. at " + (mFreqIndexArray[FrequencyIndex] / 1.0e6) + "MHZ");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Minimal, "PrelevelDet=" + prelevelDetMeasured + "; 2 * PrelevelDet=" + (2 * prelevelDetMeasured) + "; PrelvelDetMax=" + prelevelDetMaxMeasured);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbosity_Minimal, "prelevelDetMax > 2 * prelevelDet");
                        // Set fail status and go on to next index 
                        mPassStatus = false;


                    }
                    //End of insufficient power

                    else //there is sufficient power to lock the loop with an additional 6 dB of power
                    {
                        //Analyse extra power as per KingTut requirement
                        estimatedInitialGainAdjust = 2 * prelevelDetMeasured;

                        // SettingValue and the hardware are both set to the snapshot taken
                        // earlier, so the iteration starts from the instrument's current pre-level
                        // DAC value and not from 0.
                        prelevelDac.SettingObj.SettingValue = presetPrelevelDetSnapShot;

                        //MAke sure prelevel Dac is at the snapshot value
                        prelevelDac.SettingObj.ApplySetting(presetPrelevelDetSnapShot);

                        // Run Prelevel DAC iteration
                        prelevelDac.MeasObj.MakeMeas();

                        //Performs iteration
                        AdjustDacToDesiredMeas(prelevelDac, "LBOUT: PRE_LEVEL_REF_DAC", estimatedInitialGainAdjust, preLevelDetVoltageTolerance, FrequencyIndex);

                    }

                    // Used to adjust gain adjust to maximum before parking
                    gainAdjustDac.ApplySetting(dacMax);

                    // Start up low band with previously iterated pre level dac settings
                    System.Threading.Thread.Sleep(500);

                    //Measure if there is accessive amount of power to compress.  Gain Adjust Detector.
                    gainAdjustDet.MakeMeas();
                    //if return true for excessive power
                    if (gainAdjustDet.MeasValue > 6.5)
                    {
                        maxGainAdjust = 4095;

                    }
                    else
                    {
                        // A 4095 left over from the insufficient-power branch or from an earlier
                        // frequency is pulled back to 2048. A reading above 3 also starts the
                        // search from 2048. maxGainAdjust is not reset per frequency, so one high
                        // reading carries into the next index.
                        if ((maxGainAdjust == 4095) || (gainAdjustDet.MeasValue > 3))
                            {
                                maxGainAdjust = 2048;

                            }
                            // Reset the number of iterations performed
                            gainAdjustDac.SettingValue = maxGainAdjust;
                            gainAdjustDac.ApplySetting(maxGainAdjust);

                            // Run Gain Adjust iteration
                            if (mPassStatus)
                            {
                                AdjustDacToDesiredMeas(gainAdjust, "Gain_Adjust", mGainAdjustTarget, gainAdjustVoltageTolerance, FrequencyIndex);

                                // Handle outliers for digital measurement cal for all digital channels
                                if (mDut.IsDigital && !mPassStatus)
                                {
                                    // For digital units, a failed gain-adjust search is replaced
                                    // by extrapolation. The first index gets 4095, each later
                                    // index gets the previous value plus 150, and the result is
                                    // capped at 4095. mPassStatus is then forced true, so the run
                                    // continues. The DAC is set to it, so that the ReadSetting
                                    // below stores it.
                                    List<double> outlierArray = (calMode == "CAL_HP") ? mOutputGainAdjust4Array : mOutputGainAdjust1Array;
                                    if (FrequencyIndex == 0)
                                        outlierArray[FrequencyIndex] = 4095;
                                    else
                                        outlierArray[FrequencyIndex] = outlierArray[FrequencyIndex - 1] + 150; //+150 counts

                                    if (outlierArray[FrequencyIndex] >= 4095)
                                        outlierArray[FrequencyIndex] = 4095;
                                    gainAdjustDac.ApplySetting(outlierArray[FrequencyIndex]);

                                    //allow it to pass no matter what
                                    mPassStatus = true;
                                }
                            }

                    }

                    if (mPassStatus)
                    {
                        if (calMode == "CAL_LP")
                        {
                            //Update Freq Indexed result for Output Gain Adjust 1 Array.
                            mOutputGainAdjust1Array[FrequencyIndex] = gainAdjustDac.ReadSetting();
                            //Only if they are digital.
                            if (mDut.IsDigital)
                                mOutputGainAdjust4Array[FrequencyIndex] = gainAdjustDac.ReadSetting();


                            UpdateFrequencyIndexedResult(mOutputGainAdjust1ArrayName, (mFreqIndexArray[FrequencyIndex] / 1.0e6), mOutputGainAdjust1Array[FrequencyIndex], "");



                            //Only if they are digital.
                            if (mDut.IsDigital)
                                UpdateFrequencyIndexedResult(mOutputGainAdjust4ArrayName, (mFreqIndexArray[FrequencyIndex] / 1.0e6), mOutputGainAdjust4Array[FrequencyIndex], "");

                            // The clamp to 100 runs after UpdateFrequencyIndexedResult, so the
                            // reported result can be below 100 while the stored array value is
                            // not.
                            if (mOutputGainAdjust1Array[FrequencyIndex] < 100)//8255 had originally < 0 theoretically.  Implement 100 logic 
                            {
                                mOutputGainAdjust1Array[FrequencyIndex] = 100;

                                //Only if they are digital.  This should only happen end or mid frequency range.
                                if (mDut.IsDigital)
                                    mOutputGainAdjust4Array[FrequencyIndex] = 100;
                            }
                        }
                        else if (calMode == "CAL_HP" && mDut.IsDigital)
                        {
                            //Update Freq Indexed result for Output Gain Adjust 4 Array.
                            mOutputGainAdjust4Array[FrequencyIndex] = gainAdjustDac.ReadSetting();

                            if (mOutputGainAdjust4Array[FrequencyIndex] < 100)//8255 had originally < 0 theoretically.  Implement 100 logic 
                            {
                                mOutputGainAdjust4Array[FrequencyIndex] = 100;
                            }
                        }
                    } //OUT OF THE mPassStatus
                   
                }// End of frequency Low Band limits range IF check.

                // Increment to next index
                FrequencyIndex++;

            }// End of WHILE Loop

        }

        /// <summary>
        /// Any failure that was not cleared by a retry or by the digital outlier handling makes the
        /// whole module fail.
        /// </summary>
        private Agilent.TMFramework.ComponentModel.PrimaryOutcome UpdateStatus()
        {
            if (mPassStatus)
                return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Passed;
            else
                return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Failed;
        }
        /// <summary>
        /// Initializes the DUT for the Low Band Bypass Gain Adjust calibration
        /// </summary>
        private void InitializeDut(string mode)
        {
            // Support user Pause and Abort commands from CalTest.
            this.PauseService.Check(this);

            // Starts from a known preset state before the hardware path is configured.
            mDut.PowerOnPreset();

            // SET THE FREQUENCY TO BE USED IN THIS ALGORITHM SECTION
            mDut.Frequency_MHz = 350;

            /*SET UP THE HW CONFIGURATION FOR OUTPUT ADJUST*/
            if (mDut.OptionPresent("H18"))
            {
                mDut.H18DownConvOn = false;
            }
            mDut.AlcOpen = true;
            mDut.RFState = true;

            // The only caller passes "BypassGainAdjust", so this IQ branch is not reached from
            // here.
            if (mode == "IQ")
            {
                mDut.DigModState = true;
                mDut.DigModSource = DigModSourceEnum.IQ;
            }

            /*Setup LBOUT digital path values*/
            if (mDut.IsDigital)
            {
                mDut.WriteLatch("LBOUT: ALC_BURST_MOD_EN", 1);

                // Ensure alc mod gain adjust path is off a startup
                mDut.WriteLatch("LBOUT: ALC_MOD_GAIN_ADJ_EN", 0);

                mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_OFFSET_DAC", 3500);
            }

            // Ensure path is off a startup
            mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);

            // Clear the Error Queue
            mDut.ClearErrorQueue();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

        }
        #endregion
    }
}
