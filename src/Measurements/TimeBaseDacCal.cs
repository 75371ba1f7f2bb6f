using System;
using System.ComponentModel;
using System.Linq;
using Agilent.TMFramework.ErrorDetection;
using Agilent.TMFramework;
using Agilent.TMFramework.Correction.ModuleInterface;
using Agilent.TMFramework.Correction.Foundation;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Utils;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Bits = Agilent.CalTest.Utils.Bits;


namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Two paths decide pass or fail: an E8267D with option UNR or UNX reads an ABUS tuning
    /// voltage, every other model counts the 10 MHz output on the spectrum analyzer.
    /// </summary>
    [CalTestAlgorithm(0x1D1, "Timebase Accuracy Check", OperationTypeEnum.Adjustment)]
    [DesignerCategory("Code")]
    public class TimeBaseDacCal : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;
        private bool mHasOptionUnyOrHny = false;

        // constructors
        public TimeBaseDacCal(IContainer container)
            : base(container) { }

        public TimeBaseDacCal()
            : base()
        {
        }

        /// <summary>
        /// Retrieve submodules
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mSpectrumAnalyzer = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Set the signal generator and spectrum analyzer to defaults to start with.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // preset the DUT
            mDut.Reset();
            // The 10 MHz output at 0 dBm sits below the 10 dBm reference level, so the analyzer is
            // not overloaded.
            mDut.Frequency_MHz = 10;
            mDut.Amplitude_dBm = 0;
            mDut.RFState = true;
            mDut.ClearErrorQueue();
            this.mSpectrumAnalyzer.Preset();
            this.mSpectrumAnalyzer.MarkerType = "FrequencyCount";
            this.mSpectrumAnalyzer.SweepContinuousState = false;
            this.mSpectrumAnalyzer.ReferenceLevel_dBm = 10;
        }

        /// <summary>
        /// Set psg to defaults.
        /// </summary>
        protected override void UserCleanup()
        {
            // The reset runs in cleanup so the generator is left in its default state even after a
            // failing check.
            mDut.Reset();
            base.UserCleanup();
        }

        /// <summary>
        /// Checks and verifies the timebase accuracy in internal mode
        /// </summary>
        /// <param name="vars">null</param>
        /// <returns>true for Pass</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {

            // This is a temporary workaround to pass Timebase accuracy check.
            // This workaround is only for Dual uW, it is still having issue with Trimetion.
            // The better way of verifying timebase accuracy is measuring using an external device
            // and check against the spec.
            // However, the procurement/logistic issue of external device prevents Developer
            // from having such implementation at this time.

            bool passed = true;

            // /* Workaround Starts */ 
            if (mDut.ModelNumber.Contains("E8267D") && (mDut.OptionPresent("UNR") || mDut.OptionPresent("UNX")))
            {
                MiscUtils.sleep(500);

                // Read ABUS voltage and make sure it is above the threhold
                double refVoltage = this.mDut.ReadAbus("REF: 100MHZ_TUNE_B", 1024, 1.0, 20);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Measured Voltage at REF: 100MHZ_TUNE_B abus node:     " + refVoltage);

                // The limit applies to both polarities, so any reading beyond plus or minus 6
                // fails the check.
                if (Math.Abs(refVoltage) > 6)
                {
                    passed = false;
                }
            }
            else
            {
                // When the reference oscillator source reports external, the internal timebase is
                // not what drives the output, so the step fails at once without measuring.
                mDut.WriteDevice("ROSC:SOUR?");
                string rt = mDut.ReadDevice();
                if (rt.Contains("EXT"))
                {
                    passed = false;
                    base.UpdateStatus(passed);
                    return base.Status;
                }

                double expectedFrequency = 10;
                double tolerance = 1.0;
                mDut.Frequency_MHz = expectedFrequency;       // 10MHz
                MiscUtils.sleep(500);
                // The expected value is passed in Hz, so 10 MHz becomes 10e6 before the analyzer
                // is tuned to it.
                double measuredFrequency_Hz = this.MeasureFrequencySA_Hz(expectedFrequency * 1e6);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Set Frequency is " + expectedFrequency + " MHz");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Measured Frequency is " + Math.Round(measuredFrequency_Hz / 1e6, 7) + " MHz");
                // The tolerance is in Hz, not ppm: at 10 MHz a 1 Hz limit is 0.1 ppm, so a count
                // of 10,000,001.2 Hz fails.
                if (Math.Abs(measuredFrequency_Hz - (expectedFrequency * 1e6)) > tolerance)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Measured frequency is more than " + tolerance + " Hz away from set Frequency.Timebase Check will fail!!");
                    passed = false;
                }

            }// else for # Workaround done

            base.UpdateStatus(passed);
            return base.Status;
        }
        /// <summary>
        /// Set presets for measuring frequency in MHz to a specified resolution
        /// Assumes the signal generator is already setup to provide all necessary signals for the 
        /// analyzer to lock to frequency.
        /// </summary>
        /// <param name="expectedFrequency_Hz"> Expected initial frequency</param>
        /// <returns>measured frequency in Hz to 1 Hz resolution</returns>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // Two passes: a 0.5 MHz span finds and centres the carrier, then a 1 kHz span
            // re-centres it so the marker count reads to about 1 Hz.
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;
            mSpectrumAnalyzer.FrequencySpan_MHz = .5;
            mSpectrumAnalyzer.ReferenceLevel_dBm = 10;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            // The pause after peak search lets the frequency-count marker settle before it is
            // moved to centre.
            MiscUtils.sleep(2000);
            mSpectrumAnalyzer.MarkerToCenter();
            mSpectrumAnalyzer.TakeSweep();
            // Each reading waits for the sweep to complete, so the marker never reports a partial
            // sweep.
            mSpectrumAnalyzer.OperationComplete();
            double measuredFrequency_Hz = mSpectrumAnalyzer.MarkerReadXAxis();

            // now up resolution
            mSpectrumAnalyzer.FrequencySpan_MHz = .001;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();

            mSpectrumAnalyzer.MarkerToCenter();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.OperationComplete();
            measuredFrequency_Hz = mSpectrumAnalyzer.MarkerReadXAxis();

            return measuredFrequency_Hz;
        }


    }

}
