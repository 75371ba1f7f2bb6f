/*
 * Runs the DUT's built-in DC FM cal, reads back the cal array it produces, then checks DC FM
 * accuracy with external equipment. UserAssemble binds the function generator, spectrum analyzer
 * and DMM. UserSetup loads the cal array and puts the DUT into DC-coupled external FM with the
 * generator at 0 V. UserRun runs the cal and then the verify. The verify applies a DC voltage to
 * the external FM input, measures the carrier with FM off and on, and logs the deviation error in
 * percent. The cal array field is loaded in setup, replaced with the DUT's values after the cal,
 * and written back during the verify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommonUserControls;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(525, "DC FM Cal (UNX)", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class DCFMCal : PsgAdjustmentBase
    {
        private const string mCalArrayName = "ANALOG FM DCFM CAL";

        [Resource(ResourceKind.Instrument, "FuncGen", true)]
        private IFunctionGenerator mFg;
        [Resource(ResourceKind.Instrument, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;
        [Resource(ResourceKind.Instrument, "DMM", true)]
        private IDigitalMultiMeter mDmm;

        /// <summary>
        /// Wraps the function generator together with the DMM. It is created in UserAssemble, and
        /// every generator setting in this class goes through it.
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;
        private List<Double> mCalArray;

        private bool mPassStatus;
        /// <summary>
        /// Carrier frequency in MHz, used in setup and by every frequency measurement.
        /// </summary>
        private double mSetFreq_MHz = 1000;

        public DCFMCal(IContainer container) : base(container) { }
        public DCFMCal() : base() { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mFg = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
            mDmm = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);

            // Set DmmCorrectedFunctionGenerator 
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            mCalArray = this.GetCalArrayForReadWrite(mCalArrayName);
            InitializeDutAndEte();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        private void InitializeDutAndEte()
        {
            // The generator is held at 0 V DC around enabling the DUT's DC-coupled external FM
            // input, so the carrier is not pushed off frequency during setup.
            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "DC";
            mFunctionGenerator.WaveformAmplitude_Vrms = 0.0;

            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0.0;
            mDut.Frequency_MHz = mSetFreq_MHz;
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.LoPath, PsgAnalogModulationSourceEnum.External1);
            mDut.FmDeviation_kHz = 1000;
            mDut.ExtInCoupling = "DC";
            mDut.RFState = true;
            mDut.ClearErrorQueue();

            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "DC";
            mFunctionGenerator.DcOffset_Volts = 0.0;

            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.SweepContinuousState = false;
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // The non-short-circuit & still runs the verify when the cal returns false. The pass
            // status is true only if both return true.
            mPassStatus = PerformDCFMCal() & PerformDCFMVerify();
            UpdateStatus(mPassStatus);
            return Status;
        }

        private bool PerformDCFMCal()
        {
            bool passStatus = true;
            // Starts the DUT's internal DC FM cal and waits for completion. The array it produced
            // is then read back, replacing the one loaded in UserSetup.
            mDut.WriteDevice("CAL:DCFM");
            mDut.OperationComplete();
            mCalArray = mDut.GetCalArray(mCalArrayName);
            for (int i = 0; i < mCalArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "Cal element " + i + " : " + mCalArray[i]);
            }

            return passStatus;
        }

        private bool PerformDCFMVerify()
        {
            mDut.Reset();
            
            // Set up function generator
            double withDmm;
            // Requests 1.0 V DC with a 0.0002 tolerance from the DMM-corrected generator. withDmm
            // receives the value that later scales the measured deviation.
            mFunctionGenerator.ResolveVoltage(1.0, 0.0002, out withDmm);

            mDut.OperationComplete();
            // The array read back in PerformDCFMCal is written after the DUT reset, so the
            // measurements below run with those values.
            mDut.WriteCalArray(mCalArrayName, mCalArray);
            mDut.Amplitude_dBm = 0;
            mDut.Frequency_MHz = mSetFreq_MHz;
            mDut.RFState = true;

            // Measure frequency with FM off first.
            double withoutFm = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "Frequency with FM off = " + withoutFm + " Hz");

            // Measure frequency with FM on.
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.LoPath, PsgAnalogModulationSourceEnum.External1);
            mDut.FmDeviation_kHz = 1000;

            // With 1000 kHz deviation and about 1 V DC applied, the carrier is expected about 1
            // MHz higher, so the search is centred at 1001 MHz.
            double withFm = MeasureFrequencySA_Hz((mSetFreq_MHz + 1) * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "Frequency with FM Dev at 1 MHz = " + withFm + " Hz");

            // Calculate percent error.
            double actualDeviation = (withFm - withoutFm);
            // Percent error against the 1 MHz nominal, after dividing the measured shift by
            // withDmm. For example, a shift of 1,002,000 Hz with withDmm of 1.0 gives 100 * 2000 /
            // 1e6 = 0.2.
            double error = 100 * (actualDeviation / withDmm - 1e6) / 1e6;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "Percent Error = " + error);

            return true;
        }

        /// <summary>
        /// Two-stage peak search. A 5 MHz span around the expected frequency finds the carrier and
        /// recentres on it, then a 5 kHz span relocates the peak. The marker X reading is returned,
        /// and callers treat it as Hz.
        /// </summary>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // Move span above expected frequency
            mSpectrumAnalyzer.FrequencySpan_MHz = 5;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;
            mSpectrumAnalyzer.TakeSweep();

            // Find peak and adjust center frequency
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();

            // narrow the span
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
            mSpectrumAnalyzer.TakeSweep();

            // Find peak and adjust
            mSpectrumAnalyzer.MarkerToPeak();
            return mSpectrumAnalyzer.MarkerReadXAxis();
        }

        /// <summary>
        /// Measures the carrier with the in-band offset DAC at 0 and then at 4095, waiting 500 ms
        /// after each write. slope is Hz per code and offset is the error at code 0. For example,
        /// y1 = 1,000,000,200 and y2 = 1,000,004,295 give a slope of 1 and an offset of 200.
        /// </summary>
        private void findInBandOffsetDacSlopeAndOffset(out double slope, out double offset)
        {
            // With the DAC at 0, what is the frequency error?
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 0);
            MiscUtils.sleep(500);

            double y1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "   Y1: " + y1 + " Hz");

            // With the DAC at 4095, what is the frequency error?
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 4095);
            MiscUtils.sleep(500);

            double y2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "   Y2: " + y2 + " Hz");

            slope = (y2 - y1) / 4095;
            offset = (y1 - mSetFreq_MHz * 1e6);
        }
    }
}
