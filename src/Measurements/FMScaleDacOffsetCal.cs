using System;
using System.Collections.Generic;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	[DesignerCategory("Code"), CalTestAlgorithm(470, "FM Scale DAC Offset Cal", OperationTypeEnum.Cal, OperationRecoverTypeEnum.Reattempt)]public class FMScaleDacOffsetCal : PsgAdjustmentBase
	{
		private const string mTestName = "FM Scale DAC Offset Cal";
		private string mBoardName = "AMG";
		private string mMeasDevice = "SpecAn";
		private double mFreqMeas_Hz = 0;
		private const string mFMConstArrayName = "ANALOG FM CONST";
		private bool mHasOptionUnyOrHny = false;
		private const string mSpecAnName = "SpecAn";
		[Resource(ResourceKind.Signal, mSpecAnName, true)]
		private ISpectrumAnalyzer mSpectrumAnalyzer;
		/// <summary>
		/// Read in setup and written back whole, so other entries keep the values read from the
		/// DUT.
		/// </summary>
		private List<double> mFMConstArray;
		public FMScaleDacOffsetCal(IContainer container) : base(container)
		{
		}
		public FMScaleDacOffsetCal() : base()
		{
		}
		protected override void UserAssemble()
		{
			base.UserAssemble();
			mSpectrumAnalyzer = (ISpectrumAnalyzer) SubmoduleService.GetSubmodule(this, mSpecAnName, typeof(ISpectrumAnalyzer), true);
		}
		protected override void UserSetup()
		{
			base.UserSetup();
			mFMConstArray = GetCalArrayForReadWrite(mFMConstArrayName);
			InitializeDut();
			mDut.ClearErrorQueue();
		}
		protected override void UserCleanup()
		{
			base.UserCleanup();
		}
		private void InitializeDut()
		{
			//use a zero input value as a reference
			mDut.WriteLatch(mBoardName + ": FM1_OFFSET_DAC", 0);
			mDut.PowerOnPreset();
			mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
			mDut.WriteDevice(":SOUR:FM1:EXT1:COUP DC");
			mDut.WriteDevice(":SOUR:FM1:STAT ON");
			mDut.Amplitude_dBm = 0;
			//use different frequency if N5172B firmware option UNY or HNY is 
			//present so that it won't be out of frequency bounds after offset applied
			double FreqMHz;
			// With option UNY or HNY the carrier is 1000 MHz instead of 525 MHz so the offset
			// applied later keeps it inside the frequency bounds.
			if (mDut.OptionPresent("UNY") || mDut.OptionPresent("HNY"))
			{
				mHasOptionUnyOrHny = true;
				FreqMHz = 1000;
			}
			else
			{
				FreqMHz = 525;
			}
			mDut.Frequency_MHz = FreqMHz;

			//set deviation to initial min value
			mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");
			mDut.RFState = true;
			mSpectrumAnalyzer.Preset();
			mSpectrumAnalyzer.SweepContinuousState = false;
			// Every later frequency reading is centred on this measured carrier, not the nominal
			// one, so the analyzer stays on the actual signal.
			mFreqMeas_Hz = MeasureFrequencySA_Hz(FreqMHz * 1000000.0);
		}
		public override PrimaryOutcome UserRun(object[] vars)
		{
			// Null and an empty array are both accepted; any argument is rejected.
			if (vars != null)
			{
				if (vars.Length > 0)
				{
					throw new Exception("Unexpected arguments passed to run method for FM Scale DAC Offset Cal");
				}
			}
			bool passed = PerformFMScaleDacOffsetCal();
			if (passed)
			{
				// Reinitialising presets the DUT so it reloads the calibration array just written,
				// and resets the offset latch to 0 and the reference frequency before verifying.
				InitializeDut();
				passed = PerformFMScaleOffsetVerify();
			}

            UpdateStatus(passed);
			return Status;
		}
		private bool PerformFMScaleDacOffsetCal()
		{
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Performing FM Scale DAC Offset Cal");

			//force DCFM in synth to go to center by increasing
			//the FM_IN_BAND_DAC
			if (mHasOptionUnyOrHny)
			{
				mDut.WriteLatch("SYNTH: PRESTO_36", 70);
			}
			else
			{
				mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 4095);
				mDut.WriteLatch("SYNTH: L_SD_OFF", 1);
			}
			//select the external fm path (through L181)
			mDut.WriteLatch(mBoardName + ": FM_MUX1", 0);
			//route the external fm path to the 10MHz path
			mDut.WriteLatch(mBoardName + ": FM_MUX2", 7);

			//use DC coupling
			mDut.WriteLatch(mBoardName + ": EXT1_COUPLING_SEL", 1);

			//set the scale and offset to 0 to start
			mDut.WriteLatch(mBoardName + ": FM2_SCALE_DAC", 0);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Scale Dac=0");
			mDut.WriteLatch(mBoardName + ": FM2_OFFSET_DAC", 0);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Scale Dac 2=0");

			//and grab Y1a
			double Y1a;
			Y1a = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Y1a=" + Y1a);

			//now grab Y2a
			mDut.WriteLatch(mBoardName + ": FM2_OFFSET_DAC", 255);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Offset Dac 2=255");
			double Y2a;
			Y2a = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Y2a=" + Y2a);

			//we now have M1, the mod scale, can calculate B1, offset
			double M1;
			double B1;
			// Slope in Hz per offset DAC code, measured across the full 0 to 255 range with the
			// scale DAC at 0. Example: Y1a=100 Hz, Y2a=610 Hz gives M1=2 Hz per code.
			M1 = (Y2a - Y1a) / 255;
			B1 = Y1a;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "M1=" + MiscUtils.pround(M1, -3) + ", B1=" + MiscUtils.pround(B1, -3));

			//now set a nominal value in the FM Scale DAC
			mDut.WriteLatch(mBoardName + ": FM2_SCALE_DAC", 299);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Scale Dac=299");

			//get Y1b and Y2b
			mDut.WriteLatch(mBoardName + ": FM2_OFFSET_DAC", 0);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Offset Dac 2=0");
			double Y1b;
			Y1b = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Y1b=" + Y1b);
			mDut.WriteLatch(mBoardName + ": FM2_OFFSET_DAC", 255);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Offset Dac 2=255");
			double Y2b;
			Y2b = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Y2b=" + Y2b);

			//calculate M2 and B2, there's two different M's, one per DAC as of N5181B/82B
			double M2;
			double B2;
			// Same slope measured with the scale DAC at 299; the two lines differ because the
			// scale DAC changes how much the offset DAC moves the frequency.
			M2 = (Y2b - Y1b) / 255;
			B2 = Y1b;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "M2=" + MiscUtils.pround(M2, -3) + "   B2=" + MiscUtils.pround(B2, -3));

			//calculate the DAC value to make the two
			//DACs end at the same spot.  by setting Y1a = Y1b,
			//we are making two lines intercept and
			//the intercept point is the desired set_DAC

			//we want M2 * X + B2 = M1 * X + B1
			//(M2-M1) * X = B1-B2
			//X = (B1-B2) / (M2-M1)
			double Offset;
			// Solves M1*X + B1 = M2*X + B2, the offset code where both scale settings give the
			// same frequency. Example: B1=100, M1=2, B2=40, M2=-1 gives (40-100)/(2-(-1))... = -20
			// written as -60/3; a positive slope gap with B2 above B1 gives a positive code. If M1
			// equals M2 this divides by zero and yields infinity or NaN.
			Offset = (B2 - B1) / (M1 - M2);

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FM Mod scale offset=" + Offset);

			// Only a result from 0 to 255 is stored in slot 3 of the cal array; a negative, NaN or
			// larger result fails this test.
			if (!(Offset >= 0 && Offset <= 255))
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "The value calculated for the FM Mod Scale Offset DAC");
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "is beyond the 255 bit limit, value is: " + Offset);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "This means that the offset on the FM2 path is greater then the");
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "voltage which can be compensated by using the Offset dac.");
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Fix this problem and re-run this calibration.");
				return false;
			}
			else
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RESULT: Scale Offset=" + Offset);
				bool passed = true;
				mFMConstArray[3] = Offset;
                mDut.WriteCalArray(mFMConstArrayName, mFMConstArray);
				return passed;
			}
		}
		private bool PerformFMScaleOffsetVerify()
		{
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Performing FM Scale DAC Offset Cal Verify");

			//we now want to verify the DAC
			//so set a value at the max, then the min of
			//the digital fm voltage and see what the DCFM
			//changes by
			mDut.WriteLatch(mBoardName + ": FM2_SCALE_DAC", 299);
			double MaxVal;
			MaxVal = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "At FM DAC=299,  Meas=" + MaxVal);
			mDut.WriteLatch(mBoardName + ": FM2_SCALE_DAC", 0);
			double MinVal;
			MinVal = FreqDevRead_Hz();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "At FM DAC=0,  Meas=" + MinVal);
			double Diff;

			// Verification uses the stored offset loaded by the reinitialised DUT; if the offset
			// is right, changing the scale DAC from 299 to 0 moves the carrier by no more than 500
			// Hz.
			Diff = MinVal - MaxVal;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RESULT: Freq Error=" + Diff + " Hz");

			bool passed = Math.Abs(Diff) <= 500;
			return passed;
		}
		private double FreqDevRead_Hz()
		{
			double measuredValue_Hz = double.NaN;
			if (mMeasDevice == mSpecAnName)
			{
				measuredValue_Hz = MeasureFrequencySA_Hz(mFreqMeas_Hz);
			}
			else
			{
				measuredValue_Hz = FreqDevSigmaDeltaRead();
			}
			return measuredValue_Hz;
		}
		private double FreqDevRead(double corrFreq_Hz)
		{
			MiscUtils.sleep(500);
			double freqReading_Hz = MeasureFrequencySA_Hz(mFreqMeas_Hz);
			double readingDiff_Hz = freqReading_Hz - corrFreq_Hz;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Measured frequency =" + freqReading_Hz + " Hz");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Corrected frequency =" + readingDiff_Hz + " Hz");
			return readingDiff_Hz;
		}
		private double FreqDevSigmaDeltaRead()
		{
			mDut.WriteLatch("mod deviation register", 0);
			mDut.WriteDevice("CAL:DCFM;");
			MiscUtils.sleep(500);
			double value;
			mDut.QueryDevice("SERV:PRODUCTION:CAL? 13,2;", out value);
			double hz;
			//constants used to make this common are defined by nsud code
			//and the N5166B production cal process.
			hz = (value / (Math.Pow(2.0, 48.0) * 5.0) * 1000000);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "DCFM VALUE 13,2=" + hz + " Hz");
			//ALC and power should already be set so just turn off
			//the results store the cal values
			mDut.WriteDevice("SERV:PRODUCTION:CAL:BEGIN;");
			mDut.WriteDevice("SERV:PRODUCTION:CAL 13,2,0;");
			mDut.WriteDevice("SERV:PRODUCTION:CAL:END;");
			mDut.WriteDevice("SERV:PRODUCTION:CAL:STOR 13;");
			return hz;
		}
		/// <summary>
		/// Coarse pass in a 0.5 MHz span finds and centres the peak, then a 5 kHz span refines it;
		/// the returned value is the marker's absolute frequency in Hz.
		/// </summary>
		private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
		{
			//This performs fast coarse and fine frequency measurements using a SpecA.
			mSpectrumAnalyzer.FrequencySpan_MHz = 0.5;
			mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / Math.Pow(10, 6);
			mSpectrumAnalyzer.TakeSweep();
			mSpectrumAnalyzer.MarkerToPeak();
			mSpectrumAnalyzer.MarkerToCenter();
			mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
			mSpectrumAnalyzer.TakeSweep();
			mSpectrumAnalyzer.MarkerToPeak();
			return mSpectrumAnalyzer.MarkerReadXAxis();
		}
	}
    [DesignerCategory("Code"), CalTestAlgorithm(580, "F/2 PreAdjust Cal", OperationTypeEnum.Cal, OperationRecoverTypeEnum.Reattempt)]public class F2PreAdjustCalMeas : PsgAdjustmentBase
	{
		private const string mTestName = "F2 PreAdjust Cal";
		public F2PreAdjustCalMeas(IContainer container) : base(container)
		{
		}
		public F2PreAdjustCalMeas() : base()
		{
		}
		protected override void UserAssemble()
		{
			base.UserAssemble();
		}
		protected override void UserSetup()
		{
			base.UserSetup();
			InitializeDut();
		}
		public override PrimaryOutcome UserRun(object[] vars)
		{
			if (vars != null)
			{
				if (vars.Length > 0)
				{
					throw new Exception("Unexpected arguments passed to run method for F2 PreAdjust Cal");
				}
			}
			bool passed;
			passed = performF2PreadjustCal();
			if (passed)
			{
				passed = performReadAbus();
			}

            UpdateStatus(passed);
			return Status;
		}
		protected override void UserCleanup()
		{
			// Resets the DUT so the synth latch settings made here do not remain for later steps.
			mDut.Reset();
			base.UserCleanup();
		}
		private bool performF2PreadjustCal()
		{
			double abusLow = 1;
			double abusHigh = 1.2;
			double targetRange = (abusLow + abusHigh) / 2;
			double numSteps = 100;
			double initialMeas;
			initialMeas = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Initial voltage measurement: " + initialMeas);
			if (initialMeas > targetRange)
			{
				mDut.WriteLatch("SYNTH: UP_DOWN", 1);
			}
			else
			{
				mDut.WriteLatch("SYNTH: UP_DOWN", 0);
			}
			//Reset the pot steering switch
			mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 0);
			// Calculate the number of steps required for coarse adjustment
			double coarseSteps;
			// Each pot step is assumed to move the voltage by about 0.0116 V. Example: starting at
			// 1.6 V gives |1.6-1.2|/0.0116, about 34.5, so 34 steps run because the loop counter
			// stops at the whole number.
			coarseSteps = Math.Abs(initialMeas - abusHigh) / 0.0116;
			for (int step = 1; step <= coarseSteps; step++)
			{
				mDut.WriteLatch("SYNTH: INCREMENT", 1);
				mDut.WriteLatch("SYNTH: INCREMENT", 0);
			}
			// Coarse steps come out of the 100-step budget; the fine loop ends when the budget
			// drops below zero even if the voltage is still outside 1 to 1.2 V.
			numSteps = numSteps - coarseSteps;

			//Check the direction of adjust needed

			initialMeas = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);

			// Direction is chosen again after the coarse pass because the coarse step count may
			// overshoot the target of 1.1 V.
			if (initialMeas > targetRange)
			{
				mDut.WriteLatch("SYNTH: UP_DOWN", 1);
			}
			else
			{
				mDut.WriteLatch("SYNTH: UP_DOWN", 0);
			}
			//Now set the rest of the pot settings towards optimal performance
			bool outOfLoop;
			do
			{
				mDut.WriteLatch("SYNTH: INCREMENT", 1);
				mDut.WriteLatch("SYNTH: INCREMENT", 0);
				// Waits two seconds after each step so the voltage settles before it is read.
				MiscUtils.sleep(2000);
				initialMeas = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);
				numSteps = numSteps - 1;
				// The window is exclusive at both ends, so exactly 1.0 or 1.2 V keeps stepping.
				outOfLoop = initialMeas < abusHigh && initialMeas > abusLow || numSteps < 0;
			} while (!(outOfLoop));

			//Increment once more, so that pot is halfway between the steps
			mDut.WriteLatch("SYNTH: INCREMENT", 1);

			//Disable the pot Steering
			mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 1);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Final ABUS Measurement is: " + initialMeas);
			if (initialMeas < abusHigh && initialMeas > abusLow)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool performReadAbus()
		{
			double initialMeas = 0;
			InitializeDut();
			initialMeas = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "After DUT is reinitialized, ABUS measurement is: " + initialMeas);
			// After a preset the check accepts up to 1.3 V, wider than the 1.2 V adjustment limit.
			if (initialMeas < 1.3 && initialMeas > 1)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private void InitializeDut()
		{
			mDut.PowerOnPreset();
			mDut.ZeroAbusNode();
			mDut.Frequency_MHz = 750;
			mDut.Amplitude_dBm = 0;
		}
	}
}
