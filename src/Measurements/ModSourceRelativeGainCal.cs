using System.Collections.Generic;
using Agilent.CalTest.Common.CalData;
using Agilent.CalTest.Common.CalData.Interface;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Interfaces;
using Agilent.CalTest.ModuleCommon.SubmoduleServices;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Reflection;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.TMFramework.DataModel.PersistenceCore;

using System;
using System.ComponentModel;


namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// This class performs relative gain calibration of the FM path of the Modulation Source
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(515, "Modulation Source Relative Gain Cal")]
    public class ModSourceRelativeGainCal : PsgAdjustmentBase
    {
        # region Data Members

        private const string mTestName = "Mod Source Relative Gain Cal";

        /// <summary>
        /// The name of the PSG calibration array ("Analog FM Mod Path 1 Gain")
        /// </summary>
        private const string mCalArrayName = "ANALOG FM MOD PATH 1 GAIN";

        /// <summary>
        /// The default tolerance (in volts)
        /// </summary>
        private const double mTolerance_Volts = 0.0002;

        /// <summary>
        /// A Spectrum Analyzer
        /// </summary>		
        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        /// <summary>
        /// A Function Generator
        /// </summary>
        [Resource(ResourceKind.Submodule, "FuncGen", true)]
        private IFunctionGenerator mFg;

        /// <summary>
        /// A Digital Multimeter
        /// </summary>
        [Resource(ResourceKind.Submodule, "DMM", true)]
        private IDigitalMultiMeter mDmm;

        /// <summary>
        /// A function generator whose output is corrected based on a quick check of the DMM's readings
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;

        /// <summary>
        /// The FM path array.
        /// </summary>
        private List<double> mFmModPath1GainArray;
        #endregion

        # region Constructors
       
        /// <summary>
        /// Initializes a new instance of the <see cref="ModSourceRelativeGainCal"/> class. The container parameter is used for the integration and testing of the component. It is required to support the serialization functionality necessary for the testing.
        /// </summary>
        /// <param name="container">Container with which to associate the instance being created.</param>
        public ModSourceRelativeGainCal(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModSourceRelativeGainCal"/> class.
        /// </summary>
        public ModSourceRelativeGainCal()
            : base()
        {
        }
        #endregion

        #region CalTest Methods

        /// <summary>
        /// Called to assemble user, for each run.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            //find submodule
            mFg = (IFunctionGenerator)this.SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mDmm = (IDigitalMultiMeter)this.SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
            mSpectrumAnalyzer = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true); 
        }


        /// <summary>
        /// Called to setup user, for each run.
        /// </summary>
        protected override void UserSetup()
        {
            double shevDataValue;
            base.UserSetup();

            // The corrected generator wraps the raw function generator and the DMM. It must exist
            // before cleanup, which resets it.
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
            mFunctionGenerator.WaveformType = "DC";

            //do a device preset and configure the analyzer
            mSpectrumAnalyzer.Reset();
            mSpectrumAnalyzer.SweepContinuousState = false;

            //Write the cal array as described in the Service Manual, pgs. 11,12, Step 3 
            mFmModPath1GainArray = GetCalArrayForReadWrite(mCalArrayName);
            //from PSG #US38490113 for H55 and H41 setup
            mFmModPath1GainArray[0] = 0.82;
            mFmModPath1GainArray[1] = 0.82;
            mFmModPath1GainArray[2] = 0.76;
            mFmModPath1GainArray[3] = 0.76;
            mFmModPath1GainArray[4] = 0.75;
            mDut.WriteCalArray(mCalArrayName, mFmModPath1GainArray);
          
            // The preset comes after the array write and before the carrier and modulation setup
            // below.
            mDut.PowerOnPreset();
            //configure the PSG for a carrier frequency
            mDut.Amplitude_dBm = 0;
            mDut.Frequency_MHz = 1000;
            mDut.RFState = true;

            //take the PSG out of EFC, and set the cutoff
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Path1, PsgAnalogModulationSourceEnum.ExternalFmInput2);
            mDut.ExtInCoupling = "DC";
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Path1, PsgAnalogModulationSourceEnum.ExternalFmInput1);
            mDut.ExtInCoupling = "DC";
            mDut.FmDeviation_kHz = 117.1875;

            mDut.WriteLatch("CPU: ABUS_OUT", 1);
            mDut.WriteLatch("SYNTH: H_FM_INV", 1);

            // The IF sample rate is read first because the fractional-N frequency below is 750 MHz
            // plus this value.
            mDut.QueryDevice("DIAG:SAMP:IF?", out shevDataValue);   // need sample rate value for next step
            mDut.WriteDevice("DIAG:FRACN:FREQ " + (750E6 + shevDataValue));

            mDut.WriteLatch("SMP: FM_MODE_A_B", 1);
            mDut.WriteLatch("SYNTH: MOD_DEVIATION_REG", 4);
            mDut.WriteLatch("SYNTH: FM_IN_BAND_DAC", 4095);
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// Called to clean up user, for each run.
        /// </summary>
        protected override void UserCleanup()
        {
            // Leave instruments in a safe state
            mDut.Reset();
            
            // Cleanup calls this directly. If setup failed before the corrected generator was
            // created, this reference is still null.
            if (mFunctionGenerator != null)
                mFunctionGenerator.Reset();

            base.UserCleanup();
        }

        /// <summary>
        /// Called to process one run for a device.
        /// </summary>
        /// <param name="vars">Derived from ModuleCommon.CalTestAlgorithm attribute.</param>
        /// <returns>An enum indicating the outcome.</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool ok = true;

            List<object[]> testsToRun = new List<object[]>();

            // When vars is given, only that one test runs. Element 1 must be a source string
            // containing INT or EXT, or nothing runs.
            if (vars != null)
            {
                //run the test provided
                testsToRun.Add(vars);
            }
            else
            {
                //no variables were passed in.  use standard tests
                //if no variables have been passed in (null), then run them all!
                testsToRun.Add(new object[] { "MOD PATH GAIN CAL", "INT 1" });
                testsToRun.Add(new object[] { "MOD PATH GAIN CAL", "INT 2" });
                testsToRun.Add(new object[] { "MOD PATH GAIN CAL", "EXT 1" });
                testsToRun.Add(new object[] { "MOD PATH GAIN CAL", "EXT 2" });
            }
           
            //perform the test(s) specified
            foreach (object[] testToRun in testsToRun)
            {
                string testName = Convert.ToString(testToRun[0]);
                string testSource = Convert.ToString(testToRun[1]);

                //perform the appropriate test based on the parameters passed in
                if (ok && testSource.Contains("INT"))
                {
                    ok = PerformInternalModSourceGainCal(testSource) && ok;
                }
                else if (ok && testSource.Contains("EXT"))
                {
                    ok = PerformExternalModSourceGainCal(testSource) && ok;
                }
            }

            UpdateStatus(ok);
            return Status;
        }

        /// <summary>
        /// sets up and performs the internal mod source gain cal
        /// </summary>
        /// <param name="source">either INT 1 or INT 2</param>
        /// <returns>whether or not the cal passed</returns>
        private bool PerformInternalModSourceGainCal(string source)
        {
            int offset;
            double result;           // Result in hex FM correction factor
            int diagSource;

            // Any source other than INT 1 or INT 2 falls through to slot 0 and diagnostic source 1
            // without setting the mux.
            switch (source)
            {
                case "INT 1":
                    offset = 0;
                    diagSource = 1;
                    mDut.WriteLatch("AMG: FM_MUX1", 4);                          // to observe FM path 1's output
                    mDut.WriteLatch("AMG: EXT1_COUPLING_SEL", 0);                // DC coupling
                    break;
                case "INT 2":
                    offset = 1;
                    diagSource = 2;
                    mDut.WriteLatch("AMG: FM_MUX1", 5);                          // to observe FM path 1's output
                    mDut.WriteLatch("AMG: EXT2_COUPLING_SEL", 0);                // DC coupling
                    break;
                default:
                    offset = 0;
                    diagSource = 1;
                    break;
            }
            
            //set the voltage appropriately
            mDut.WriteDevice("DIAG:MODS" + diagSource + ":DC GND");
            mDut.WriteLatch("SYNTH: MOD_MUX", 14);                      // Theoretically already done. MPG_RCLOSED
            double measured0V = MeasureFrequencySA_Hz(1E9) / 1E6;
            LogVerbosityEnum logverb0 = LogVerbosityEnum.EverythingLevelVerbose;
            LoggingUtils.WriteTextBasedOnVerbosity(logverb0,"Frequency with 0V applied to " + source + " input = " + measured0V + " MHz");
            mDut.WriteDevice("DIAG:MODS" + diagSource + ":DC MIN");      // -2V
            double measuredMax = MeasureFrequencySA_Hz(1E9) / 1E6;
            LogVerbosityEnum logverb1 = LogVerbosityEnum.EverythingLevelVerbose;
            LoggingUtils.WriteTextBasedOnVerbosity(logverb1,"Frequency with -2V applied to " + source + " input = " + measuredMax + " MHz");
            // The shift in Hz is divided by 262144 to convert it into a gain value. Example: a 0.2
            // MHz shift gives 200000 / 262144, which is about 0.763.
            result = ((measuredMax - measured0V) * 1.0E6) / 262144; // Increment in frequency DAC / Frequency DAC / 2
            LogVerbosityEnum logverb2 = LogVerbosityEnum.EverythingLevelVerbose;
            LoggingUtils.WriteTextBasedOnVerbosity(logverb2,"Result (Gain) is " + result);

            // The internal results go into slots 0 and 1. They are written to the instrument
            // later, together with the rest of the array.
            mFmModPath1GainArray[offset] = result;
            return (true);
        }

        /// <summary>
        /// sets up and performs the external mod source gain cal
        /// </summary>
        /// <param name="source">either EXT 1 or EXT 2</param>
        /// <returns>whether or not the cal passed</returns>
        private bool PerformExternalModSourceGainCal(string source)
        {
            int offset;
            int count = 0;                       // # of iterations
            double expectedResult = 0.001;
            double tolerance = 0.1;
            double difference;                   // Intermediate values
            int direction;
            double deviationFactor = 0;
            double savedDcOutput = 0;

            //configure PSG modulation path
            mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Path1, PsgAnalogModulationSourceEnum.ExternalFmInput1);
            // The deviation is set in kHz from the tolerance in MHz, so 0.1 MHz gives 100 kHz.
            // This makes the expected shift at one volt equal to the tolerance.
            mDut.FmDeviation_kHz = tolerance * 1000;
            mDut.TurnOffAnalogModulation(PsgAnalogModulationPathEnum.Path1, PsgAnalogModulationSourceEnum.ExternalFmInput1);
            do
            {
                PauseService.Check(this);
                //select offset and configure PSG based on source to test
                switch (source)
                {
                    case "EXT 1":
                        offset = 2;
                        // From the second pass on, the input is switched off and on again so that
                        // the newly written gain takes effect.
                        if(count != 0)
                            mDut.TurnOffAnalogModulation(PsgAnalogModulationPathEnum.Path1, 
                                                            PsgAnalogModulationSourceEnum.ExternalFmInput1);
                        mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Path1, 
                                                        PsgAnalogModulationSourceEnum.ExternalFmInput1);
                        break;
                    case "EXT 2":
                        offset = 3;
                        if(count != 0)
                            mDut.TurnOffAnalogModulation(PsgAnalogModulationPathEnum.Path1, 
                                                            PsgAnalogModulationSourceEnum.ExternalFmInput2);
                        mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.Path1, 
                                                        PsgAnalogModulationSourceEnum.ExternalFmInput2);                        
                        break;
                    default:
                        offset = 0;
                        break;
                }

                

                //set the voltage appropriately
                mFunctionGenerator.DcOffset_Volts = 0;     // DMM tolerance with no input is +/- 1 mV
                MiscUtils.sleep(1000);
                double baseFreq_MHz = MeasureFrequencySA_Hz(1E9) / 1E6;
                LogVerbosityEnum logverb0 = LogVerbosityEnum.EverythingLevelVerbose;
                LoggingUtils.WriteTextBasedOnVerbosity(logverb0,"Frequency with 0V applied to " + source + " input = " + baseFreq_MHz + " MHz");
                // With option H5K, the EXT 1 path shifts frequency downward for a positive
                // voltage, so the expected ratio in the loop test becomes -1.
                if (mDut.OptionPresent("H5K") && source == "EXT 1")
                    direction = -1;    // Positive voltage = Negative Frequency
                else
                    direction = 1;     // Positive voltage = Positive Frequency

                // The DMM-corrected voltage is resolved only on the first pass. Later passes
                // reapply the same voltage, so each pass measures only the effect of the newly
                // written gain.
                if (count == 0)
                {
                    mFunctionGenerator.ResolveVoltage(direction, mTolerance_Volts, out savedDcOutput);    // Positive voltage = positive PM
                    deviationFactor = mFunctionGenerator.DcOffset_Volts;
                }
                else
                    mFunctionGenerator.DcOffset_Volts = deviationFactor;                   // Have to use the expected voltage here

                // The analyzer is centred where the carrier should land after the shift, which is
                // 1 GHz plus 0.1 MHz.
                double measuredFreq_MHz = MeasureFrequencySA_Hz(1E9 + tolerance * 1E6) / 1E6;
                LogVerbosityEnum logverb1 = LogVerbosityEnum.EverythingLevelVerbose;
                LoggingUtils.WriteTextBasedOnVerbosity(logverb1,"Frequency with " + direction + "V applied to " + source + " input = " + measuredFreq_MHz + " MHz");
               
                difference = measuredFreq_MHz - baseFreq_MHz;
                LogVerbosityEnum logverb2 = LogVerbosityEnum.EverythingLevelVerbose;
                LoggingUtils.WriteTextBasedOnVerbosity(logverb2,"Measured Deviation is " + (difference * 1E6) + " Hz");

                // Calculate and display result
                double result = ((mFmModPath1GainArray[offset] * difference) / 
                                    (tolerance * Math.Abs(savedDcOutput)));
                LogVerbosityEnum logverb4 = LogVerbosityEnum.EverythingLevelVerbose;
                LoggingUtils.WriteTextBasedOnVerbosity(logverb4,"Result (Gain) is " + result);

                //if we're on the last iteration before we give it up we're going to check the result one more time against a set of marginal values
                count++;
                // From the eighth pass on, the loop accepts a wider band of 0.0025 instead of
                // 0.001.
                if (count == 8)
                {
                    expectedResult = 0.0025;
                }
                //if we're going to end up at 12 loops then give up
                else if (count == 12)
                {
                    // On the twelfth pass the method returns false before the result is stored, so
                    // the array keeps the value from the eleventh pass.
                    return false;
                }

                mFmModPath1GainArray[offset] = result;
                // The gain is written to the instrument on every pass, so the next measurement
                // runs with the updated value.
                mDut.WriteCal(mCalArrayName, offset, result );
            }
            while (Math.Abs((difference / (tolerance * savedDcOutput)) - direction) > expectedResult);

            
            return (true);
        }


        /// <summary>
        /// A spectrum analyzer based measurement.
        /// </summary>
        /// <param name="expectedFrequency_Hz">The expected frequency_ Hz.</param>
        /// <returns>Frequency</returns>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // The measurement is a coarse 2 MHz sweep to find the peak, then a 5 kHz span around
            // it for a precise frequency reading.
            mSpectrumAnalyzer.FrequencySpan_MHz = 2;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1E6;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.005;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            return mSpectrumAnalyzer.MarkerReadXAxis();
        }
        #endregion
    }
}
