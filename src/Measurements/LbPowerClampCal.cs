namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Drawing;
	using Agilent.Etms.MeasurementDrivers.Interfaces;
	using Agilent.TMFramework.ComponentModel;
	using Agilent.TMDeveloper.ComponentModel;
	using Agilent.Apa.MfgTools.MfgUtils;
	using Agilent.Gondor.Base;
	using Agilent.CalTest.Common.CommonTypes;
	using Agilent.CalTest.ModuleCommon;
	using Agilent.Apa.MfgTools.PsgUtils;


	/// <summary>
	/// This measurement calibrates the Lb Power Clamp SNR for all LeveSlope models: N5100B, N5151B, N5172B, N5182B and N5183B
	/// </summary>
	[DesignerCategory("Code")]
	[CalTestAlgorithm(160,
		"Lb Power Clamp SNR Calibration",
		OperationTypeEnum.CalOnly,
		OperationRecoverTypeEnum.CalibrateOnPostAdjustFail)]

	public class LbPowerClampCal : PsgAdjustmentBase
	{
		#region Private Members
		[Resource(ResourceKind.SubModule, "LF_PAD")]
		IPowerSensor mPowerSensor;
		List<double> mFreqIndexArray;
		List<double> mPowerClampArray;
		List<double> mFreqFracnRfOutSyncConstArray;
		DacSetting mLvlDacSetting;
		DacSetting mClampDacSetting;
		PowerMeterMeas powerSensorMeasObj = null;
		private bool mPassStatus = true;
		double mCalFreq_MHz;
		double mMaxCalFreq_Hz;
		double mMinCalFreq_Hz;
		double mMaxSpecPower;
		string mPowerClampCal;
		bool mNewAmpFilter = false;
		bool mOptSnMode = false;
		double mFreqFracnRfOutSyncConstArrayElement0 = 0;

		#endregion

		#region Constructors

		public LbPowerClampCal(IContainer container)
			: base(container)
		{
		}
		public LbPowerClampCal()
		{
		}
		#endregion

		#region Assembly, Setup, Run

		// Gather submodules
		protected override void UserAssemble()
		{
			base.UserAssemble();
			mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
		}

		protected override void UserSetup()
		{
			//Convert PSG Software Build Revision to integer.  Used to indicate that external 100 MHz filters are used, but filter not avaliable for this algorithm.
			int psgVersionNum = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.Daughter).Substring(2, 3));

			// Builds from revision 150 upward report the newer amplifier filter; the revision is
			// read from three characters starting at offset 2 of the daughter board VUF string.
			mNewAmpFilter = psgVersionNum >= 150;
			base.UserSetup();

			mPowerSensor.Reset();
			mPowerSensor.OperationComplete();
			mPowerSensor.TriggerMode = "WithDelay";

			// The frequency index table drives the loop in CalPwrClamp, so it must be loaded
			// before any run; it is read-only here.
			mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");

			InitializeDut("CW");
		}

		private bool optSnMode
		{
			get { return mOptSnMode; }
			// The instrument command is sent on every assignment, even when the value is
			// unchanged, so the cached flag always follows the last command written.
			set
			{
				if (value)
				{
					//turn SN on
					mDut.WriteDevice("POW:NOIS:STAT ON");
				}
				else if (value == false)
				{
					//turn SN off
					mDut.WriteDevice("POW:NOIS:STAT OFF");
				}
				mOptSnMode = value;
			}
		}

		/// <summary>Perform cal and/or verification</summary>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			string powerClampCalCurveName = "";
			//Requires Source 5 as well
			List<object[]> calArrayAssignments = new List<object[]>();
			// Computed but not consulted below.
			bool opt_Src5 = (this.mDut.OptionPresent("521") || this.mDut.OptionPresent("1EH")) || this.mDut.OptionPresent("HEH");
			IXYGraphProperties graph = null;
			IXYCurveProperties curve = null;
			// Explicit run arguments replace the default list; when none are given, the clamp
			// table is only calibrated if option 520 is present, and an empty list means nothing
			// is measured.
			if (vars != null)
			{
				calArrayAssignments.Add(vars);
			}
			else
			{
				if (this.mDut.OptionPresent("520"))
					calArrayAssignments.Add(new object[] { "LOWBAND ANALOG OUTPUT CLAMP SNR" });
			}

			foreach (object[] val in calArrayAssignments)
			{
				mPowerClampCal = Convert.ToString(val[0]);

				if (mPowerClampCal == "LOWBAND ANALOG OUTPUT CLAMP SNR")
				{
					powerClampCalCurveName = "LOWBAND ANALOG OUTPUT CLAMP SNR";
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Lowband Analog Output Clamp SNR");
					// The band is clipped to 600 MHz to 3.2 GHz and narrowed further by the
					// instrument's own limits, for example a 3 GHz model stops at 3.0e9 Hz.
					mMaxCalFreq_Hz = Math.Min((this.mDut.MaxFrequency_MHz * 1e6), 3.2e9);
					mMinCalFreq_Hz = Math.Max((this.mDut.MinFrequency_MHz * 1e6), 600e6);
					CreateGraph(mPowerClampCal, mMinCalFreq_Hz / 1e6, mMaxCalFreq_Hz / 1e6, out graph, out curve);
				}
				// Read here even when the name was not recognised, in which case the curve name
				// stays empty and graph and curve stay null.
				mPowerClampArray = GetCalArrayForReadWrite(powerClampCalCurveName);

				//convert Lb Power Clamp SNR file names specific to Psg
				CalPwrClamp(powerClampCalCurveName, graph, curve);
			}

			UpdateStatus(mPassStatus);
			return Status;
		}

		protected override void UserCleanup()
		{
			// Puts back the sync constant saved in InitializeDut, which is 5 whenever a resync
			// ran, replacing the temporary value 3 written for the measurement.
			mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
			mFreqFracnRfOutSyncConstArray[0] = mFreqFracnRfOutSyncConstArrayElement0;
			CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
			mDut.OperationComplete();
			base.UserCleanup();
		}

		private void InitializeDut(string mode)
		{
			mDut.PowerOnPreset();

			if (!mDut.OptionPresent("1EU"))
				Agilent.Apa.MfgTools.PsgUtils.PsgUtilities.EnableOption1EU(mDut);

			mDut.Frequency_MHz = 1500;
			System.Threading.Thread.Sleep(1000);
			mDut.RFState = true;
			optSnMode = true;
			mDut.OperationComplete();
			if (mDut.OptionPresent("HY2"))
			{
				mDut.HarOn = false;
				mDut.LBFilterOn = false;
			}

			mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
			// Saved before being overwritten with 3 so that cleanup can restore it.
			mFreqFracnRfOutSyncConstArrayElement0 = mFreqFracnRfOutSyncConstArray[0];
			// A stored value other than 5 triggers a resync of about one minute, and afterwards 5
			// is the value to restore.
			if (mFreqFracnRfOutSyncConstArrayElement0 != 5)
			{
				mDut.WriteDevice(":SERV:PROD:ADJ:SYNC");
				{
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, "It is currently resyncing and find the sweet spot, it takes about 1 minute");
					mDut.OperationComplete(60000);
				}
				mFreqFracnRfOutSyncConstArrayElement0 = 5;
			}
			// The table holds 3 while calibrating; cleanup writes the saved value back.
			mFreqFracnRfOutSyncConstArray[0] = 3;
			CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
			mDut.OperationComplete();
			mDut.ClearErrorQueue();
		}

		/// <summary>
		/// This function performs the Analog Output Clamp calibration
		/// Description: 
		///  
		///	Performs Calibration to align the high power adjustment circuitry, allowing for more precise power settings 
		///	in the typically half-dB above maximum power range   
		///  FindMin: Maximize the alignment between the high power adjustment circuitry and the ALC   
		///  Output: Pwr Lim DAC   
		///  
		/// </summary>
		private void CalPwrClamp(string arrayName, IXYGraphProperties graph, IXYCurveProperties curve)
		{
			int pPolarity;
			int pStable;
			int measDelay = 350;
			int settlingDelay = 250;
			int numAvg = 32;
			double measOffset = 0.0;
			double desiredMeas = -9999;
			double startSetting = 0;
			double errTolerance = 0.05;
			double acceptTolerance = 1.00;
			int IterMax = 45;
			string logString = "";
			double lvlDcaVal = 50000;
			double pwrLimitDac = 65535;

			powerSensorMeasObj = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false, 1);
			powerSensorMeasObj.MeasDelay_ms = measDelay;
			powerSensorMeasObj.SettlingTolerance_dB = .1; //Settling works in binary and felt a tighter tolerance was needed
			powerSensorMeasObj.SettlingDelay_mS = settlingDelay;
			powerSensorMeasObj.MeasNumAverages = numAvg;

			mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
			// The clamp DAC spans 0 to 4095; starting at 4095 keeps the clamp fully open while the
			// level DAC is searched.
			mClampDacSetting = new DacSetting(mDut, "LBOUT: PWR_LIMIT_DAC", 4095.0, 0.0, 4095.0, 1.0);

			mClampDacSetting.ApplySetting(4095);

			// The level DAC search runs from the present latch value toward 65535.
			mLvlDacSetting = new DacSetting(mDut, "ALC: LVL_DAC", mDut.ReadLatch("ALC: LVL_DAC"), lvlDcaVal, pwrLimitDac, 1);

			// setup findMinMax for level DAC
			FindMinMaxIteration findMinMax = new FindMinMaxIteration("FindMinMax Iteration - lvlDacPowerFindMax", mLvlDacSetting, powerSensorMeasObj, mLvlDacSetting.ReadSetting(), startSetting, 0.1, true, IterMax);


			// setup minOffsetIterator
			MinimizeOffsetIteration minOffsetIterator = new MinimizeOffsetIteration(
				"Minimize Offset Iteration - Lb output board Clamp",
				mClampDacSetting,
				powerSensorMeasObj,
				mClampDacSetting.ReadSetting(),
				startSetting,
				desiredMeas,
				errTolerance,
				acceptTolerance,
				IterMax);

			double defaultPreAmpAtten = 20.0;
			int errorNumber = 0;
			string errMessage = "";
			double origAtten = 0.0;
			int countVariable = 50;

			// The scan starts at table entry 50, not 0, and stops at the first entry above the top
			// frequency or at the first failure; it relies on the table reaching past
			// mMaxCalFreq_Hz, otherwise indexing runs off the end.
			for (int i = countVariable; (mFreqIndexArray[i] <= mMaxCalFreq_Hz) && mPassStatus; i++)
			{
				//As this can extend off the top or bottom of the frequency range, we hit the limiting frequency and then break out
				PauseService.Check(this);
				mCalFreq_MHz = mFreqIndexArray[i] / 1e6;
				mDut.Frequency_MHz = mCalFreq_MHz;
				mMaxSpecPower = mDut.GetMaxSpecPower(mFreqIndexArray[i] / 1e6, true);
				// Asks for 1 dB over the specified maximum so the clamp, not the level loop, sets
				// the ceiling.
				mDut.Amplitude_dBm = mMaxSpecPower + 1;
				mDut.AlcOpen = true;
				mDut.OperationComplete();

				mDut.WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
				System.Threading.Thread.Sleep(100);
				mDut.WriteDevice("pow:alc:sear once");
				// Any queued error after the ALC search means the output did not level; the
				// frequency is abandoned with an exception and the pass status is cleared.
				errorNumber = mDut.GetErrorNumber();
				errMessage = mDut.GetErrorText();
				if (errorNumber != 0)
				{
					mPassStatus = false;
					throw new Exception("power is not levelled " + errMessage);
				}

				//align pwr clamp with the alc level DAC
				mDut.WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);
				mDut.OperationComplete();

				//Hack: ALC search appears to set Lbf step attenuator to 0 dB, causing this measurement to go off-scale
				//get original attenuator value, and set to larger value
				//should be 10-20 dB more attenuation for PreAmp
				origAtten = mDut.ReadLatch("LBF: STEP_ATTEN");
				// Adds 20 dB attenuation so the sensor reading stays on scale after the ALC
				// search.
				mDut.WriteLatch("LBF: STEP_ATTEN", defaultPreAmpAtten);
				mDut.OperationComplete();

				mPowerSensor.Frequency_MHz = mFreqIndexArray[i] / 1E6;


				logString = String.Format("{0,20:g11} {1,15:g12}", "Freq_MHz = ", mFreqIndexArray[i] / 1E6);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, logString);

				mLvlDacSetting.ApplySetting(mDut.ReadLatch("ALC: LVL_DAC"));
				powerSensorMeasObj.MakeMeas();

				//find maxPower at ALC current DAC
				findMinMax.MakeMeas();
				findMinMax.Tolerance = 0.05;
				// The non-short-circuit & runs findMinMax even after an earlier failure, and one
				// failure keeps the status false.
				mPassStatus = IterationRoutines.findMinMax(findMinMax, out pPolarity, out pStable) & mPassStatus;

				//Now minimize the adjustment dac
				desiredMeas = powerSensorMeasObj.MakeMeas() - 0.5;
				minOffsetIterator.DesiredMeas = desiredMeas;

				// Starting points for the clamp search are 2000 below 2 GHz and 1500 from 2 GHz
				// up.
				if ((mFreqIndexArray[i] / 1E6) < 2000)
				{
					mClampDacSetting.ApplySetting(2000);
				}
				else
				{
					mClampDacSetting.ApplySetting(1500);
				}

				powerSensorMeasObj.MakeMeas();
				System.Threading.Thread.Sleep(300);
				minOffsetIterator.MakeMeas();
				System.Threading.Thread.Sleep(300);
				minOffsetIterator.Tolerance = 0.05;
				mPassStatus = IterationRoutines.minimizeOffset(minOffsetIterator, out pPolarity, out pStable) && mPassStatus;

				// Writes to entry i, so the clamp table shares its indexing with the frequency
				// index table.
				mPowerClampArray[i] = mClampDacSetting.ReadSetting() + measOffset;

				UpdateFrequencyIndexedResult(arrayName, mCalFreq_MHz, mPowerClampArray[i], "");
				GraphingService.AddPointToCurve(graph, curve, mCalFreq_MHz, mPowerClampArray[i]);
				UpdateStatus(mPassStatus);

				// set frequency and amplitude and alc back to fixed mode 
				mDut.Frequency_MHz = 1100;
				mDut.OperationComplete();
				mDut.AlcOpen = false;
				mDut.OperationComplete();
				//restore original level
				mDut.Amplitude_dBm = 16;
				mDut.OperationComplete();

				mDut.Amplitude_dBm = mMaxSpecPower + 1;
				mDut.OperationComplete();

				// restore attenuator to initial value (->fail power reading)
				mDut.WriteLatch("LBF: STEP_ATTEN", origAtten);
				mDut.OperationComplete();
				System.Threading.Thread.Sleep(100);
			} // End of Frequency For loop
			// The table is committed once, after the loop, with the final pass status.
			CommitModifiedArrayToDut(mPassStatus, arrayName);
		}	//end of CalPwrClamp

		private double findMaxPower(int freqIndex, double startingDacValue, double dacIncrStepSize, double tolerance)
		{
			string logString = "";
			bool carryOn = true;
			int maxIterations = 25;
			double oldPowerReading = -999.0;
			double origPowerReading = -9999;
			double powerGradient = -9999;
			int iterationsCount = 0;

			logString = String.Format("{0,20:g11} {1,15:g12} {2,15:g12}", "Freq_MHz ;", "dacIncrStepSize ;", "MaxPower");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, logString);

			while (carryOn)
			{
				if (iterationsCount == 0)
				{
					mDut.WriteLatch("ALC: LVL_DAC", startingDacValue);
					mDut.OperationComplete();

					//record the max power we obtained the previous loop
					origPowerReading = powerSensorMeasObj.MakeMeas();
				}
				iterationsCount++;
				mDut.WriteLatch("ALC: LVL_DAC", startingDacValue + dacIncrStepSize);
				mDut.OperationComplete();
				oldPowerReading = powerSensorMeasObj.MakeMeas();
				//determine the gradient of power with respect to lvlDac.
				//if the gradient is zero, we have stopped increasing
				//power and can exit this procedure.
				powerGradient = Math.Abs(oldPowerReading - origPowerReading);
				// Stops when one step changes power by no more than the tolerance, or after 26
				// steps.
				if ((powerGradient <= tolerance) || iterationsCount > maxIterations)
				{
					carryOn = false;
				}
				//Move the DC Power DAC value and iterate
				startingDacValue += dacIncrStepSize;
				origPowerReading = oldPowerReading;

				logString = String.Format("{0,20:g11} {1,15:g12} {2,15:g12}", (mFreqIndexArray[freqIndex] / 1E6) + ";", dacIncrStepSize + ";", oldPowerReading);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, logString);
			}

			// Returns a fresh reading taken at the last DAC value written.
			return powerSensorMeasObj.MakeMeas();
		}
		#endregion

		#region Graphing
		// sets up a graph for recording adjustment results
		/// <summary>Create graph.</summary>
		/// <param name="curveName">Curve name.</param>
		/// <param name="calStartFreq_MHz">Cal start freq.</param>
		/// <param name="calStopFreq_MHz">Cal stop freq.</param>
		/// <param name="graph">Graph.</param>
		/// <param name="curve">Curve.</param>
		private void CreateGraph(string curveName, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
		{
			graph = GraphingService.GetGraphProperties();
			curve = GraphingService.GetCurveProperties();
			curve.Color = Color.Green;
			curve.Label = curveName;
			curve.SymbolType = SymbolType.Plus;
			graph.Title = "Power Clamp Dac Value for " + curveName;
			graph.Name = graph.Title;
			graph.YAxisLabel = "Pwr Clamp Dac Value";
			graph.XAxisLabel = "Frequency (MHz)";
			graph.XAxisMin = calStartFreq_MHz;
			graph.XAxisMax = calStopFreq_MHz;
			graph.CurveColorAutoMode = false;
			graph.SymbolTypeAutoMode = false;
			GraphingService.PlotCurveOnGraph(graph, curve);
		}
		#endregion
	}
}
