/*
 * Calibrates the YO pretune DAC of the source under test (mDut), using a spectrum analyzer to read
 * the output frequency and the DUT's ABUS readings to judge the YO loop. UserAssemble binds the
 * analyzer and function generator, UserSetup loads the "FREQ YO CONST" cal array and configures
 * the instruments, and UserRun sends each driving-data group to the pretune calibration, an
 * error-voltage check or a lock check. The calibration tunes the DAC at two YO frequencies,
 * derives offset and gain, and then refines them in yoPretune with a cubic fit before committing
 * the array. Several methods share mDacSetting, mCalArray and mPassStatus, so they depend on the
 * calibration running before the checks.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;

using String = System.String;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Registers the class as adjustment algorithm 420 with no recovery operation.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(420, "YD_Pretune Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class YD_PretuneCalMeas : PsgAdjustmentBase
    {
        private const string mTestName = "YD_Pretune Calibration";

        /// <summary>
        /// Name of the cal array that UserSetup loads and that YdPretuneCal and yoPretune
        /// overwrite; elements 0 to 3 hold offset, gain, cubic term and breakpoint.
        /// </summary>
        private const string mCalArrayName = "FREQ YO CONST";

        /// <summary>
        /// Both instruments are declared required here and are also looked up by the same names in
        /// UserAssemble.
        /// </summary>
        [Resource(ResourceKind.Instrument, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        [Resource(ResourceKind.Instrument, "FuncGen", true)]
        private IFunctionGenerator mFuncGen;

        /// <summary>
        /// Full-scale YO frequency used for the ideal starting DAC codes: 4096 codes span 0 to
        /// 11000 MHz.
        /// </summary>
        private double mMaxFreq_MHz = 11000; //11e9;  //GHz
        private double mGain = 1;    // Ideal computation
        private double mOffset = 0;  // Ideal computation
		/// <summary>
		/// The two YO frequencies at which the DAC is tuned; the calibration line is drawn through
		/// these points.
		/// </summary>
		private double[] mYoCalFreq_MHz = { 4008.0, 8000.0 };
        /// <summary>
        /// Placeholder codes; InitializeDutAndEte replaces them with ideal codes, and YdPretuneCal
        /// replaces those with the tuned codes.
        /// </summary>
        private double[] mPretuneDac = { 3900.0, 3900.0 };

        private double mSetFreq_MHz = 0;
        private double mTolerance = 1e-3;

        /// <summary>
        /// Working DAC code shared by YdPretuneCal, Tune, CoarseAdjustDac and FineAdjustDac; each
        /// adjust step changes it and then writes it to the latch.
        /// </summary>
        private double mDacSetting;

        private List<double> mCalArray;

        /// <summary>
        /// Selects which latches, ABUS nodes and relock commands are used throughout, since UNY/HNY
        /// instruments have a different YO loop path.
        /// </summary>
        private bool mHasOptionUnyOrHny = false;
        /// <summary>
        /// Sticky pass flag: checkLock and the limit checks in YdPretuneCal only clear it, and only
        /// YdPretunePllLock sets it back to true.
        /// </summary>
        private bool mPassStatus = true;

        #region Constructors
        public YD_PretuneCalMeas(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public YD_PretuneCalMeas():base()
        {
        }
        #endregion

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Resolves the same instrument names as the Resource attributes and casts them to the
            // interfaces the measurement calls.
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
            mFuncGen = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            // The cal array must be loaded before initialization, because the later steps index it
            // directly.
            mCalArray = GetCalArrayForReadWrite(mCalArrayName);

            InitializeDutAndEte();
        }

        /// <summary>
        /// Resets the DUT and the function generator before base cleanup, so the next test starts
        /// from defaults even after a failed run.
        /// </summary>
        protected override void UserCleanup()
        {
            ((IInstrument)mDut).Reset();
            mFuncGen.Reset();
            base.UserCleanup();
        }

        private void InitializeDutAndEte()
        {
            mFuncGen.Reset();
            mFuncGen.WaveformType = "Sine";
            // The property is in kHz, so this is 10 MHz; together with 0.707 Vrms it gives a sine
            // of about 1 V peak.
            mFuncGen.WaveformFrequency_kHz = 10 * 1000;
            mFuncGen.WaveformAmplitude_Vrms = 0.707;

            mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;

            ((IInstrument)mDut).ClearErrorQueue();

            // The result is cached once here, so the later steps do not query the options again.
            if (mDut.OptionPresent("UNY") || mDut.OptionPresent("HNY"))
            {
                mHasOptionUnyOrHny = true;
            }

            mSpectrumAnalyzer.Preset();
            // Single-sweep mode lets each TakeSweep in MeasureFrequencySA_Hz produce exactly one
            // fresh trace.
            mSpectrumAnalyzer.SweepContinuousState = false;

            // Ideal starting code: offset + gain * f / 11000 * 4096 + 0.5, capped at 3900 and
            // rounded up. For 4008 MHz that is 1492.43 + 0.5 = 1492.93, which gives 1493; for 8000
            // MHz it is 2978.91 + 0.5, which gives 2980.
            mPretuneDac[0] = Math.Ceiling(Math.Min(mOffset + mGain * mYoCalFreq_MHz[0] / mMaxFreq_MHz * 4096 + 0.5, 3900));
			mPretuneDac[1] = Math.Ceiling(Math.Min(mOffset + mGain * mYoCalFreq_MHz[1] / mMaxFreq_MHz * 4096 + 0.5, 3900));
        }

        /// <summary>
        /// Runs the driving-data groups in order and ANDs their results, so one failing group fails
        /// the run while the remaining groups still execute. An empty action list or an unknown
        /// action name throws instead.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool passed = true;
            string abortAction = "NotSpeficied";
            double abortLevel = 999;

            List<object[]> dataPtGrpList = new List<object[]>();

            // Without input, the default sequence runs the calibration once, then error-voltage
            // and lock checks at YO frequencies from 4001 MHz up to 8000 MHz in 500 MHz steps and
            // back down to 4001 MHz.
            if (vars == null)
            {
                dataPtGrpList.Add(new object[] { "PRETUNE CAL", abortAction, abortLevel });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 4001 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 4001 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 4500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 4500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 5000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 5000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 5500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 5500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 6000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 6000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 6500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 6500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 7000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 7000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 7500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 7500 });
				dataPtGrpList.Add(new object[] { "ERROR VOLTS", "UP", 8000 });
				dataPtGrpList.Add(new object[] { "PLL LOCK", "UP", 8000 });
				dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 7500 });
				dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 7500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 7000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 7000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 6500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 6500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 6000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 6000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 5500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 5500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 5000 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 5000 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 4500 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 4500 });
                dataPtGrpList.Add(new object[] { "ERROR VOLTS", "DOWN", 4001 });
                dataPtGrpList.Add(new object[] { "PLL LOCK", "DOWN", 4001 });
            }
            else // (vars != null)
            {
                // A caller-supplied group runs as the only step, for example a single "PLL LOCK"
                // at one frequency.
                dataPtGrpList.Add(vars);
            }


            if (passed)
            {
                foreach (object[] dataPtGrp in dataPtGrpList)
                {
                    // Lets the framework pause or stop between groups; calls already inside a
                    // handler are not interrupted.
                    this.PauseService.Check(this);

                    // The group is split into its strings and its numbers: the first string picks
                    // the handler, the second is passed on as the direction, and the first number
                    // is passed on as the YO frequency in MHz.
                    List<String> action = dataPtGrp.DataPtString();
                    if (action.Count <= 0) throw new Exception("Invalid driving data for YD_Pretune Calibration");

                    String actions = action[0];
                    List<double> dataPt = dataPtGrp.DataPtValue();

                   // The match ignores case because the action is upper-cased first.
                   switch (actions.ToUpper())
                    {
                        case "PRETUNE CAL":
                            passed &= YdPretuneCal(action[0], action[1], dataPt[0]);
                            break;
                        case "ERROR VOLTS":
                            passed &= YdPretuneErrorVolts(action[0], action[1], dataPt[0]);
                            break;
                        case "PLL LOCK":
                            passed &= YdPretunePllLock(action[0], action[1], dataPt[0]);
                            break;
                        default:
                            throw new Exception("Invalid driving data for YD_Pretune Calibration");
                    }
                }
            }

            // Status is set from the combined result, so a single false from any handler marks the
            // whole run as failed.
            UpdateStatus(passed);
            return Status;
        }
        
        #region YdPretuneCal
        /// <summary>
        /// Measures the reference node and the loop node, tunes the pretune DAC at both calibration
        /// frequencies, fits a line through the tuned codes, and hands the result to yoPretune for
        /// the cubic refinement. It then limit-checks the array, commits it, presets the DUT and
        /// publishes all four elements. The result is mPassStatus, so an unlock seen in yoPretune
        /// also fails this step.
        /// </summary>
        private bool YdPretuneCal(String Actions, String FreqDir, double Yo_Freq_MHz)
        {
            bool passed = true;  // (expected & limits).PassFail;
            int mnts = 100;
            int cnts = 50;
            int ptps = 128;

            // The ABUS node is zeroed before any reading, so the measurements that follow start
            // from a known node state.
            mDut.ZeroAbusNode();
            ptps = 1024;
            AbusMeas primMeas = new AbusMeas((ISourceAdjustment)mDut, "CPU: P10V_REF_ABUS", 0.0, mnts, cnts, ptps);
            double primValue = primMeas.MakeMeas();
            AbusMeas secMeas;
            double secValue;

            // UNY/HNY units read the loop integrator after sending RELOCK with 0;
            // YdPretuneErrorVolts sends it with 1. The other units read the phase-lock node
            // instead.
            if (mHasOptionUnyOrHny)
            {
                mDut.WriteDevice("DIAG:MFG \"RELOCK,0\";");
                secMeas = new AbusMeas((ISourceAdjustment)mDut, "OFS: YOL_INT_OUT", 0.0, mnts, cnts, ptps);
                ptps = 128;
                secValue = secMeas.MakeMeas();
            }
            else
            {
                AbusMeas secondaryMeas = new AbusMeas((ISourceAdjustment)mDut, "SMP: YO_PHSLK_ABUS", 0.0, mnts, cnts, ptps);
                ptps = 128;
                secValue = secondaryMeas.MakeMeas();
            }

            for (int i = 0; i <= 1; i++)
            {
                // The DUT output and the analyzer target are both one-eighth of the YO frequency:
                // 4008 MHz gives 501 MHz, and 8000 MHz gives 1000 MHz.
                mDut.Frequency_MHz = mYoCalFreq_MHz[i] / 8; 

                if (i == 0)
                {
                    mDut.WriteLatch("YO: PRETUNE_DAC", mPretuneDac[0]);
                }
                else
                {
                    mDut.WriteLatch("YO: PRETUNE_DAC", mPretuneDac[1]);
                }

                // Reading the latch back seeds mDacSetting, which Tune uses as its starting code,
                // so this read must come before Tune.
                mDacSetting = mDut.ReadLatch("YO: PRETUNE_DAC");

                //Open the sweep loop and tune YO to mHzFreq, then close the sweep loop.
                if (mHasOptionUnyOrHny)
                {
                    // The loop latch is held open (0) while Tune steps the DAC, so the loop does
                    // not pull the frequency, and it is closed (1) afterwards.
                    mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 0);
                    Tune(mYoCalFreq_MHz[i] * 1e6 / 8);
                    mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 1);
                }
                else
                {
                    // YO_PREDAC is raised to 128 only for the duration of tuning and returned to 0
                    // once the loop is closed again.
                    mDut.WriteLatch("SMP: YO_PREDAC", 128);  //speeds up tune procedure
                    mDut.WriteLatch("SMP: L_YOPLL_OPEN", 0);
                    Tune(mYoCalFreq_MHz[i] * 1e6 / 8);
                    mDut.WriteLatch("SMP: L_YOPLL_OPEN", 1);
                    mDut.WriteLatch("SMP: YO_PREDAC", 0);  //restores previous setting
                }

                // Stores the code that Tune settled on, replacing the ideal code computed during
                // initialization.
                mPretuneDac[i] = mDacSetting;
            }

            // Intercept at 0 MHz of the line through (f0, d0) and (f1, d1), minus 0.5 and rounded.
            // With the ideal codes 1493 and 2980: (1493*8000 - 2980*4008)/3992 = 160/3992 = 0.04,
            // and 0.04 - 0.5 = -0.46 rounds to 0.
            mCalArray[0] = Math.Round((mPretuneDac[0] * mYoCalFreq_MHz[1] - mPretuneDac[1] * mYoCalFreq_MHz[0]) / (mYoCalFreq_MHz[1] - mYoCalFreq_MHz[0]) - 0.5, 0);
            // The slope in codes per MHz is scaled by 2.685546875, which is 11000/4096, so the
            // ideal mapping gives a gain near 1. With the ideal codes: 1487/3992 * 2.685546875 ≈
            // 1.0003.
            mCalArray[1] = Math.Round(2.685546875 * ((mPretuneDac[1] - mPretuneDac[0]) / (mYoCalFreq_MHz[1] - mYoCalFreq_MHz[0])), 4);
            WriteModifiedArrayToDut(mCalArrayName);

            // yoPretune reads and overwrites mCalArray, so the limit checks below test the refined
            // cubic values, not the two-point line.
            yoPretune(mCalArray[0], mCalArray[1], mCalArray[2], mCalArray[3]);

            // mPassStatus is reset to true only at the start of each PLL lock check. Until then,
            // once any limit or lock check fails, later checks also report failure.
            if((mCalArray[0] < -100) || (mCalArray[0] > 100)) mPassStatus = false;
            // Gain must lie between 0.7 and 1.25, and offset and cubic term between -100 and 100.
            // The breakpoint in element 3 is not checked.
            if((mCalArray[1] < 0.7) || (mCalArray[1] > 1.25)) mPassStatus = false;
            if((mCalArray[2] < -100) || (mCalArray[2] > 100)) mPassStatus = false;

            // Write the array to the DUT, if all its elements passed limits
                CommitModifiedArrayToDut(mPassStatus, mCalArrayName); 

            // After the commit, the error queue is cleared, the DUT is preset and its cals are
            // refreshed, so it runs with the new array.
            mDut.ClearErrorQueue();
            mDut.PowerOnPreset();
            mDut.RefreshCals();
            primValue = primMeas.MakeMeas();

            // The loop reads elements 0 to 3, so the cal array needs at least four entries or the
            // indexer throws.
            for (int i = 0; i <= 3; i++)
            {
                UpdateFrequencyIndexedResult(mCalArrayName, i, mCalArray[i], "");
            }

            passed = mPassStatus;
            return (passed);
        }
        #endregion
        #region Tune
        /// <summary>
        /// Two-stage search on mDacSetting: steps of 10 until the measured frequency is within 25
        /// MHz of the target, then steps of 1 until the error changes sign. Each write is followed
        /// by a 50 ms wait before measuring.
        /// </summary>
        private void Tune(double expectedFreq_Hz)
        {
            double deltaFreq = 1e9;  
            int dacStep = 10;
            
            mDut.WriteLatch("YO: PRETUNE_DAC", mDacSetting);
            System.Threading.Thread.Sleep(50);

            // A positive delta means the analyzer found the signal below the target.
            deltaFreq = expectedFreq_Hz - MeasureFrequencySA_Hz(expectedFreq_Hz);  

            // CoarseAdjustDac changes mDacSetting but does not return the final delta, so the DAC
            // is rewritten and measured again before the fine stage.
            CoarseAdjustDac(dacStep, deltaFreq, expectedFreq_Hz);

            mDut.WriteLatch("YO: PRETUNE_DAC", mDacSetting);
            System.Threading.Thread.Sleep(50); 

            deltaFreq = expectedFreq_Hz - MeasureFrequencySA_Hz(expectedFreq_Hz);  

            dacStep = 1;
            FineAdjustDac(dacStep, deltaFreq, expectedFreq_Hz);  

        }
        #endregion

        #region CoarseAdjustDac
        /// <summary>
        /// Moves the code by dacStep towards the target, on the assumption that a higher code
        /// raises the frequency, and stops once |delta| &lt; 25 MHz. There is no step limit, so the
        /// loop ends only when a reading falls inside that window.
        /// </summary>
        private void CoarseAdjustDac(int dacStep, double DeltaFreq_Hz, double expectedFreq_Hz)
        {
            //Move latch setting closer so we get closer to the mExpectedFreq.
            bool notWithinLimit = true;
            double units = 2.5e7;

            while (notWithinLimit)
            {
                // With an initial delta already under 25 MHz, no write happens and the setting is
                // left unchanged.
                if (Math.Abs(DeltaFreq_Hz) >= units)
                {
                    if (DeltaFreq_Hz > 0)
                    {
                        mDacSetting = mDacSetting + dacStep;
                    }
                    else if (DeltaFreq_Hz < 0)
                    {
                        mDacSetting = mDacSetting - dacStep;
                    }

                    mDut.WriteLatch("YO: PRETUNE_DAC", mDacSetting);
                    System.Threading.Thread.Sleep(50);
                    DeltaFreq_Hz = expectedFreq_Hz - MeasureFrequencySA_Hz(expectedFreq_Hz);
                }
                else
                {
                    notWithinLimit = false;
                }
            }
        }
        #endregion

        #region FineAdjustDac
        /// <summary>
        /// Always takes at least one step, even when the delta is already 0, because a zero delta
        /// counts as "above target" and steps down. It stops on the first code where the delta
        /// changes sign relative to the last step direction, so the result lies within one code of
        /// the crossing.
        /// </summary>
        private void FineAdjustDac(int dacStep, double DeltaFreq_Hz, double expectedFreq_Hz)
        {
            // 10 matches neither direction, so the exit test cannot succeed before the first step
            // sets the direction.
            int last = 10;
            bool notWithinLimit = true;

            while (notWithinLimit)
            {
                if (DeltaFreq_Hz > 0)
                {
                    last = 0;  
                    mDacSetting = mDacSetting + dacStep;
                }
                else if (DeltaFreq_Hz <= 0)
                {
                    last = 1; 
                    mDacSetting = mDacSetting - dacStep;
                }

                mDut.WriteLatch("YO: PRETUNE_DAC", mDacSetting);
                System.Threading.Thread.Sleep(50);

                //Let's have a look where we are now.
                DeltaFreq_Hz = expectedFreq_Hz - MeasureFrequencySA_Hz(expectedFreq_Hz);

                // After stepping up (0), stop once the delta is zero or negative; after stepping
                // down (1), stop once it turns positive.
                if ((DeltaFreq_Hz > 0 && last == 1) || (DeltaFreq_Hz <= 0 && last == 0))
                {
                    notWithinLimit = false;
                }
            }
        }

        #endregion

        #region YdPretuneErrorVolts
        /// <summary>
        /// Sets the YO frequency and reads the loop error voltage, rounded to 4 decimals, then
        /// passes if it lies within ±5. The reading is always logged, whether or not it passes.
        /// </summary>
        private bool YdPretuneErrorVolts(String Actions, String FreqDir, double Yo_Freq_MHz)
        {
            bool passed = true;
            double lowerLimit = -5.0;  //too arbitary
            double upperLimit = 5.0;
            int mnts = 100;
            int cnts = 50;
            int ptps = 1024;

            AbusMeas primMeas = new AbusMeas((ISourceAdjustment)mDut, "OFS: YOL_INT_OUT", 0.0, mnts, cnts, ptps);
            AbusMeas secondaryMeas = new AbusMeas((ISourceAdjustment)mDut, "SMP: YO_PHSLK_ABUS", 0.0, mnts, cnts, ptps);

            mDut.Frequency_MHz = Yo_Freq_MHz / 8;
            double secondaryValue = -999.0;

            // UNY/HNY units send RELOCK with 1 and read the loop integrator; the other units read
            // the phase-lock node.
            if (mHasOptionUnyOrHny)
            {
                mDut.WriteDevice("DIAG:MFG \"RELOCK,1\";");
                secondaryValue = Math.Round(primMeas.MakeMeas(), 4);
            }
            else
            {
                secondaryValue = Math.Round(secondaryMeas.MakeMeas(), 4);
            }

            // The reading is logged after the check, so a failing reading is still recorded.
            passed = passed && secondaryValue.CheckLimits(lowerLimit, upperLimit);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, String.Format("{0} {1} {2} {3}", Actions, FreqDir, Yo_Freq_MHz, secondaryValue));

            return (passed);
        }
        #endregion
        #region YdPretunePllLock
        /// <summary>
        /// Passes unless checkLock finds "YO LOOP UNLOCKED" after the retune.
        /// </summary>
        private bool YdPretunePllLock(String Actions, String FreqDir, double Yo_Freq_MHz)
        {
            bool passed = true;

            ((IInstrument)mDut).ClearErrorQueue();
            // The 25 ms wait gives the loop time to settle before the error is read.
            mDut.Frequency_MHz = Yo_Freq_MHz / 8; 
            System.Threading.Thread.Sleep(25); 
            // Resetting mPassStatus here makes each lock check independent of earlier failures,
            // including a failed calibration.
            mPassStatus = true;
            checkLock();
            passed = mPassStatus;
            if (!passed) LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, String.Format("{0} {1} {2} {3}", Actions, FreqDir, Yo_Freq_MHz, "YO LOOP UNLOCK")); 
            return (passed);
        }

        #endregion
        #region MeasureFrequencySA_Hz
        /// <summary>
        /// Returns the peak frequency near the expected value; callers treat the result as Hz. The
        /// 20 MHz span means only a signal within about ±10 MHz of the expected value can be found.
        /// </summary>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            mSpectrumAnalyzer.FrequencySpan_MHz = 20;  									        //F2.1 3.0.6, F2.1 3.9.3  Set SA span to 20 MHz
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;       //convert Hz to MHz
            mSpectrumAnalyzer.TakeSweep(); 										            //F2.1 3.2.1
            mSpectrumAnalyzer.MarkerToPeak();
            // Re-centring on the first peak and sweeping again places the final marker read on a
            // trace centred on the signal.
            mSpectrumAnalyzer.MarkerToCenter();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            return mSpectrumAnalyzer.MarkerReadXAxis();
        }
        #endregion
        #region findInBandOffsetDacSlopeAndOffset
        /// <summary>
        /// Measures the output with the offset DAC at 0 and again at 4095, waiting 500 ms after
        /// each write. The slope is Hz per code over the full range, and the offset is the first
        /// reading minus the set frequency in Hz.
        /// </summary>
        void findInBandOffsetDacSlopeAndOffset(out double slope, out double offset)
        {
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 0);
            MiscUtils.sleep(500);
            double Y1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1E6);   LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "   Y1: " + Y1 + " Hz");
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 4095);
            MiscUtils.sleep(500);
            double Y2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1E6); LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "   Y2: " + Y2 + " Hz");

            // For example, readings 10 kHz apart give 10000/4095 ≈ 2.44 Hz per code.
            slope = (Y2 - Y1) / 4095.0;
            offset = Y1 - (mSetFreq_MHz * 1E6) ;  //in hz
        }
        #endregion

        #region yoPretune
        /// <summary>
        /// Refines the cal array with a cubic term. It snaps three breakpoint frequencies to exact
        /// DAC codes, reads the latch and loop error on an upward pass and a downward pass,
        /// corrects each latch by error/gain, averages the two passes, and fits a line plus a cubic
        /// above 7000 MHz.
        /// </summary>
        private void yoPretune(double YO_Offset, double YO_Gain, double YO_CubicTerm, double YO_CubicBrk)
        {
            // 7000 MHz is stored as the breakpoint in element 3 and also appears as the cubic's
            // origin below.
            double Fmax_Hz = 7e9;
            int mnts = 100;
            int cnts = 50;
            int ptps = 128;
            double latchValue = -99999;

            double[] fArray = { 3205, 7000, 9999 };  //SOC 3.5
		    // Error-voltage-to-code gain used to turn each loop error reading into a latch
		    // correction.
		    double[] gArray = { -1.343, -1.343, -1.343 };  //SOC 3.5 This assumes the gain includes the 16x DAC gain

            double[] ltchArray = new double[fArray.Length];
            double[] ltchFak = new double[fArray.Length];
            double[] yUpArray = new double[fArray.Length];
            double[] yDwnArray = new double[fArray.Length];
            double[] yOffArray = new double[fArray.Length];

            mDut.PowerOnPreset();
            mDut.Frequency_MHz = 9999;
            mDut.Amplitude_dBm = 0.0;
            mDut.ClearErrorQueue();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "YO Pretune Cubic Calibration ");

            // UNY/HNY units keep the existing cubic term; the other units start with the cubic
            // term zeroed.
            if (mHasOptionUnyOrHny)
            {
                mCalArray[2] = mCalArray[2];
            }
            else
            {
                mCalArray[2] = 0.0;
            }

            // The array is written to the DUT before measuring, so the latch readings reflect the
            // current offset, gain and breakpoint.
            mCalArray[3] = Fmax_Hz;  //Last breakpoint of a few Hz to handle spurs due to missing code.
            WriteModifiedArrayToDut(mCalArrayName);
            mDut.WriteDevice("SCPI PASSTHRU=DIAG:BLOC:ABUS:CAL 1024,20");

            AbusMeas primMeas = new AbusMeas((ISourceAdjustment)mDut, "OFS: YOL_INT_OUT", 0.0, mnts, cnts, ptps);
            AbusMeas secondaryMeas = new AbusMeas((ISourceAdjustment)mDut, "SMP: YO_PHSLK_ABUS", 0.0, mnts, cnts, ptps);

            mDut.ClearErrorQueue();

            for (int i = 0; i < fArray.Length; i++)
            {
                // Code for this breakpoint under the current offset and gain, with 4096 codes per
                // 11000 MHz.
                latchValue = mCalArray[0] + mCalArray[1] * fArray[i] * 1e6 * 4096 / 1.1E10; //yo slope is 1.1GHz * 10x
                // Inverts the floored code back to a frequency so the breakpoint sits exactly on a
                // code. For offset 0 and gain 1, 3205 MHz gives 1193.43, which floors to 1193, so
                // the frequency becomes 1193 * 11000/4096 = 3203.857421875.
                fArray[i] = Math.Round((Convert.ToInt64(Math.Floor(latchValue)) - mCalArray[0]) / (mCalArray[1] * 1e6 * 4096 / 1.1E10), 8);  //to match the dac resolution of the instrument

                mDut.Frequency_MHz = fArray[i];

                System.Threading.Thread.Sleep(25);
                // An unlock clears mPassStatus, and nothing resets it before YdPretuneCal returns
                // it, so an unlock here fails the calibration.
                checkLock();

                latchValue = mDut.ReadLatch("YO: PRETUNE_DAC");  //Reads at breakpt frequency

                // Codes above 32768 are reduced by 32768 before use.
                if (latchValue > 32768)
                {
                    latchValue = latchValue - 32768;
                }

                ltchArray[i] = latchValue;

                if (mHasOptionUnyOrHny)
                {
                    yUpArray[i] = primMeas.MakeMeas();
                }
                else
                {
                    yUpArray[i] = secondaryMeas.MakeMeas();
                }
            }

            // The descending pass visits the same snapped frequencies in reverse, so the up and
            // down values can be averaged per point.
            for (int i = fArray.Length - 1; i >= 0; i--)
            {
                mDut.Frequency_MHz = fArray[i];

                System.Threading.Thread.Sleep(25);
                checkLock();

                latchValue = mDut.ReadLatch("YO: PRETUNE_DAC");

                if (latchValue > 32768)
                {
                    latchValue = latchValue - 32768;
                }

                ltchFak[i] = latchValue;

                if (mHasOptionUnyOrHny)
                {
                    yDwnArray[i] = primMeas.MakeMeas();
                }
                else
                {
                    yDwnArray[i] = secondaryMeas.MakeMeas();
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, String.Format("{0}  {1}  {2}  {3}", "Frequency", "Err_Vol_Up", "Err_Vol_Down", "Pretune_Cor"));

            for (int i = 0; i < fArray.Length; i++)
            {
                // Subtracting error/gain removes the residual loop error from each latch, giving
                // the code the YO would need with zero error.
                ltchArray[i] = ltchArray[i] - (yUpArray[i] / gArray[i]);
                ltchFak[i] = ltchFak[i] - (yDwnArray[i] / gArray[i]);
                // Averaging the up and down passes balances out direction-dependent differences.
                yOffArray[i] = (ltchArray[i] + ltchFak[i]) / 2;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, String.Format("{0}  {1}  {2}  {3}", fArray[i], yUpArray[i], yDwnArray[i], yOffArray[i]));
            }

            // The line runs through the first two points; the third point's residual from that
            // line, divided by (f - 7000)^3, gives the cubic coefficient.
            double slope = (yOffArray[1] - yOffArray[0]) / (fArray[1] - fArray[0]);
            double offset = yOffArray[0] - slope * fArray[0];
            // The cube uses the nominal 7000 rather than the snapped fArray[1], matching the
            // breakpoint in element 3.
            double cubic = (yOffArray[2] - (offset + slope * fArray[2])) / (Math.Pow((fArray[2] - 7000), 3));

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Slope   :" + slope);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Offset   :" + offset);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Cubic   :" + cubic);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");

            mCalArray[0] = offset;
            // 2685546.875/1e6 is the same 11000/4096 factor applied to the two-point gain in
            // YdPretuneCal.
            mCalArray[1] = slope * 2685546.875 / 1e6;
            // (3e9)^3/(1e6)^3 equals 3000^3, so the coefficient is scaled by 2.7e10.
            mCalArray[2] = cubic * Math.Pow(3e9, 3) / Math.Pow(1e6, 3);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO OFFSET   :" + mCalArray[0]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO GAIN     :" + mCalArray[1]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO CUBIC    :" + mCalArray[2]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");

            WriteModifiedArrayToDut(mCalArrayName);
        }
        #endregion

        #region checkLock
        /// <summary>
        /// Only ever clears mPassStatus, never sets it, so callers that need a fresh result must
        /// set it to true first.
        /// </summary>
        private void checkLock()
        {
            // Matches "YO LOOP UNLOCKED" anywhere in the text that GetError returns.
            if (mDut.GetError().Contains("YO LOOP UNLOCKED"))
            {
                mPassStatus = false;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO Loop Unlocked during the YO PRETUNE CALIBRATION");
            }
        }
        #endregion
    }
}
