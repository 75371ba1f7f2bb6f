/*
 * Calibrates the FM2 scale DAC code and stores it in entry 1 of the "ANALOG FM CONST" cal array.
 * UserAssemble resolves the function generator, spectrum analyzer and DMM, and wraps the generator
 * and DMM together. UserSetup fetches the cal array, then InitializeDutAndEte fixes the carrier
 * frequency, turns on internal FM1 and drives a DC level from the generator. UserRun measures a
 * target carrier frequency, measures the carrier at two scale DAC codes, solves the straight line
 * for the code that reaches the target, and writes that code. mSetFreq_MHz is set during setup and
 * centres every spectrum analyzer measurement, so setup must run before UserRun.
 */
using System;
using System.ComponentModel;
using AgInstReporting = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.SS;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(510, "FM1 FM2 Path Offset Cal")]
    [DesignerCategory("Code")]
    public class FM1FM2PathOffsetCal : PsgAdjustmentBase
    {
        //Variable Declarations
        const string mTestName = "FM1 FM2 Path Offset Cal";
        /// <summary>
        /// Entry 1 of this cal array receives the solved scale DAC code, and entry 3 of the same
        /// array is read as the FM2 offset DAC value during the run.
        /// </summary>
        const string mCalArrayName = "ANALOG FM CONST";
        /// <summary>
        /// Set in InitializeDutAndEte to 1000 MHz when option UNY or HNY is present, and to 525 MHz
        /// otherwise; every spectrum analyzer measurement is centred on it.
        /// </summary>
        double mSetFreq_MHz;

        [Resource(ResourceKind.MEASURING, "FuncGen")]
        IFunctionGenerator mFg;

        [Resource(ResourceKind.MEASURING, "SpecAn")]
        ISpectrumAnalyzer mSpectrumAnalyzer;

        [Resource(ResourceKind.MEASURING, "DMM")]
        IDigitalMultiMeter mDmm;

        /// <summary>
        /// Built in UserAssemble from mFg and mDmm once both are resolved; setup drives the DC
        /// level through this wrapper rather than through mFg directly.
        /// </summary>
        DmmCorrectedFunctionGenerator mFunctionGenerator;

        /// <summary>
        /// Fetched in UserSetup; PerformFM1FM2PathOffsetCal writes index 1, so the list needs at
        /// least two entries.
        /// </summary>
        List<double> mCalArray;
        bool mPassStatus;
        #region Constructors
        public FM1FM2PathOffsetCal(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public FM1FM2PathOffsetCal()
        {
            //empty
        }
        #endregion

        //Code to resolve Modules/Drivers
        #region Module Assemble
        protected override void UserAssemble()
        {
            base.UserAssemble();

            //service returns in 2 possible ways based on what type is passed
            mFg = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
            mDmm = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
        }
        #endregion Module Assemble

        protected override void UserSetup()
        {
            base.UserSetup();
            //all DUT code placed in InitializeDutAndEte() method
            //Setting variables
            mCalArray = GetCalArrayForReadWrite(mCalArrayName);

            InitializeDutAndEte();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Do any clean up work here
        }

        void InitializeDutAndEte()
        {
            bool B1PathOptionIsPresent = mDut.OptionPresent("UNY") || mDut.OptionPresent("HNY");

            /*************** Connect ETE to DUT *****************/
            mDut.PowerOnPreset();

            // Set the RF source amplitude
            mDut.Amplitude_dBm = 0.0;

            // Determine frequency to use
            if (B1PathOptionIsPresent)
            {
                mSetFreq_MHz = 1000.0;
            }
            else
            {
                mSetFreq_MHz = 525.0;
            }

            // Setting up Hardware
            mDut.Frequency_MHz = mSetFreq_MHz;


            // Turn FM1 on, and use internal source
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.FM1, PsgAnalogModulationSourceEnum.INTERNAL); // Turn on FM1, source is internal
            mDut.FmDeviation_kHz = 100.0;

            mDut.ExtInCoupling = "DC"; //Set for 02 instrument

            mDut.RFState = true;

            if (B1PathOptionIsPresent)
            {
                // The latch written here depends on the same option check that chose the
                // frequency, so the two branches stay paired with the 1000 MHz and 525 MHz
                // settings.
                mDut.WriteLatch("SYNTH: PRESTO_36", 0x46); //Set offset to be -2 kHz 
            }
            else
            {
                mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 0xFFF);   // find slope under one condition
            }
            mDut.ClearErrorQueue();

            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "DC";
            double voltageApplied;
            // Requests 1.0 from the DMM-corrected generator with 0.0002 as the second argument;
            // the value returned in voltageApplied is not used afterwards.
            mFunctionGenerator.ResolveVoltage(1.0, 0.0002, out voltageApplied);

            // Reset spec analyzer
            mSpectrumAnalyzer.Preset();
            // Single-sweep mode means each TakeSweep in MeasureFrequencySA_Hz starts one fresh
            // sweep before the marker is read.
            mSpectrumAnalyzer.SweepContinuousState = false;
        }

        #region Module Run
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // do the job, collect, store, set PASS or FAIL, store codes
            mPassStatus = PerformFM1FM2PathOffsetCal();

            UpdateStatus(mPassStatus);
            return Status;
        }
        #endregion

        private bool PerformFM1FM2PathOffsetCal()
        {
            bool passStatus = true;

            // First measurement: mux1 is set to 0, mux2 to 7, and the offset DACs take entry 3 of
            // the path 1 offset cal and of the FM const cal. The carrier is read after 500 ms, and
            // that reading becomes the target the scale DAC must reproduce.
            mDut.WriteLatch("AMG: FM_MUX1", 0);
            mDut.WriteLatch("AMG: EXT1_COUPLING_SEL", 0);
            mDut.WriteLatch("AMG: FM_MUX2", 7);
            mDut.WriteLatch("AMG: FM1_OFFSET_DAC", mDut.ReadCal("ANALOG FM MOD PATH 1 OFFSET", 3));
            mDut.WriteLatch("AMG: FM2_OFFSET_DAC", mDut.ReadCal(mCalArrayName, 3));
            AgInstReporting.MiscUtils.sleep(500);
            double nyquistExpectedFreq = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Target Frequency(Hz):   " + nyquistExpectedFreq);

            // The mux selections swap (mux1 7, mux2 0) and the FM1 offset DAC takes entry 3 of the
            // path 2 offset cal. The scale DAC is then stepped to 2048 and to 4095 to give two
            // points of a line.
            mDut.WriteLatch("AMG: FM_MUX1", 7);
            mDut.WriteLatch("AMG: FM_MUX2", 0);
            mDut.WriteLatch("AMG: FM1_OFFSET_DAC", mDut.ReadCal("ANALOG FM MOD PATH 2 OFFSET", 3));
            mDut.WriteLatch("AMG: FM2_SCALE_DAC", 2048);

            AgInstReporting.MiscUtils.sleep(500);
            double measuredFreq0 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);

            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Y1:        " + measuredFreq0);

            mDut.WriteLatch("AMG: FM2_SCALE_DAC", 4095);
            AgInstReporting.MiscUtils.sleep(500);
            double measuredFreq1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);

            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Y2:        " + measuredFreq1);

            // Slope is the change per DAC code over the 2047 codes between the two points, and
            // offset is the line's intercept at code 0. Example: Y1 = 525,000,100 Hz and Y2 =
            // 525,002,147 Hz give a slope of 1 Hz per code and an offset of 524,998,052 Hz. A
            // target of 525,001,000 Hz then solves to code 2948.
            double slope = (measuredFreq1 - measuredFreq0) / 2047.0;
            double offset = measuredFreq0 - slope * 2048.0;

            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "M:      " + slope + "       B:      " + offset);

            // Solves the line for the target frequency. A slope of zero, which happens when both
            // readings are equal, gives an infinite or NaN code; that code, like any outside
            // 0..4095, fails the cal and is not written.
            double dacCode = Math.Round((nyquistExpectedFreq - offset) / slope);
            if (double.IsNaN(dacCode) || double.IsInfinity(dacCode) || dacCode < 0 || dacCode > 4095)
            {
                AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "FM2 Scale DAC out of range:     " + dacCode);
                return false;
            }
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "FM2 Scale DAC:     " + dacCode);
            // The solved code is written and the carrier measured once more. That result is only
            // logged and never compared with the target, so the cal passes whenever the code is
            // within 0..4095.
            mDut.WriteLatch("AMG: FM2_SCALE_DAC", dacCode);
            AgInstReporting.MiscUtils.sleep(500);
            double measuredFreq2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "Result:     " + measuredFreq2);

            // Only entry 1 of the cal array changes here. passStatus is never set false, so
            // reaching this point always returns true.
            mCalArray[1] = dacCode;
            return passStatus;
        }

        /// <summary>
        /// Two-stage peak search: a 1 MHz span around the expected frequency finds the peak and
        /// re-centres on it, then a 5 kHz span refines it, and the marker's x-axis reading is
        /// returned. Each call starts from the nominal frequency, not the previous reading, so a
        /// carrier moved more than 0.5 MHz away falls outside the first span.
        /// </summary>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            mSpectrumAnalyzer.FrequencySpan_MHz = 1.0;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            return mSpectrumAnalyzer.MarkerReadXAxis();
        }

        /// <summary>
        /// Measures the carrier with the in-band offset DAC at 0 and at 4095 and returns the change
        /// per code over 4095 codes. Offset here is the code-0 reading minus the set frequency, an
        /// error from nominal rather than the line intercept used in PerformFM1FM2PathOffsetCal.
        /// </summary>
        void findInBandOffsetDacSlopeAndOffset(out double slope, out double offset)
        {
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 0);
            AgInstReporting.MiscUtils.sleep(500);
            double y1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "   Y1: " + y1 + " Hz");
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 4095);
            AgInstReporting.MiscUtils.sleep(500);
            double y2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            AgInstReporting.LoggingUtils.WriteTextBasedOnVerbosity(AgInstReporting.LogVerbosityEnum.NORMAL, "   Y2: " + y2 + " Hz");

            slope = (y2 - y1) / 4095.0;
            offset = y1 - (mSetFreq_MHz * 1e6);
        }
    }
}
