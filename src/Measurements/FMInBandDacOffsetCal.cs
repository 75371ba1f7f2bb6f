/*
 * Finds the FM in-band offset DAC code at which the measured carrier frequency is the same for
 * both FM in-band DAC settings, 0 and 299. Setup fetches the writable cal array and configures the
 * source and the spectrum analyzer, so it must run before UserRun. For each FM in-band DAC
 * setting, the run measures the carrier at offset DAC codes 0 and 4095 and fits a line through the
 * two points. The code where the two lines cross becomes the cal value. A value within 0 to 4095
 * is latched into the device and stored in the cal array; any other value fails the run.
 */
using System.Collections.Generic;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Standalone;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    //////////////////////////////////////////////////////////////////////
    //
    // FMInBandDacOffsetCal
    //
    //////////////////////////////////////////////////////////////////////           
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(480, "FM In Band DAC Offset Cal")]
    public class FMInBandDacOffsetCal : PsgAdjustmentBase
    {
        const string mTestName = "FM In Band DAC Offset Cal";
        const string mCalArrayName = "ANALOG FM SENS MULT";

        /// <summary>
        /// Carrier frequency in MHz, set to 525 during initialization and used as the expected
        /// frequency for every spectrum analyzer measurement.
        /// </summary>
        private double mSetFreq_MHz;

        [Resource(ResourceKind.Device, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer = null;  

        /// <summary>
        /// Cal array returned by the base class for read/write; the result is stored at index 6.
        /// </summary>
        private List<double> mCalArray = null;

        private bool mPassStatus;





        #region Constructors
        public FMInBandDacOffsetCal(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public FMInBandDacOffsetCal()
        {
        }
        #endregion

        #region UserAssemble
        /// <summary>
        /// Performs initial user assembly
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            mSpectrumAnalyzer = (ISpectrumAnalyzer)base.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
        }
        #endregion

        #region UserSetup
        /// <summary>
        /// Performs the setup for this module
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            
              // Fetched before InitializeDutAndEte so the array exists before UserRun writes into
              // it.
              mCalArray = base.GetCalArrayForReadWrite(mCalArrayName);
              
            InitializeDutAndEte();
        }
        #endregion

        #region UserCleanup
        /// <summary>
        /// Performs the cleanup for this module.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion

        private void InitializeDutAndEte()
        {
            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0;
            mSetFreq_MHz = 525;

            mDut.Frequency_MHz = mSetFreq_MHz;

            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Front, PsgAnalogModulationSourceEnum.Intern2);
            mDut.FmDeviation_kHz = 100.0;
            mDut.ExtInCoupling = "DC";
            mDut.RFState = true;
            mDut.ClearErrorQueue();

            mSpectrumAnalyzer.Preset();
            // Single-sweep mode, so each TakeSweep call in MeasureFrequencySA_Hz produces exactly
            // one fresh sweep.
            mSpectrumAnalyzer.SweepContinuousState = false;

        }

        #region UserRun
        /// <summary>
        /// Execute user code
        /// </summary>
        /// <param name="vars">Optional variables passed in by user in XML property</param>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            mPassStatus = PerformFMInBandDacOffsetCal();

             UpdateStatus(mPassStatus);
            
             return Status;
        }


        private bool PerformFMInBandDacOffsetCal()
        {
            bool status = true;

            mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 0.0);

            double slope1, offset1;

            // First line: frequency versus offset DAC code while the FM in-band DAC is 0.
            findInBandOffsetDacSlopeAndOffset(out slope1, out offset1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   M1: " + slope1 );
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   B1: " + offset1);

            // Second line: the same fit, repeated with the FM in-band DAC at 299.
            mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 299);

            double slope2, offset2;

            findInBandOffsetDacSlopeAndOffset(out slope2, out offset2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   M2: " + slope2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   B2: " + offset2);

            // Solves slope1*x + offset1 = slope2*x + offset2 for x. For example, slope1=2,
            // offset1=-1000, slope2=1.5 and offset2=-500 give x = 500/0.5 = 1000, where both lines
            // read 1000 Hz.
            double dacValue = (offset2 - offset1) / (slope1 - slope2);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Cal Value = " + dacValue);

            // The offset DAC only accepts codes 0 to 4095, the same endpoints the slope fits used.
            if (dacValue < 0 || dacValue > 4095)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, "The value calculated for SYNTH: FM IN-BAND OFFSET DAC is outside of DAC range.  The value is " + dacValue);
                status = false;
                return status;
            }
            else
            {
                mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", dacValue);

                // Wait 500 ms for the synthesizer to settle after the latch write before
                // measuring.
                MiscUtils.sleep(500);

                // The FM in-band DAC is still 299 from the second fit, so this reading belongs to
                // that setting.
                double newFreq_Hz = MeasureFrequencySA_Hz(mSetFreq_MHz*1e6);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "At SYNTH: FM_IN_BAND_DAC set to 299, Meas freq = " + newFreq_Hz);


                // Switching back to 0 lets the log show the remaining frequency shift between the
                // two DAC settings with the new offset applied; this check does not affect pass or
                // fail.
                mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 0.0);

                MiscUtils.sleep(500);

                double setFreq_Hz = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "At SYNTH: FM_IN_BAND_DAC set to 0, Meas freq = " + setFreq_Hz);


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Delta Freq = " + (setFreq_Hz - newFreq_Hz));

                mCalArray[6] = dacValue;

                return status;
            }

        }

        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // A coarse 1 MHz sweep finds the peak; centering on it lets the narrow sweep below
            // still contain the carrier.
            mSpectrumAnalyzer.FrequencySpan_MHz = 1.0;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();

            // The 5 kHz span gives finer frequency resolution for the final marker reading.
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
            mSpectrumAnalyzer.TakeSweep();

            mSpectrumAnalyzer.MarkerToPeak();

            // Read as Hz by callers, which compare it with set frequencies multiplied by 1e6.
            return mSpectrumAnalyzer.MarkerReadXAxis();

        }

        private void findInBandOffsetDacSlopeAndOffset(out double slope, out double offset)
        {
            // Measures the carrier at both ends of the offset DAC range, waiting 500 ms after each
            // write.
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 0);
            MiscUtils.sleep(500);
            double y1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Y1: " + y1 + " Hz");

            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 4095);
            MiscUtils.sleep(500);
            double y2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   Y2: " + y2 + " Hz" );

            // Hz per DAC count. For example, y1 = 525,000,200 Hz and y2 = 525,004,295 Hz give
            // 4095/4095 = 1 Hz per count.
            slope = (y2 - y1) / 4095.0;
            // Intercept at code 0, relative to the set frequency; in the example above it is 200
            // Hz.
            offset = (y1 - (mSetFreq_MHz * 1e6));
        }

        #endregion


    }
}
