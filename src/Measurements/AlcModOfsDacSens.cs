/*
 * Measures, at each low-band frequency from the instrument's minimum up to 3200 MHz, how many ALC
 * modulator offset DAC counts match a known power step, and writes the results into a calibration
 * array. UserRun builds one or more stages from the instrument type and options, or uses the
 * caller's single stage. For each stage it picks two power levels, prepares the instrument through
 * InitializeDut and then calls CalModOffsetDacSens. That method reads the ALC detector with the
 * loop closed at both levels, then opens the loop and drives the offset DAC until the detector
 * matches each reading. The shared mPassStatus flag stops further work once any value fails.
 */
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	/// <summary>
	/// Performs Alc modulator offset DAC sensitivity adjustment.
	/// </summary>
	[DesignerCategory("Code"), CalTestAlgorithmAttribute(210, "LB Mod Offset Dac Sensitivity", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None)]
	public class AlcModOfsDacSens : PsgAdjustmentBase
	{

		#region Member Variables

		/// <summary>
		/// Arraylist of frequency indices for FCOM and FREF array elements.
		/// </summary>
		private List<double> mFreqIndexArray;

		/// <summary>
		/// Arraylist of Low Band Mod Offset DAC Sensitivity values.
		/// </summary>
		private List<double> mDacSensArray;

		/// <summary>
		/// Calibration array read in UserSetup; fixed elements of it supply the calibration power
		/// mPcal for each mode.
		/// </summary>
		private List<double> mLbfStepAttenArray;

		/// <summary>
		/// Positions in mFreqIndexArray bounding the frequencies CalModOffsetDacSens visits,
		/// inclusive at both ends.
		/// </summary>
		private int mStartIndex;
		private int mStopIndex;
		private double mPcal;
		/// <summary>
		/// Second power level for a stage; its difference from mPcal is the divisor of the
		/// sensitivity formula, so equal levels would make that divisor zero.
		/// </summary>
		private double mPsensDelta;
		/// <summary>
		/// Starts true and is never reset, so a failure in one stage also skips the frequency loop
		/// of every later stage in the same run.
		/// </summary>
		private bool mPassStatus = true;

		#endregion Member Variables

		#region Public Methods

		/// <summary>
		/// Constructor.  Adds this instance to the <see cref="System.ComponentModel.Container"/>
		/// </summary>
		/// <param name="container">System.ComponentModel Container</param>
		public AlcModOfsDacSens(IContainer container) : base(container)
		{
			// Required due to use of System.ComponentModel.Component
		}

		/// <summary>
		/// Default Constructor - required by framework
		/// </summary>
		public AlcModOfsDacSens()
		{
			// Required due to use of System.ComponentModel.Component
		}

		/// <summary>
		/// Sets up this instance.
		/// </summary>
		protected override void UserSetup()
		{
			base.UserSetup();

			mLbfStepAttenArray = GetCalArrayForRead("LBF STEP ATTEN");
			mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            // The array holds frequencies in Hz, so the MHz limits are scaled by 1e6 and must
            // match an element exactly for IndexOf to find them.
            mStartIndex = mFreqIndexArray.IndexOf(mDut.MinFrequency_MHz * 1000000.0);

			// The stop point is capped at 3200 MHz even when the instrument reaches higher.
			mStopIndex = mFreqIndexArray.IndexOf(Math.Min(mDut.MaxFrequency_MHz, 3200) * 1000000.0);

		}

		/// <summary>
		/// Executes the algorithm.
		/// </summary>
		/// <param name="vars">Any variables that are required by the algorithm at clean-up time</param>
		/// <returns>The result of the execution</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{

            // Parse which sub-tests to run.
            string modeStr;
            // Only the SNR stage switches to the second array name, and the name then stays
            // switched for any stage that runs after it.
            string dacSensArrayName = "LB MOD OFFSET DAC SENS";

            // No arguments provided, construct which sub-tests (modes) to run.
            List<object[]> workingset = new List<object[]>();

            // Without arguments, digital units get one vector stage; analog units get an analog
            // stage, plus an SNR stage when option HY2 is present.
            if (vars == null)
            {
                if (mDut.IsDigital)
                {
                    workingset.Add(new object[] { "LB ALC MOD DAC SENSITIVITY CAL", "VECTOR MODE" });
                }
                else
                {
                    workingset.Add(new object[] { "LB ALC MOD DAC SENSITIVITY CAL", "ANALOG MODE" });
                    if (mDut.OptionPresent("HY2"))
                    {
                        workingset.Add(new object[] { "LB ALC MOD DAC SENSITIVITY CAL", "ANALOG MODE SNR" });
                    }
                }
            }
            else
            {
                // A caller's vars form a single stage, and element 1 must hold the mode string.
                workingset.Add(vars);
            }

			foreach (object[] stage in workingset)
			{
				modeStr = System.Convert.ToString(stage[1]);

                if (modeStr == "VECTOR MODE")
				{
					// Vector mode takes element 8 of the step-attenuator array as its calibration
					// power; the analog modes use elements 5 and 11.
					mPcal = mLbfStepAttenArray[8];
					// Each mode pairs mPcal with a second level: vector uses 5 dB above it, analog
					// a fixed -13 dBm, and SNR 17 dB below it.
					mPsensDelta = mPcal + 5d;

					InitializeDut("IQ");
					mDut.DigModSource = DigModSourceEnum.InternalTrue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Calibrating Digital Mode Mod Alc Modulator Offset DAC Sensitivity: " + modeStr);
				}
                else if (modeStr == "ANALOG MODE")
				{
					mPcal = mLbfStepAttenArray[5];
					mPsensDelta = -13;
					InitializeDut("CW");
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Calibrating Analog Mode Mod Alc Modulator Offset DAC Sensitivity: " + modeStr);
				}
                else if (modeStr == "ANALOG MODE SNR")
                {
                    mPcal = mLbfStepAttenArray[11];
                    mPsensDelta = mPcal - 17d;
                    InitializeDut("CW SNR");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Calibrating Analog Mode SNR Mod Alc Modulator Offset DAC Sensitivity: " + modeStr);
                    dacSensArrayName = "LB MOD OFFSET DAC SENS SNR";
                }
                // Fetched per stage so the SNR stage writes into its own array.
                mDacSensArray = GetCalArrayForReadWrite(dacSensArrayName);
                CalModOffsetDacSens(mPcal, mPsensDelta, dacSensArrayName);
			}
			return Status;
        }

        protected override void UserCleanup()
        { 
            base.UserCleanup();
        }
    #endregion Public Methods

    #region Private Methods
        /// <summary>
        /// Presets the instrument and brings it to a known ALC state: option-dependent setup at 100
        /// MHz, a search reset with the ALC open, then the loop closed and RF on.
        /// </summary>
        private void InitializeDut(string mode)
        {
            PauseService.Check(this);
            mDut.PowerOnPreset();

            if (!mDut.OptionPresent("1EU"))
            {
                PsgUtilities.EnableOption1EU(mDut);
            }                   

			mDut.Frequency_MHz = 100;

            if (mDut.OptionPresent("H18"))
            {
                mDut.WriteDevice("freq:lbp norm");
            }

			if (mDut.OptionPresent("HY2") && mode == "CW")
			{
				mDut.WriteDevice("POW:NOIS:STAT OFF");
                mDut.LBFilterOn = false;
                mDut.HarOn = false;
			}
			if (mDut.OptionPresent("HY2") && mode == "CW SNR")
			{
				mDut.WriteDevice("POW:NOIS:STAT ON");
                mDut.LBFilterOn = false;
                mDut.HarOn = false;
			}

			mDut.AlcOpen = true;
			mDut.WriteDevice("diag:pow:alc:sear:res");

			mDut.AlcOpen = false;

			mDut.RFState = true;
			if (mode == "IQ")
				mDut.DigModState = true;

            if (mDut.IsDigital)
            {
                mDut.SetVernier(VernierLevelEnum.Normal);
            }
            else
            {
                // Reads mPcal, so UserRun assigns it before calling this method; digital units set
                // the normal vernier instead.
                mDut.Amplitude_dBm = mPcal;
                mDut.AttenHoldState = true;
            }
			mDut.ClearErrorQueue();		

		}


		/// <summary>
		/// Calibrates the Alc Modulator Offset DAC.
		/// </summary>
		private void CalModOffsetDacSens(double P1, double P2, string dacSensArrayName)
		{
            int resultCode;
            int iterations;
			int dacMax = 4095;
			int dacMin = 0;
			int dacStart = 2048;
			int dacStep = 1;
			int measDelay_ms = 100;
			int measPeriod = 100;
			int numAverages = 1000;
			int maxIterations = 20;
			double slope = 300;
			double offset_tol = 0.001;
			double min_sens = 150;
			double max_sens = 200;

			// Averaged analog-bus reading of the ALC detector level, used as the measurement side
			// of the iteration.
			CommonTypes.AbusMeas Am = new CommonTypes.AbusMeas(mDut, "ALC: DET_LVL_ABUS", 0, measDelay_ms, measPeriod, numAverages);
			Am.calAbus(128, 20);

			// The offset DAC spans counts 0 to 4095, starting at 2048 and stepping by 1.
			CommonTypes.DacSetting Adac = new CommonTypes.DacSetting(mDut, "LBOUT: ALC_MOD_OFFSET_DAC", dacStart, dacMin, dacMax, dacStep);
			MinimizeOffsetIteration iter = new MinimizeOffsetIteration("Minimize Offset Iteration - LBOUT: ALC_MOD_OFFSET_DAC",
				Adac, Am, dacStart, 0, 0, offset_tol,
				slope, maxIterations);		

            for (int i = mStartIndex; (i <= mStopIndex) && mPassStatus; i++)
			{
				PauseService.Check(this);

				// With the ALC closed, the detector readings at P2 and then P1 become the targets
				// for the open-loop search.
				mDut.AlcOpen = false;
				mDut.Frequency_MHz = mFreqIndexArray[i] / 1000000;
				mDut.Amplitude_dBm = P2;

				double P2sw = iter.MakeMeas();

				mDut.Amplitude_dBm = P1;

				double P1sw = iter.MakeMeas();

				// With the ALC open, minimizeOffset steps the offset DAC until the detector
				// reading matches P1sw, then P2sw, and the DAC setting found for each is read
				// back.
				mDut.AlcOpen = true;
				iter.DesiredMeas = P1sw;
				iter.MeasValue = 0;

                // minimizeOffset is the left operand, so it runs even after an earlier failure at
                // this frequency; only the loop condition stops work, at the next frequency.
                mPassStatus = IterationRoutines.minimizeOffset(iter, out iterations, out resultCode) && mPassStatus;
                double P1sg = iter.ReadSetting();

				iter.DesiredMeas = P2sw;
				iter.MeasValue = 0;

                mPassStatus = IterationRoutines.minimizeOffset(iter, out iterations, out resultCode) && mPassStatus;
                double P2sg = iter.ReadSetting();

				// Example: if P2sg - P1sg is 340 counts and P2 - P1 is 10 dB, the value is |5 *
				// 340 / 10| = 170, inside the default 150 to 200 window.
				mDacSensArray[i] = Math.Abs(Math.Round(5.0 * (P2sg - P1sg) / (P2 - P1)));

                // Once widened to 100..300, these limits stay widened for the remaining
                // frequencies, since they are declared outside the loop.
                if (dacSensArrayName == "LB MOD OFFSET DAC SENS SNR" || mDut.OptionPresent("HY2"))
				{
					min_sens = 100;
					max_sens = 300;
				}
				if (mDacSensArray[i] < min_sens || mDacSensArray[i] > max_sens)
				{
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "DAC Sens Value = " + mDacSensArray[i] + " out of range.  Calibration will fail!!!");
					mPassStatus = false;
				}
				else
				{
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "DAC Sens Value = " + mDacSensArray[i]);
				}
                // Status is updated at every frequency, so a failure is recorded even when the
                // loop then stops.
                UpdateStatus(mPassStatus);

				UpdateFrequencyIndexedResult(dacSensArrayName, (mFreqIndexArray[i] / 1000000), mDacSensArray[i], "");
			}
			// Runs after the loop ends by range or by failure, passing the final pass flag with
			// the array name.
			CommitModifiedArrayToDut(mPassStatus, dacSensArrayName);
		}

		#endregion Private Methods
	}
}
