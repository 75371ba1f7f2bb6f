/*
 * Calibrates the generator's IQ baseband power target against adjacent-channel distortion, one
 * frequency at a time, and then writes the results into a frequency-indexed calibration array.
 * UserAssemble binds the spectrum and digital modulation analyzers, and UserSetup starts QPSK
 * custom IQ modulation at 1000 MHz. UserRun then walks the driving rows in order. Each "Target IQ
 * Cal" row appends a frequency and a result to two parallel lists. A later "Store Target IQ" row
 * interpolates those lists onto the generator's index frequencies, using the array name set by an
 * earlier row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;

using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Common;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	[CalTestAlgorithmAttribute(555, mTestName, OperationTypeEnum.Tester), DesignerCategory("Code")]
	public class TargetIQCal : PsgAdjustmentBase
	{
		const string mTestName = "Target IQ Cal";
		/// <summary>
		/// Name of the generator array whose frequencies, in Hz, set the points written by
		/// StoreTargetIQ.
		/// </summary>
		const string mIndexArrayName = "IQ PWR TGT INDEX";
		const double mSymbolRate_Hz = 1e6;
		const double mFilterAlpha = 0.5;
		/// <summary>
		/// Target PA power in dBm; the distortion guess and the baseband result are both expressed
		/// as attenuation below it.
		/// </summary>
		const double mFirebladePower = 8.5;
		const double mOffset = 1;
		const double mDistortionAttenuation= 0;
		/// <summary>
		/// IQ attenuation used to measure the noise-floor ACPR reference before the distortion
		/// search.
		/// </summary>
		const double mNoiseAttenuation= 40;
		const double mSetFreq_MHz = 1000;
		int InputAtten = 10;
		string mCalArrayName;
		List<double> mCalArray;
		/// <summary>
		/// Parallel to TargetIQCalFrequency: entry i is the result measured at frequency i in MHz,
		/// in run order, which is ascending in the default list.
		/// </summary>
		List<double> TargetIQMeasured = new List<double>();
		List<double> TargetIQCalFrequency = new List<double>();
		List<double> mFreqIndexArray;

		[ResourceAttribute(ResourceKind.Submodule, "SpecAn", true)]
		ISpectrumAnalyzer mSpectrumAnalyzer;
		[ResourceAttribute(ResourceKind.Submodule, "DigModAnalyzer", true)]
		IDigitalModulationAnalyzer mDigitalAnalyzer;

		bool mPassStatus = false;

		public TargetIQCal(System.ComponentModel.IContainer container) : base(container)
		{
		}

		public TargetIQCal() { }

		protected override void UserAssemble()
		{
		   base.UserAssemble();
		   mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
		   mDigitalAnalyzer = (IDigitalModulationAnalyzer)SubmoduleService.GetSubmodule(this, "DigModAnalyzer", typeof(IDigitalModulationAnalyzer), true);
		}

		protected override void UserSetup()
		{
		   base.UserSetup();
		   InitializeDutAndEte();
		}

		protected override void UserCleanup()
		{
		   base.UserCleanup();
		}

		private void InitializeDutAndEte()
		{
		   double carrierAmplitude;
		   int savedTimeOut;              

		   int measWarmupTime_sec = 10;
		   int toleranceLimit_dB = 5;

		   mDut.PowerOnPreset();
		   mDut.ClearErrorQueue();
		   mDut.Frequency_MHz = mSetFreq_MHz;
		   mDut.SetVernier(VernierLevelEnum.Medium); // Default
		   mDut.AttenHoldState = true;
		   mDut.RFState = true;

		   mSpectrumAnalyzer.Preset();
		   mSpectrumAnalyzer.SweepContinuousState = false;
		   mSpectrumAnalyzer.Frequency_MHz = mSetFreq_MHz;
		   mSpectrumAnalyzer.ReferenceLevel_dBm = mDut.AlcLevel_dBm;
		   mSpectrumAnalyzer.FrequencySpan_MHz = 5;
		   mSpectrumAnalyzer.TakeSweep();
		   mSpectrumAnalyzer.MarkerToCenter();
		   carrierAmplitude = mSpectrumAnalyzer.MarkerRead();
		   LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraSummary, "Carrier amplitude measured " + carrierAmplitude + " dBm.");

		   if(carrierAmplitude < mDut.AlcLevel_dBm - toleranceLimit_dB)
		   {
                
		   }

		   // The timeout is raised to 10 s only while the modulation starts and completes, then
		   // restored for later commands.
		   savedTimeOut = mDut.TimeOut_ms;
		   mDut.TimeOut_ms = measWarmupTime_sec * 1000;
		   mDut.TurnOnRealTimeCustomIQMod(CustomIQModDataSequenceEnum.PRBS15, CustomIQModFilterTypeEnum.Nyquist, CustomIQModulationType.QPSK, mSymbolRate_Hz);
		   mDut.OperationComplete();
		   mDut.TimeOut_ms = savedTimeOut;
		   // Alpha 0.5 matches the analyzer's root-Nyquist filter setting, so measured ACPR
		   // reflects the same pulse shape.
		   mDut.CustomIQModFilterAlpha = mFilterAlpha;
		   mDut.CustomIQModFilterEvmOptimize = false;                
		   mDut.OperationComplete();
		   mDut.IQAttenState = IQAttenEnum.Standard;
		   mDut.SetVernier(VernierLevelEnum.Medium); // Default;
                
		   mSpectrumAnalyzer.TakeSweep();
		}

		public override PrimaryOutcome UserRun(object[] vars)
		{
		   bool passed = true;               
		   List<object[]> testList = new List<object[]>();

		   // Supplied vars make a single row; otherwise the built-in ten-frequency sweep runs and
		   // ends with the store row.
		   if (vars != null)
		   {
			  testList.Add(vars);
		   }
		   else
		   {          
			  testList.Add(new object[] { mTestName, 200 });              // first valid hit
			  testList.Add(new object[] { mTestName, 250.000000001 });    // first element in INDEX array with hit
			  testList.Add(new object[] { mTestName, 1000 });             // first dip @ 2700
			  testList.Add(new object[] { mTestName, 2000 });
			  testList.Add(new object[] { mTestName, 3200 });             // first peak
			  testList.Add(new object[] { mTestName, 3200.000000001 });   // full harmonic producuting '2' value
			  testList.Add(new object[] { mTestName, 5000 });
			  testList.Add(new object[] { mTestName, 10000 });
			  testList.Add(new object[] { mTestName, 15000 });
			  testList.Add(new object[] { mTestName, 20000 });
			  testList.Add(new object[] { "Store Target IQ" });
		   }            

		   SetProgressBarTotalSteps(testList.Count);
		   foreach (object[] arr in testList)
		   {
			  PauseService.Check(this);                                       

			  // Column 0 selects the action and is matched without regard to case; an unknown key
			  // throws rather than being skipped.
			  string testKey = Convert.ToString(arr[0]);
			  string testVal = testKey.ToUpper();

			  switch (testVal)
			  {
				 case "TARGET IQ CAL":
					double freqMHz = Convert.ToDouble(arr[1]);
					mCalArrayName = "IQ PWR TGT";                       
					passed = PerformTargetIQCal(freqMHz);
					break;
				 case "STORE TARGET IQ":
					passed = StoreTargetIQ();
					break;
				 case "1/F CAL":
					mCalArrayName = "IQ PWR 1_F CORNER";
					passed = PerformOneOverEffCal();
					break;
				 default:
					throw new Exception("Invalid driving data for Target IQ Cal");
			  }

			  // The first failing row ends the loop, and UpdateStatus gets that row's result.
			  if (passed == false)
			  {
				 break;
			  }
		   }
		   UpdateStatus(passed);
		   return Status;
		}

		/// <summary>
		/// Measures noise ACPR at 40 dB IQ attenuation. It then makes up to 20 passes, each
		/// measuring ACPR at attenuation distGuess, deriving baseBandMultiplier, and measuring
		/// again at 8.5 minus that value. The pass repeats while the drop dOverN_diff is above 13,
		/// or, after an adjustment, below 9. When the 20 passes run out, the last value is kept.
		/// </summary>
		private bool PerformTargetIQCal(double CalFreqMHz)
		{
		   bool calPass = true;
		   bool secondPass = false;
		   int roundDigit = 2;
		   double distortion, lastDistortion;
		   double baseBandMultiplier = 0;
		   double distGuess = mDistortionAttenuation;
		   double lastDistGuess = distGuess;
		   double iqKnobGuess, iqKnobGuessMax;
		   double dOverN_diff;
		   double derivativeNoiseAmp, derivativeDistAmp;
		   double divisor = 2;
		   double noise = 0;
		   double previousDistortion = 0;

		   mDut.Frequency_MHz = mSpectrumAnalyzer.Frequency_MHz = CalFreqMHz;                
		   mDut.IQAtten = lastDistGuess = mNoiseAttenuation;
		   mDut.OperationComplete();

		   mDigitalAnalyzer.ModSymbolRateMHz = 1;
		   mDigitalAnalyzer.ModFilterRnyq = mFilterAlpha;
		   mDigitalAnalyzer.SpanAcprMHz = 5;
		   mDigitalAnalyzer.ResBwAcprMHz = mSpectrumAnalyzer.ResolutionBandwidth_MHz;
		   mDigitalAnalyzer.RefLevelAcprDbm = 0;
		   mDigitalAnalyzer.TraceAverageCountAcpr = 10;
		   // Rounded to two decimals, like every ACPR reading here, so small jitter does not move
		   // the search.
		   noise = Math.Round(mDigitalAnalyzer.MeasureAcpr(DigitalModulationWaveFormType.QPSK), roundDigit);
		   LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraSummary, "Noise dBc = " + noise);

		   // Initial measurement with 8.5dBm input power
		   distGuess = 0;                

		   // Compute distortion upper baseband   
		   for (int ii = 1; ii <= 20; ii++)
		   {
			  // Set attenuation to set PA power to 8.5dbm
			  mDut.IQAtten = distGuess;                  
			  mDut.OperationComplete();
			  lastDistortion = Math.Round(mDigitalAnalyzer.MeasureAcpr(DigitalModulationWaveFormType.QPSK), roundDigit);

			  //do an initial measurement to shape the "derivative" curve
			  if (ii > 1)
			  {
				 // Slope of ACPR per dB of attenuation between passes, clamped to 1..4, which sets
				 // how far distGuess moves. Continuing always needs a step of more than 0.25 dB,
				 // so the denominator is never zero.
				 divisor = Math.Round(Math.Abs((previousDistortion - lastDistortion) / (lastDistGuess - distGuess)), roundDigit);
				 divisor = Math.Min(4, divisor);
				 divisor = Math.Max(1, divisor);
			  }
			  // The previous pass's first distortion reading, so the next pass can form the slope
			  // above.
			  previousDistortion = lastDistortion;

			  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraSummary, "Distortion dBc = " + lastDistortion);

			  //save out measurement state
			  lastDistGuess = distGuess;
			  iqKnobGuess = mFirebladePower - distGuess;
			  iqKnobGuessMax = -31.5;
			  derivativeNoiseAmp = noise;
			  derivativeDistAmp = lastDistortion;
			  // Example: noise -60 and distortion -40 at distGuess 0 give (17 - 31.5 - 60 + 40) /
			  // 3 = -11.5, then -12.5 after the offset, so IQAtten becomes 21.
			  baseBandMultiplier = Math.Round((2 * (iqKnobGuess) + iqKnobGuessMax + derivativeNoiseAmp - derivativeDistAmp) / 3, roundDigit);

			  // set to limit maximum value
			  baseBandMultiplier = baseBandMultiplier - (mOffset);
			  mDut.IQAtten = mFirebladePower - baseBandMultiplier;
			  mDut.OperationComplete();
			  distortion = Math.Round(mDigitalAnalyzer.MeasureAcpr(DigitalModulationWaveFormType.QPSK), roundDigit);

			  dOverN_diff = lastDistortion - distortion;

			  if ((dOverN_diff > 13) || (secondPass && (dOverN_diff < 9)))
			  {
				 if (dOverN_diff > 13)
				 {
					// Example: a drop of 15 with divisor 2 moves distGuess up by (15 - 12) / 2 =
					// 1.5 dB.
					distGuess = distGuess + ((dOverN_diff - 12) / divisor);      //for this test we want deltaD to be 12.  good enough for us
				 }
				 else
				 {
					distGuess = distGuess + ((dOverN_diff - 10) / divisor);      //for this test we want deltaD to be 10.  good enough for us
				 }
				 secondPass = true;
			  }
			  else
			  {
				 break;
			  }
		   }

		   // Results go into both lists together, so StoreTargetIQ can pair them by index.
		   TargetIQMeasured.Add(baseBandMultiplier);
		   TargetIQCalFrequency.Add(CalFreqMHz);
		   UpdateFrequencyIndexedResult(mCalArrayName, CalFreqMHz, baseBandMultiplier, "dBc"); // Stores to Arrays (Calibration data persistence required)
		   TestCondition = new ConditionResult("Target IQ Cal" + ";" + CalFreqMHz, baseBandMultiplier);
		   IncrementProgress();
		   return calPass;
		}

		private bool StoreTargetIQ()
		{
		   bool storePass = true;

		   // Initialize
		   mFreqIndexArray = mDut.GetCalArray(mIndexArrayName);
		   // Written by index i of the frequency index array, so it must have at least as many
		   // entries.
		   mCalArray = GetCalArrayForReadWrite(mCalArrayName);

		   // interpolate the final array, accounting for multiplier effect, no multiplier
		   double freqPt, lower, upper, interpolatedLower;
		   int mult, indLower, indUpper;
		   for (int i = 0; i < mFreqIndexArray.Count; i++)
		   {
			  freqPt = mFreqIndexArray[i];

			  // Points above 20 GHz are mapped back to a base frequency by a factor of 3 up to
			  // 28.5 GHz and by 5 above that.
			  if (freqPt <= 20e9)
				 mult = 1;
			  else if (freqPt <= 28.5e9)
				 mult = 3;
			  else
				 mult = 5;

			  // At or below 250 MHz the first measured value is used, so at least one cal row must
			  // have run first.
			  if (freqPt <= 250e6)
				 mCalArray[i] = TargetIQMeasured[0];
			  else if (freqPt > mDut.MaxFrequency_MHz * 1e6)
				 mCalArray[i] = 0;
			  else
			  {
				 // Frequencies are converted to MHz to match TargetIQCalFrequency; for example,
				 // 25e9 Hz / 3 gives 8333.3 MHz, which falls between the 5000 and 10000 points.
				 indLower = MiscUtils.findIndexLowerBound(TargetIQCalFrequency, freqPt / (mult * 1e6));
				 // When the lower bound is the last entry, stepping back keeps indUpper in range
				 // and extrapolates from the last two points, which needs at least two cal rows.
				 if (indLower == (TargetIQCalFrequency.Count - 1)) indLower--;
				 indUpper = indLower + 1;

				 // The first call turns the frequency into a fractional position between the two
				 // indices, and the second turns that position into the measured value, giving
				 // linear interpolation of result against frequency.
				 interpolatedLower = MiscUtils.linearInterpolate(freqPt / (mult * 1e6), TargetIQCalFrequency[indLower], indLower, TargetIQCalFrequency[indUpper], indUpper);
				 mCalArray[i] = MiscUtils.linearInterpolate(interpolatedLower, indLower, TargetIQMeasured[indLower], indUpper, TargetIQMeasured[indUpper]);

				 if (freqPt > 20e9)
				 {
					// Points on the multiplied bands get a further 7 subtracted after
					// interpolation.
					mCalArray[i] = mCalArray[i] - 7;
				 }
			  }
		   }

		   for (int i = 0; i < mCalArray.Count; i++)
		   {
			  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraSummary, "Cal element " + i + " : " + mCalArray[i]);
		   }

		   // Reports 1 for a successful store and 0 otherwise, alongside the bounds 0.5 and 2.0.
		   TestCondition = new ConditionResult("Store Target IQ", storePass ? 1 : 0, 0.5, 2.0);
		   IncrementProgress();
		   return storePass;
		}

		private bool PerformOneOverEffCal()
		{
		   bool calPass = true;
		   
		   return calPass;
		}
	}
}
