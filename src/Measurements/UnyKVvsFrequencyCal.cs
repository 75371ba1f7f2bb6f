using System;
using System.ComponentModel;
using System.Collections.Generic;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using System.Threading;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Algorithm id 455 is the key the test framework uses to find this step, so changing it
    /// detaches the step from its sequence.
    /// </summary>
    [CalTestAlgorithmAttribute(455, "KV vs Frequency Cal (UNY || HNY)", OperationTypeEnum.Normal, OperationRecoverTypeEnum.Normal)]
    [DesignerCategory("Code")]
    public class UnyKVvsFrequencyCal : PsgAdjustmentBase
    {
        private const string mTestName = "KV vs. Frequency Calibration";
        /// <summary>
        /// This is the key of the calibration table this step fills, with one tuning-sensitivity
        /// value per frequency point.
        /// </summary>
        private const string mKvFile = "ANALOG FM SENS KV PATH";

        // Save initial device state variables
        const double mInitialFreqMHz = 1000d;
        /// <summary>
        /// Settling time in milliseconds after each retune, before the voltmeter reads the tuning
        /// voltage.
        /// </summary>
        const int mWaitTime = 200;

        //Store the data as we move over the cal_file
        private List<double> mCalFile;

        // Resources
        [Resource(ResourceKind.Submodule, "DMM", true)]
        private IDigitalMultiMeter mDigitalMultiMeter;
        //---------------------------------------------------------------------------
		//          Constructors
		//---------------------------------------------------------------------------
		#region Constructors
		/// <summary>
		///		The default constructor used by the GUI to create an instance of this
		///		system at design-time.
		/// </summary>
		public UnyKVvsFrequencyCal(IContainer container) : base(container)
		{
		}

		/// <summary>
		///		The constructor used to create an instance of this system at run-time
		///		by the framework.
		/// </summary>
		public UnyKVvsFrequencyCal() : base()
		{
		}
		#endregion

		//---------------------------------------------------------------------------
		//          Test Executive Methods
		//---------------------------------------------------------------------------
		#region Test Executive Methods
		/// <summary>
		///		The Assemble method validates whether the user has enterred all
		///		of the required parameters and system configuration options,
		///		and that the system is ready to be setup.
		///		
		///		If the validation fails, this method should throw an exception.
		/// </summary>
		protected override void UserAssemble()
		{
            base.UserAssemble();

            // The DMM is mandatory; the final argument asks for the submodule as required.
            mDigitalMultiMeter = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
		}

		/// <summary>
		///		The Setup method programs the test system to be ready for
		///		running the measurement. This typically involves loading and
		///		initializing DUT and test equipment state.
		///		
		///		If the setup fails, this method should throw an exception.
		/// </summary>
		protected override void UserSetup()
		{
            base.UserSetup();

            mDut.PowerOnPreset();
            mDut.Frequency_MHz = mInitialFreqMHz;
            mDut.ZeroAbusNode();
            // This latch and the ABUS read route the synthesizer's internal node to the ABUS
            // output, so the DMM reads the tuning voltage.
            mDut.WriteLatch("CPU: ABUS_OUT", 1);
            mDut.ReadAbus("SYNTH: ABUS_INT_OUTPUT", 1024, 20.0, 10.0);

            ((IInstrument)mDut).ClearErrorQueue();

            mDigitalMultiMeter.Preset();
            mDigitalMultiMeter.DmmMeasureMode = "DCV";
            // Two power-line cycles of integration per reading trade speed for line-noise
            // rejection, because every point takes four readings.
            mDigitalMultiMeter.PowerLineCycles = 2;

            // The list is written in place below. Its length sets the number of frequency points,
            // and an empty table gives no points and a failed result.
            mCalFile = GetCalArrayForReadWrite(mKvFile);
		}

		/// <summary>
		///		The Run method executes the run-time behavior of the measurement.
		/// </summary>
		/// <remarks>
		///		Optional arguments may be passed in to be processed by the measurement.
		///		
		///		If run fails, this method should throw an exception.
		///		
		///		In the event that the measurement was not completed or did not pass its 
		///		limits, this method should indicate this state by constructing a
		///		PrimaryOutcome object and return this value.
		/// </remarks>
		/// <param name="vars">TM Data Store entries passed in by the framework</param>
		/// <returns>A PrimaryOutcome indicating the success/failure/status of the measurement</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			if ((vars != null) && (vars.Length > 0))
			{
				throw new Exception("Unexpected arguments passed to run method for KV vs. Frequency Calibration");
			}

            // This always equals mCalFile.Count, with one progress step per table entry.
            int totalSteps = 0;
            for (int i = 0; i < mCalFile.Count; i++)
            {
                totalSteps++;
            }

            base.SetProgressBarTotalSteps(totalSteps);

            bool passed = PerformKVvsFrequencyUNYCal();

            // Update software status
            base.UpdateStatus(passed);

			return Status;
		}

		/// <summary>
		///		The Cleanup method return the system to a known safe state, and
		///		should place the test system in a state suitable for running a 
		///		completely different measurement - akin to a 'shutdown'.
		/// </summary>
		protected override void UserCleanup()
		{
            ((IInstrument)mDut).Reset();

            base.UserCleanup();
		}
		#endregion

        //  perform KV vs frequency cal
        public bool PerformKVvsFrequencyUNYCal()
        {
            int freq_Count = mCalFile.Count;

            double newFreqMHz;
            double kv = 0;
            double subKV = 0;
            double testSubKV = 0;
            double kvSum = 0;

            if (mDut.OptionPresent("UNY"))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Performing KV vs Frequency UNY cal");
            }
            else if (mDut.OptionPresent("HNY"))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Performing KV vs Frequency HNY cal");
            }

            for (int i = 0; i < freq_Count; i++)
            {
                IncrementProgress();
                PauseService.Check(this);

                kvSum = 0;
                // Points are 0.15625 MHz apart from 1000 MHz. For example, i = 2 gives 1000.3125
                // MHz.
                newFreqMHz = mInitialFreqMHz + (i * 0.15625);

                // Each point is measured twice, and the two sensitivities are averaged. The
                // frequency is restored at the end of each pass, so both passes use the same pair
                // of frequencies.
                for (int j = 0; j < 2; j++)
                {
                    mDut.Frequency_MHz = newFreqMHz;
                    double currVCO;
                    mDut.QueryDevice("DIAG:FRACN:FREQ?", out currVCO);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "DUT Freq= " + newFreqMHz + " VCO Freq= " + currVCO);

                    mDut.WriteLatch("SYNTH: PRETUNE_DAC", 0);
                    Thread.Sleep(mWaitTime);

                    //newFreqMHz = low CAL freq.  e.g 1000
                    kv = mDigitalMultiMeter.MeasureInput;
                    // A 3 mV offset is removed before the reading is scaled to tuning volts.
                    kv -= 0.003;     // offset of 3 mV
                    // This is a linear map from DMM volts to tuning volts. For example, a reading
                    // of 1.003 V gives (1.000 * 3.4921) + 0.0376 = 3.5297.
                    double kvLow = (kv * 3.4921) + 0.0376;   //linear interpolation, based on the values of [DCV, TuningVlt]
                    double csKVLow = MiscUtils.pround(kvLow, -5);

                    // The second frequency is one step above, or one step below once the point
                    // reaches 1015.625 MHz (1000 + 100 * 0.15625).
                    if (newFreqMHz < 1015.625)
                        newFreqMHz += 0.15625;
                    else
                        newFreqMHz -= 0.15625;

                    //newFreqMHz = high CAL freq. e.g 1015.625
                    mDut.Frequency_MHz = newFreqMHz;
                    mDut.WriteLatch("SYNTH: PRETUNE_DAC", 0);
                    System.Threading.Thread.Sleep(mWaitTime);
                    kv = mDigitalMultiMeter.MeasureInput;
                    kv -= 0.003;     // offset of 3 mV
                    double kvHigh = (kv * 3.4921) + 0.0376;   //linear interpolation, based on the values of [DCV, TuningVlt]
                    double csKVHigh = MiscUtils.pround(kvHigh, -5);

                    // Every point except the last takes the pair as (this point, next point). The
                    // last point takes it as (this point, previous point), so the differences are
                    // reversed to keep the same sign.
                    if (i < (freq_Count - 1))
                    {
                        // Sensitivity is 10 divided by the tuning-voltage change across one step.
                        // For example, a rise of 0.25 V gives 10 / 0.25 = 40. Equal readings give
                        // infinity.
                        testSubKV = 10 / (kvHigh - kvLow);
                        // The rounded difference is computed but does not feed the stored value.
                        subKV = csKVHigh - csKVLow;
                    }
                    else
                    {
                        testSubKV = 10 / (kvLow - kvHigh);
                        subKV = csKVLow - csKVHigh;
                    }

                    kvSum += testSubKV;

                    // This undoes the step taken above, so the second pass starts at the same
                    // frequency.
                    if (i < (freq_Count - 1))
                        newFreqMHz -= 0.15625;
                    else
                        newFreqMHz += 0.15625;

                }//End for j


                testSubKV = kvSum / 2;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "KV value returned: " + testSubKV);

                // The average of the two passes is written straight into the table held by
                // mCalFile.
                mCalFile[i] = testSubKV;

            }//End for i

            // Only the last point's value is checked. A pass requires it to lie strictly between
            // 32 and 44, so an infinite value or the initial 0 from an empty table fails.
            if (testSubKV > 32 && testSubKV < 44)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Last KV value returned as Datum: " + testSubKV);
                return true;
            }

            return false;//False will return a software fail and the cal not return a offset value to the reference file.

        }//End PerformKVvsFrequencyUNYCal

    }//End Class  
}//End Namespace
