/*
 * Calibrates an FM offset DAC so that the analog bus node SYNTH: FM_ABUS reads near zero, then
 * records the correction in the ANALOG FM CONST cal array. The framework call order matters:
 * UserAssemble obtains the spectrum analyzer, UserSetup loads the writable cal array and presets
 * the DUT and analyzer, and UserRun performs the calibration. The calibration reads the node at
 * the stored path 1 DAC value and at 255, and fits a straight line through the two points. It then
 * solves for the code where the line crosses zero and clamps it to 0..255. The difference between
 * that code and the stored value goes to element 2 of the array and must lie within ±20 for a
 * pass. Two helpers measure the carrier on the analyzer and fit a frequency-versus-code line for
 * the in-band offset DAC.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System;
using Agilent.TMFramework;
using Agilent.TMFramework.DataAccess.DAOs;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.PsgUtils.Ext;
using Agilent.CalTest.Common.CalTestException;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Performs the FM inverting amplifier offset calibration
    /// </summary>
	[DesignerCategory("Code"), CalTestAlgorithm(485, "FM Inverting Amp Offset Cal (UNX)", OperationTypeEnum.Calibration)]
    public class FMInvertingAmpOffsetCal : PsgAdjustmentBase
    {
        private const string mTestName = "FM In Band DAC Offset Cal";
        private const string mCalArrayName = "ANALOG FM CONST";
        private const string mAbusNodeName = "SYNTH: FM_ABUS";

        private double mSetFreq_MHz;
        [ResourceAttribute(ResourceKind.Measurement, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;
        /// <summary>
        /// Writable ANALOG FM CONST cal array loaded in UserSetup; PerformFMInvertingAmpOffsetCal
        /// stores its result in element 2.
        /// </summary>
        private List<double> mCalArray;
        private bool mPassStatus;
                
        #region Constructors
        public FMInvertingAmpOffsetCal(System.ComponentModel.IContainer container) : base(container)
        {
        }
        public FMInvertingAmpOffsetCal()
        {
        }
        #endregion
        #region User overrides
        /// <summary>
        /// Assemble the Sub modules for spectrum analyzer.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The analyzer must be obtained here because UserSetup presets it in
            // InitializeDutAndEte.
            mSpectrumAnalyzer = (ISpectrumAnalyzer)(SubmoduleService.GetSubmodule((object)this, "SpecAn", typeof(ISpectrumAnalyzer), true));
        }

        /// <summary>
        /// Sets up the nodes to their default state.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            mCalArray = GetCalArrayForReadWrite(mCalArrayName);
            InitializeDutAndEte();
        }

        /// <summary>
        /// Allows to reset and close down the instruments that have been
        /// used in this test.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion
        #region Private methods

        private void InitializeDutAndEte()
        {
            #region DUT_SETUP
            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0.0;
            // Kept in a field because findInBandOffsetDacSlopeAndOffset uses it as the reference
            // carrier for its frequency measurements.
            mSetFreq_MHz = 525.0;
            mDut.Frequency_MHz = mSetFreq_MHz;
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Main, PsgAnalogModulationSourceEnum.Ext1);
            mDut.FmDeviation_kHz = 100;
            mDut.ExtInCoupling = "DC";
            mDut.RFState = true;
          
            // ZeroAbusNode, all the pins of the switch have some leakage current when they are open. 
            // This allows those leakage currents to shunt themselves via the pins in the switch, 
            // and not via the loads elsewhere on the pin, e.g. opamps.           
            mDut.ZeroAbusNode(); 

            // setting the switches
            mDut.WriteLatch("AMG: FM_MUX1", 7);
            mDut.WriteLatch("AMG: FM_MUX2", 7);
          
            mDut.ClearErrorQueue();
            #endregion DUT_SETUP

            #region EXT1 Coupling path DC coupled
            mDut.WriteLatch("AMG: EXT1_COUPLING_SEL", 1.0);
            #endregion EXT1 Coupling path DC coupled

            #region SA_setup
            mSpectrumAnalyzer.Preset();
            // Single-sweep mode, so each TakeSweep in MeasureFrequencySA_Hz produces one fresh
            // trace before the marker is read.
            mSpectrumAnalyzer.SweepContinuousState = false;
            #endregion SA_setup
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // The result is kept in mPassStatus and passed to UpdateStatus, which sets the Status
            // returned to the framework.
            mPassStatus = PerformFMInvertingAmpOffsetCal();
            UpdateStatus(mPassStatus);
            return Status;
        }

        private bool PerformFMInvertingAmpOffsetCal()
        {
            bool isCalDone = true;
            // This stored path 1 value is both the first point of the line fit and the reference
            // that finalOffset is measured from.
            double FMOffsetDac1 = mDut.ReadCal("ANALOG FM MOD PATH 1 OFFSET", 6);
            double FMOffsetDac2 = mDut.ReadCal(mCalArrayName, 3);

            mDut.WriteLatch("AMG: FM1_OFFSET_DAC", FMOffsetDac1);
            mDut.WriteLatch("AMG: FM2_OFFSET_DAC", FMOffsetDac2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Value for FM OFFSET DAC 1 is " + FMOffsetDac1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Value for FM OFFSET DAC 2 is " + FMOffsetDac2);

            //enabling the FM2_SCALE_DAC, made it 0
            mDut.WriteLatch("AMG: FM2_SCALE_DAC", 0.0);
            MiscUtils.sleep(500);

            double Y1 = mDut.ReadAbus(mAbusNodeName, 2048, 1, 200);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "     Y1: " + Y1);

            // Set Dac to Max
            mDut.WriteLatch("AMG: FM1_OFFSET_DAC", 255.0);
            MiscUtils.sleep(500);

            double Y2 = mDut.ReadAbus(mAbusNodeName, 2048, 1, 200);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "     Y2: " + Y2);

            // Two-point fit of the reading against the DAC code. Example: Y1 = 0.1 at code 100 and
            // Y2 = -1.45 at code 255 give a slope of 1.55 / -155 = -0.01 and an intercept of 0.1 +
            // 1.0 = 1.1.
            double slopeCoarse = (Y1 - Y2) / (FMOffsetDac1 - 255.0);
            double offsetCoarse = Y1 - slopeCoarse * FMOffsetDac1;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "     M: " + Math.Round(slopeCoarse,3) +"    B: "+Math.Round(offsetCoarse,3));

            // Zero crossing of the fitted line, truncated toward zero by the cast; with the
            // example above, -1.1 / -0.01 = 110.
            int Dac = (int)(-offsetCoarse / slopeCoarse);
            // Clamp to the 8-bit latch range, so a computed -3 becomes 0 and 300 becomes 255.
            Dac = Math.Min(255, Dac);
            Dac = Math.Max(0, Dac);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "     Offset Dac Value: " + Dac);
            mDut.WriteLatch("AMG: FM1_OFFSET_DAC", (double)Dac);
            // This reading is only logged; pass or fail depends solely on finalOffset.
            double myZeroScore = mDut.ReadAbus(mAbusNodeName, 2048, 1, 200);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "     Result: " + myZeroScore);
            double finalOffset = Dac - FMOffsetDac1; // this is added to FM2_OFFSET_DAC in NAND flash array
            mCalArray[2] = finalOffset;

            // The pass band is -20..20 inclusive; the example gives 110 - 100 = 10, which passes.
            // The array element is written before this check, so a failing value is still stored.
            if (finalOffset < -20 || finalOffset > 20)
            {
                isCalDone = false;
            }

            return isCalDone;
        }

        /// <summary>
        /// Measures the frequency of the source with the spectrum analyzer and returns the value in Hz.
        /// </summary>
        /// <param name="expectedFrequency_Hz">Expected frequency of the source in Hz.</param>
        /// <returns>The measured frequency in Hz.</returns>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // Coarse pass over a 1 MHz span around the expected frequency. The peak marker is then
            // moved to center, so the 5 kHz second sweep is centred on the actual carrier.
            mSpectrumAnalyzer.FrequencySpan_MHz = 1.0;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();

            // Redo it on narrower trace
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();

            return mSpectrumAnalyzer.MarkerReadXAxis();
        }

        /// <summary>
        /// Fits frequency against the full 0..4095 code range of the in-band offset DAC. Example:
        /// 525,000,120 Hz at code 0 and 525,004,215 Hz at code 4095 give a slope of 1 Hz per code
        /// and an offset of 120 Hz relative to the 525 MHz setting.
        /// </summary>
        private void findInBandOffsetDacSlopeAndOffset(out double slope, out double offset)
        {
            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 0);
            MiscUtils.sleep(500);
            double X1 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1.0e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"   Y1: " + X1 + " Hz");

            mDut.WriteLatch("SYNTH: FM_IN_BAND_OFFSET_DAC", 4095);
            MiscUtils.sleep(500);
            double X2 = MeasureFrequencySA_Hz(mSetFreq_MHz * 1.0e6);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"   Y2: " + X2 + " Hz");

            slope = (X2 - X1) / 4095.0;
            offset = X1 - (mSetFreq_MHz * 1.0e6);
        }
        #endregion


    }
}
