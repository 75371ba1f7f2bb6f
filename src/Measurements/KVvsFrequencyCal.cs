/*
 * Measures a value for each frequency in a read-only frequency table and stores it in a read-write
 * cal table. Setup connects the DC voltmeter to the tune test point, parks the DUT's fractional-N
 * synthesizer and loads both tables, so it must run before PerformKVvsFrequencyCal. The run tunes
 * each point and a 1 MHz neighbour and turns the voltage difference into a reciprocal slope. Pass
 * or fail depends only on a final gain DAC latch readback, not on the measured values.
 */
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using Agilent.Etms.MeasurementDrivers.Interfaces;
	using Agilent.TMFramework.ComponentModel;
	using Agilent.TMDeveloper.ComponentModel;
	using Agilent.Apa.MfgTools.MfgUtils;
	using Agilent.Gondor.Base;
	using Agilent.CalTest.Common.CommonTypes;
	using Agilent.CalTest.ModuleCommon;

	/// <summary>This module performs the KV vs Frequency Cal. </summary>
	[CalTestAlgorithm(460,

		"KV vs Frequency Cal",

		OperationTypeEnum.CalOnly,

		OperationRecoverTypeEnum.CalibrateOnPostAdjustFail)]
	[DesignerCategory("Code")]

	public class KVvsFrequencyCal : PsgAdjustmentBase
	{
		#region Private Members
		[Resource(ResourceKind.SubModule, "DMM", true)]
		IDigitalMultiMeter mDigitalMultiMeter;
		const string mTestName = "KV vs. Frequency Calibration";
		const string mKvFile = "ANALOG FM SENS KV PATH";
		const string mFreqFile = "ANALOG FM SENS FREQ";
		/// <summary>
		/// Holds the frequency in MHz; the commands multiply it by 1e6 to send Hz.
		/// </summary>
		double mVcoFreq = 500.001;
		List<double> mCalArray;
		List<double> mFreqArray;
		const double mInitialFreqMHz = 1000;
		const int mWaitTime = 500;
		const int mDeltaFreq = 1;
		#endregion

		#region Constructors
		public KVvsFrequencyCal(IContainer container)
			: base(container)
		{ }

		public KVvsFrequencyCal()
		{ }
		#endregion

		#region Assembly, Setup, Run
		/// <summary>Gather submodules</summary>
		protected override void UserAssemble()
		{
			base.UserAssemble();
			mDigitalMultiMeter = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
		}

		/// <summary>Setup submodules</summary>
		protected override void UserSetup()
		{
			base.UserSetup();
			mDigitalMultiMeter.Preset();
			mDigitalMultiMeter.DmmMeasureMode = "DCV";
			mDigitalMultiMeter.PowerLineCycles = 2;
			mDut.PowerOnPreset();
			//ATTACH THE DVM TO THE KV CHAIN TEST POINT
			mDut.ZeroAbusNode();
			mDut.WriteLatch("CPU: ABUS_OUT", 1);
			mDut.ReadAbus("SYNTH: TUNE_ABUS", 1024, 20, 10);
			mDut.WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, "DIAG:FRACN:FREQ {0}", mVcoFreq * 1e6));
			System.Threading.Thread.Sleep(mWaitTime);
			mDut.ClearErrorQueue();
			// Opened read-write because PerformKVvsFrequencyCal overwrites its entries in place.
			mCalArray = GetCalArrayForReadWrite(mKvFile);
			mFreqArray = GetCalArrayForRead(mFreqFile);
		}

		/// <summary>Perform cal and/or verification</summary>
		/// <param name="vars">Run time arguments.</param>
		/// <returns>PrimaryOutcome object.</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			// A null or empty argument array is accepted; any argument throws.
			if (vars != null)
			{
				if (vars.Length > 0)
					throw new Exception("Unexpected arguments passed to run method for KV vs. Frequency Calibration");
			}
			bool passStatus;
			passStatus = PerformKVvsFrequencyCal();
			UpdateStatus(passStatus);
			return Status;
		}

		/// <summary>
		///  Cleanup after assembly is run.
		/// </summary>
		protected override void UserCleanup()
		{
			base.UserCleanup();
		}

		/// <summary>KV vs Frequency cal</summary>
		public bool PerformKVvsFrequencyCal()
		{
			int pCalArraySize = mCalArray.Count;
			// The loop count comes from the frequency table, so mCalArray needs at least as many
			// entries or mCalArray[i] throws.
			int pNumIndex = mFreqArray.Count;
			double vcoFreq = mInitialFreqMHz;
			double slewRate1, slewRate2;
			double slewRateSum = 0;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Performing KV vs Frequency cal");
			double vT1, vT2, vT3;

			for (int i = 0; i < pNumIndex; i++)
			{
				IncrementProgress();
				PauseService.Check(this);
				slewRateSum = 0;
				// The table holds Hz; for example 750e6 becomes 750 MHz.
				vcoFreq = mFreqArray[i] / 1e6;
				// Two passes at the same point are averaged into one result.
				for (int k = 0; k < 2; k++)
				{
					// Clamps the point to just above 500 MHz and at most mInitialFreqMHz; for
					// example 1200 MHz is measured at 1000 MHz.
					if (vcoFreq <= 500.00000001)                                                                                                  //this scripting works on the differentail of the frequency
						vcoFreq = 500.00000001;                                                                                                     //or in other words the SlewRate, it does involve +/-1MHz steps
					else
						if (vcoFreq > mInitialFreqMHz)
						vcoFreq = mInitialFreqMHz;
					mVcoFreq = vcoFreq;
					mDut.WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, "DIAG:FRACN:FREQ {0}", mVcoFreq * 1e6));
					System.Threading.Thread.Sleep(mWaitTime);

					vT1 = mDigitalMultiMeter.MeasureInput;
					vT1 -= 0.004;
					// Both readings get the same offset and scale, so their difference is
					// comparable.
					vT2 = vT1 * 3.15;
					// tweak down in frequency, then move to another vco frequency point
					if (vcoFreq < 600)
						mVcoFreq = vcoFreq + mDeltaFreq;
					else
						mVcoFreq = vcoFreq - mDeltaFreq;
					mDut.WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, "DIAG:FRACN:FREQ {0}", mVcoFreq * 1e6));
					System.Threading.Thread.Sleep(mWaitTime);

					vT1 = mDigitalMultiMeter.MeasureInput;
					vT1 -= 0.004;
					vT3 = vT1 * 3.15;
					// The sign keeps the divisor as the voltage at the higher frequency minus the
					// lower one. For example, at 550 MHz with vT2 = 2.0 and vT3 = 2.1, the slope
					// is 1 / 0.1 = 10. Equal voltages give infinity, not an exception.
					if (vcoFreq < 600)

						slewRate2 = 1 / (vT3 - vT2);
					else
						slewRate2 = 1 / (vT2 - vT3);
					slewRateSum = slewRateSum + slewRate2;
				}
				// Averages the two passes; slewRateSum is reset per point so points don't mix.
				slewRate1 = slewRateSum / 2;
				mCalArray[i] = slewRate1;
			}
			// The measured slopes don't affect pass or fail; a latch reading above 3200 fails.
			vT1 = mDut.ReadLatch("SYNTH: GAIN_CONTROL_DAC");
			if (vT1 > 3200)
				return false;
			else
				return true;
		}
		#endregion
	}
}
