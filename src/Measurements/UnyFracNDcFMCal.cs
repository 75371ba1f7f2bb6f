/*
 * Calibrates the in-band FM gain of the device for each modulation source and, on the second
 * external input, runs and checks the device's DC FM calibration. UserAssemble pairs the function
 * generator and DMM into a DmmCorrectedFunctionGenerator. UserSetup presets the device, sets up
 * the instruments and fetches the two FM path gain arrays. UserRun then runs a list of commands
 * that call PerformFmInBandCal or PerformDCFMCalAndVerify. Each in-band cal drives two DC levels,
 * derives Kpx from a synth latch read at each, writes latch values computed from it, trims
 * PRESTO_50 against the spectrum analyzer, and stores the resulting gain in both arrays.
 */
using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.SourceCommon;
using Agilent.TMFramework.SourceCommon.TestProgramModel;
using Agilent.TMFramework.StdAlgoInterface;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(495, "FM In-Band DCFM Cal (UNY || HNY)")]
    public class UnyFracNDcFMCal : PsgAdjustmentBase
    {
        #region Private constants

        private const string mTestName = "FM In-Band Cal";
        /// <summary>
        /// Expected frequency for the latch-reading sweeps and for the DCFM check; it equals the
        /// 2000 MHz carrier set in InitializeDutAndETE.
        /// </summary>
        private const double mStdFreq_Hz = 2e9;
		/// <summary>
		/// Narrow span of 5 kHz, used for the final sweep in MeasureFrequencySA_Hz after the wide
		/// sweep has centred the signal.
		/// </summary>
		private double mFreqSpan_MHz = 0.005;
        /// <summary>
        /// Delay in milliseconds, passed to MiscUtils.sleep and Thread.Sleep after nearly every
        /// device write, latch access and span change.
        /// </summary>
        private const int mWaitTime = 500;
        private const string mFmPath1GainArrayName = "ANALOG FM MOD PATH 1 GAIN";
        private const string mFmPath2GainArrayName = "ANALOG FM MOD PATH 2 GAIN";

        #endregion

        #region Private resources and members

        [Resource(ResourceKind.Submodule, "FuncGen", true)]
        private IFunctionGenerator mFg;

        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        [Resource(ResourceKind.Submodule, "DMM", true)]
        private IDigitalMultiMeter mDmm;

        /// <summary>
        /// Every DC level in this class is set through this wrapper, never through mFg directly.
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;

        /// <summary>
        /// Both arrays are written by source index: 0 INT1, 1 INT2, 2 EXT1, 3 EXT2. Slot 4 is set
        /// to 0.750 after each in-band cal, so each array needs at least five entries.
        /// </summary>
        private List<double> mFmPath1GainArray;
        private List<double> mFmPath2GainArray;

        #endregion

        #region Constructors and initializers

        public UnyFracNDcFMCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UnyFracNDcFMCal()
            : base()
        {
        }

        /// <summary>
        /// Must run before UserSetup, because InitializeDutAndETE uses mFunctionGenerator, which is
        /// only built here from the resolved generator and DMM submodules.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mFg = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
            mDmm = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            mDut.PowerOnPreset();
            InitializeDutAndETE();
            // The arrays are fetched for read/write, and PerformFmInBandCal changes their entries
            // in place.
            mFmPath1GainArray = GetCalArrayForReadWrite(mFmPath1GainArrayName);
            mFmPath2GainArray = GetCalArrayForReadWrite(mFmPath2GainArrayName);
            // Clears the error queue after setup, so it is empty before the first command runs.
            mDut.ClearErrorQueue();
        }

        #endregion

        #region Test run and cleanup
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool result = true;
            string modType = "";
            List<object[]> commandsToRun = new List<object[]>();
            string testCommand;

            // A non-null vars is run as one command in the same layout: element 0 is the action,
            // and for FM IN BAND CAL element 1 is the source name.
            if (vars != null)
            {
                commandsToRun.Add(vars);
            }
            else
            {
                // Add CalCmds
                if (ExternalAnalogModInput == ExternalAnalogModInputEnum.Ext1Input)
                {
                    // Ext1Input calibrates INT1, INT2 and EXT1. Ext2Input calibrates EXT2 and then
                    // runs the DCFM step.
                    commandsToRun.Add(new object[2] { "FM IN BAND CAL", "INT1" });
                    commandsToRun.Add(new object[2] { "FM IN BAND CAL", "INT2" });
                    commandsToRun.Add(new object[2] { "FM IN BAND CAL", "EXT1" });
                }
                else if (ExternalAnalogModInput == ExternalAnalogModInputEnum.Ext2Input)
                {
                    commandsToRun.Add(new object[2] { "FM IN BAND CAL", "EXT2" });
                    commandsToRun.Add(new object[1] { "DC FM CAL AND VERIFY" });
                }
                else
                {
                    // Any other enum value throws before the progress bar is set up.
                    throw new Exception("Invalid Enum data for FM In-Band Cal");
                }
            }

            SetProgressBarTotalSteps(commandsToRun.Count);

            foreach (object[] cmd in commandsToRun)
            {
                testCommand = Convert.ToString(cmd[0]);

                switch (testCommand)
                {
                    case "FM IN BAND CAL":
                        modType = Convert.ToString(cmd[1]);
                        // After a failed step the remaining commands are still visited, so an
                        // unknown action still throws. Their measurements are skipped, and result
                        // stays false.
                        if (result == true)
                        {
                            result &= PerformFmInBandCal(modType);
                        }
                        break;
                    case "DC FM CAL AND VERIFY":
                        if (result == true)
                        {
                            result = PerformDCFMCalAndVerify();
                        }
                        break;
                    default:
                        throw new Exception("Invalid Action in FM In-Band Cal");
                }
            }

            UpdateStatus(result);
            return Status;
        }

        protected override void UserCleanup()
        {
            // Turns relock back on, which PerformFmInBandCal turned off, and resets the generator
            // before the base cleanup runs.
            mDut.WriteDevice("DIAG:MFG \"RELOCK,1\";");
            mFunctionGenerator.Reset();
            base.UserCleanup();
        }
        #endregion

        #region Private implementation

        /// <summary>
        /// Puts the DUT, generator and analyzer into the starting state that every in-band cal
        /// relies on. The carrier is 2000 MHz at +10 dBm with DC-coupled FM from EXT1, and the
        /// generator waveform is DC, so the external paths set plain DC levels.
        /// </summary>
        private void InitializeDutAndETE()
        {
            mDut.Reset();
            mDut.Amplitude_dBm = 10;
            mDut.Frequency_MHz = 2000;
            mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:FM1:EXT1:COUP DC");
            mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");
            mDut.RFState = true;

            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "DC";
            mFunctionGenerator.Dmm.PowerLineCycles = 2;

            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.Frequency_MHz = 2000.0;
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.1;
            mSpectrumAnalyzer.ReferenceLevel_dBm = 20.0;
        }

        /// <summary>
        /// Turns relock off and selects the source. It reads PRESTO_44 at two DC states to get Kpx
        /// (fCompDelta_Hz), then derives PRESTO_39 and PRESTO_50 from it. It trims PRESTO_50 in
        /// steps of 8 against a reference 100 kHz above the carrier and stores the Kpx recomputed
        /// from the final setting. It returns false on a voltage failure, a low Kpx, an
        /// out-of-range Pfn or a failed trim.
        /// </summary>
        private bool PerformFmInBandCal(string ModSrc)
        {
            //ModSrc: INT1,INT2,EXT1,EXT2

            double freqMeas;
            double Pfn = 0;
            int MSrc = 0;
            double Presto_39 = 0, Presto_50 = 0;
            double refFreq_Hz, freqDelta, freqDeltaAbs;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Performing FM IB Cal for " + ModSrc);

            //locking must be off
            mDut.WriteDevice("DIAG:MFG \"RELOCK,0\";");
            IncrementProgress();

            //Service Pause
            PauseService.Check(this);


            //find out the modsrc int value
            if (ModSrc == "INT1") { MSrc = 1; }
            // MSrc maps INT1..EXT2 to 1..4; it picks the DC-setting branch, the Kpx limit and the
            // array slot MSrc - 1.
            if (ModSrc == "INT2") { MSrc = 2; }
            if (ModSrc == "EXT1") { MSrc = 3; }
            if (ModSrc == "EXT2") { MSrc = 4; }


            // The source is selected before FM is switched on, with a wait after each write.
            mDut.WriteDevice(":SOUR:FM1:SOUR " + ModSrc);
            MiscUtils.sleep(mWaitTime);
            mDut.WriteDevice(":SOUR:FM1:STAT ON");
            MiscUtils.sleep(mWaitTime);

            double fComp_Hz_1 = 0;
            double fComp_Hz_2 = 0;
            double voltage_1 = 0;
            double kDAC_AltState = 1; //In Volts

            // State 1 drives 0 V (GND for the internal sources) and state 2 drives the alternate
            // level. Kpx is the difference between the latch readings of the two states.
            const int altStateMax = 2;
            for (int altStateNumber = 1; altStateNumber <= altStateMax; ++altStateNumber)
            {
                //Service Pause
                PauseService.Check(this);

                // Reset on each pass. With Ext2Input and option H5K, the second state drives -1 V
                // instead of +1 V.
                kDAC_AltState = 1;
                if (ExternalAnalogModInput == ExternalAnalogModInputEnum.Ext2Input && mDut.OptionPresent("H5K"))
                {
                    // reverse DC amplitudes for MOD2
                    kDAC_AltState = -1;
                }

                // The internal sources set the level through DIAG commands and use a nominal
                // voltage_1 of 1 in both states.
                if (MSrc == 1 || MSrc == 2)//INT1,INT2
                {
                    if (altStateNumber == 1)
                    {
                        mDut.WriteDevice("DIAG:MODS" + MSrc + ":DC GND");
                    }
                    else
                    {
                        mDut.WriteDevice("DIAG:MODS" + MSrc + ":DC MIN");
                    }
                    voltage_1 = 1;
                }
                else if (MSrc == 3 || MSrc == 4)//EXT1,EXT2
                {
                    if (altStateNumber == 1)
                    {
                        // ResolveVoltage sets the level through the DMM-corrected generator and
                        // returns its value in voltage_1. A false return ends the cal with false
                        // before any latch is touched in this pass.
                        if (!mFunctionGenerator.ResolveVoltage(0.0, 0.0002, out voltage_1))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!mFunctionGenerator.ResolveVoltage(kDAC_AltState, 0.0002, out voltage_1))
                        {
                            return false;
                        }

                        // Only the second state's voltage_1 survives the loop and feeds Pfn,
                        // NValue and kpx_calc. Taking the absolute value keeps the -1 V case
                        // positive, so the logarithm in Pfn stays defined.
                        if (ExternalAnalogModInput == ExternalAnalogModInputEnum.Ext2Input && mDut.OptionPresent("H5K"))
                        {
                            // act as if the cal pack said +1.000 V even if it's slightly different
                            voltage_1 = Math.Abs(voltage_1);
                        }

                    }
                }

                // PRESTO_36, 42 and 43 are written in this order before PRESTO_44 is read, with a
                // wait after each access. PRESTO_36 is cleared again at the end of each pass.
                mDut.WriteLatch("SYNTH: PRESTO_36", 68);
                MiscUtils.sleep(mWaitTime);
                mDut.WriteLatch("SYNTH: PRESTO_42", 20);
                MiscUtils.sleep(mWaitTime);
                mDut.WriteLatch("SYNTH: PRESTO_43", 1);
                MiscUtils.sleep(mWaitTime);
                var iVal = mDut.ReadLatch("SYNTH: PRESTO_44");
                MiscUtils.sleep(mWaitTime);

                //measure the frequency
                freqMeas = MeasureFrequencySA_Hz(mStdFreq_Hz);
            	LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Frequency measured: " + freqMeas);
            	// Logs the raw latch value before the sign conversion. (altStateNumber - 1) labels
            	// the states as 0 and 1 Volts.
            	LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Presto integrator 2 value for " + (altStateNumber - 1) + " Volts: " + iVal);


                //To launch presto 44 messages
                if (iVal >= 16384.0) iVal = iVal - 32768.0;

                //Divide by 2 raised to 14
                double fComp_Hz = iVal / Math.Pow(2.0, 14.0);

                // fComp_Hz treats the reading as a signed 15-bit value scaled by 2^-14. For
                // example, 20000 becomes 20000 - 32768 = -12768, and -12768 / 16384 gives about
                // -0.779.
                if (altStateNumber == 1)
                {
                    fComp_Hz_1 = fComp_Hz;
                }
                else
                {
                    fComp_Hz_2 = fComp_Hz;
                }

                mDut.WriteLatch("SYNTH: PRESTO_36", 0);
            }

            //Delta difference between measurements for Presto44
            double fCompDelta_Hz = Math.Abs(fComp_Hz_2 - fComp_Hz_1);

            // Internal sources need Kpx of at least 0.84 and external sources at least 0.76. For
            // example, readings of -0.20 and 0.70 give Kpx 0.90, which passes both limits.
            if (MSrc < 3 && fCompDelta_Hz < 0.84) 
            {
                LoggingUtils.logErrorMessage("PerformFmInBandCal()", 
                    "Value for Kpx is lower than expected. Kpx = " + fCompDelta_Hz +
                    " and value limit is " + 0.84);

                return false;
            }
            else if (MSrc > 2 && fCompDelta_Hz < 0.76) 
            {
                LoggingUtils.logErrorMessage("PerformFmInBandCal()", 
                    "Value for Kpx is lower than expected. Kpx = " + fCompDelta_Hz +
                    " and value limit is " + 0.76);

                return false;
            }

            // Clears PRESTO_36 and PRESTO_42, sets PRESTO_36 to 70 and parks PRESTO_50 at 32768
            // before the computed values are written.
            mDut.WriteLatch("SYNTH: PRESTO_36", 0);
            MiscUtils.sleep(mWaitTime);

            mDut.WriteLatch("SYNTH: PRESTO_42", 0);
            MiscUtils.sleep(mWaitTime);

            mDut.WriteLatch("SYNTH: PRESTO_36", 70);
            MiscUtils.sleep(mWaitTime);

            mDut.WriteLatch("SYNTH: PRESTO_50", 32768);
            MiscUtils.sleep(mWaitTime);

            //Calculates de Controller Variable DAC
            Pfn = MiscUtils.pround(((Math.Log((12.80e6) / (voltage_1 * 0.5 * 50e6 * fCompDelta_Hz))) / (Math.Log(2.0))), 0);

            // Pfn is log2(12.8e6 / (voltage_1 * 0.5 * 50e6 * Kpx)), rounded with pround to 0
            // decimals. With voltage_1 1 and Kpx 1.0 the ratio is 0.512, log2 is -0.966, and Pfn
            // is -1. Only -19..3 is accepted.
            if (Pfn > 3 || Pfn < -19)
            {
                LoggingUtils.logErrorMessage("PerformFmInBandCal()",
                    "the value calculated for the synth presto latch 39 is beyond the limit, value is: " + Pfn);
                return false;
            }

            // A non-negative Pfn is multiplied by 257, so 2 gives 514. A negative Pfn is offset by
            // 256 first, so -1 gives 255 * 257 = 65535 and -19 gives 60909.
            if (Pfn > -1 && Pfn < 4) Presto_39 = Pfn * 257;
            if (Pfn < 0) Presto_39 = (256 + Pfn) * 257;

            mDut.WriteLatch("SYNTH: PRESTO_39", Presto_39);
            MiscUtils.sleep(mWaitTime);

            //ajuste de ganho(Kpx) 

            var NValue = (12.8e6) / (voltage_1 * (Math.Pow(2.0, Pfn)) * 50e6 * fCompDelta_Hz);
            // Same inputs with Pfn -1: NValue = 12.8e6 / (1 * 0.5 * 50e6 * 1) = 0.512, and
            // DAC_Value = (0.512 * 8192 + 1) * 8 = 33562.43.
            var DAC_Value = ((NValue * Math.Pow(2.0, 13.0)) + 1) * Math.Pow(2.0, 3.0);

            // Rounds to a multiple of 8, on the same grid as the trim steps below: 33562.43 / 8 =
            // 4195.3, which rounds to 4195 and gives 33560.
            Presto_50 = 8.0 * MiscUtils.pround(DAC_Value / 8.0, 0);

            mDut.WriteLatch("SYNTH: PRESTO_50", Presto_50);
            MiscUtils.sleep(mWaitTime);

            //Fine Tuning Frequency
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Fine tuning FM in band vernier...");

            // The reference is 100 kHz above mStdFreq_Hz.
            refFreq_Hz = 2.0001e9; //See the TP Spec

            freqMeas = MeasureFrequencySA_Hz(refFreq_Hz);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Frequency before in band vernier adjustment = " + freqMeas);

            // deltaMin starts at 350 Hz, so the first reading must fall below it to count as an
            // improvement.
            int nextStepIsDone = 0;
            double deltaMin = 350;
            double DAC_Value_Best = Presto_50;
            // The search starts from the value read back from the device, while DAC_Value_Best
            // starts at the computed Presto_50.
            DAC_Value = mDut.ReadLatch("SYNTH: PRESTO_50");

            int loopCounter = 0;
            while (nextStepIsDone != 1)
            {
                //Service Pause
                PauseService.Check(this);

                mDut.WriteLatch("SYNTH: PRESTO_50", DAC_Value);
                System.Threading.Thread.Sleep(mWaitTime);
                freqMeas = MeasureFrequencySA_Hz(refFreq_Hz);
                freqDelta = freqMeas - refFreq_Hz;
                freqDeltaAbs = Math.Abs(freqDelta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "DAC value= " + DAC_Value + " Freq= " + freqMeas + " Delta = " + freqDelta);
                // Each improvement steps 8 against the sign of the error: a high frequency lowers
                // the DAC value and a low frequency raises it. An exact hit, or a reading no
                // better than deltaMin, ends the loop, leaving DAC_Value_Best at the last
                // improving value.
                if (freqDeltaAbs < deltaMin)
                {
                    DAC_Value_Best = DAC_Value;
                    deltaMin = freqDeltaAbs;
                    if (freqDelta > 0) DAC_Value = DAC_Value - 8;
                    if (freqDelta < 0) DAC_Value = DAC_Value + 8;
                    if (freqDelta == 0) nextStepIsDone = 1;
                }
                else nextStepIsDone = 1;

                //Logging to see what is the initial freq
                if (loopCounter == 0 && freqDeltaAbs > deltaMin || loopCounter > 20)
                {
                    // The trim fails if the first reading is more than 350 Hz from the reference,
                    // or on the 22nd pass, when loopCounter is 21.
                    LoggingUtils.logErrorMessage("PerformFmInBandCal()", "Starting frequency too far from the expected value.");
                    return false;
                }

                loopCounter++;
            }

            // The best value is written and measured once more, so the logged final frequency and
            // delta match the stored setting.
            DAC_Value = DAC_Value_Best;
            mDut.WriteLatch("SYNTH: PRESTO_50", DAC_Value);
            MiscUtils.sleep(mWaitTime);
            freqMeas = MeasureFrequencySA_Hz(refFreq_Hz);
            // real_mfn_veriner undoes the DAC encoding as (DAC/8 - 1) / 2^13, and kpx_calc solves
            // the NValue formula for Kpx. For DAC 33560, Pfn -1 and voltage_1 1, real_mfn_veriner
            // = 4194 / 8192 = 0.51196 and Kpx = 12.8e6 / (0.51196 * 0.5 * 50e6) ≈ 1.0001, close to
            // the measured Kpx.
            freqDelta = freqMeas - refFreq_Hz;
            //patch for Alameda mfn is out of range(from -8192 to 8191). It is supposed to be around -4400 by calculation
            var real_mfn_veriner = ((DAC_Value / 8.0) - 1.0) / Math.Pow(2.0, 13.0);

            //post calculate Kpx
            var kpx_calc = 12.8e6 / (
                                          voltage_1
                                        * real_mfn_veriner
                                        * Math.Pow(2.0, Pfn)
                                        * 50e6
                                    );

            // STORING CAL DATA
            mFmPath1GainArray[MSrc - 1] = kpx_calc;
            // Both arrays get the same value in slot MSrc - 1, so a run changes only the current
            // source's entry besides slot 4.
            mFmPath2GainArray[MSrc - 1] = kpx_calc;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, " Cal information for FM path " + ModSrc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "_____________________________________________");
            // The Kv and carrier lines print fixed values, and the Presto 50 line shows the final
            // trimmed DAC_Value.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "             Kv (MHz/V) : " + 50.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "     Carrier Freq  (Hz) : " + mStdFreq_Hz);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, " Final freq w/adj  (Hz) : " + freqMeas);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "  Meas freq delta  (Hz) : " + freqDelta);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "       MFN calc         : " + real_mfn_veriner);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "        Kpx             : " + fCompDelta_Hz);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "        Kpx calc (array): " + kpx_calc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "        Pfn calc        : " + Pfn);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "                  V (V) : " + voltage_1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "       Presto 39        : " + Presto_39);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "       Presto 50        : " + DAC_Value);
            // FM is switched off only on the success path. The early false returns leave it on,
            // and PRESTO_36 may be left set.
            mDut.WriteDevice(":SOUR:FM1:STAT 0");
            MiscUtils.sleep(mWaitTime);

            // Slot 4 of both arrays is set to 0.750 whichever source was calibrated.
            mFmPath1GainArray[4] = 0.750;
            mFmPath2GainArray[4] = 0.750;

            return true;
        }

        /// <summary>
        /// Switches FM on, drives 0 V through the corrected generator and issues :CAL:DCFM. It
        /// passes when the carrier reads within ±0.03 % of 2 GHz, which is ±600 kHz; for example, a
        /// reading of 2.0005 GHz is +0.025 % and passes. The resolved voltage is only used as a
        /// success check.
        /// </summary>
        private bool PerformDCFMCalAndVerify()
        {
            double adjustedOffsetVoltage = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Performing DCFM Cal and Verify");
            mDut.WriteDevice(":SOUR:FM1:STAT ON");
            if (!mFunctionGenerator.ResolveVoltage(0.0, 0.0002, out adjustedOffsetVoltage))
            {
                return false;
            }
            mDut.WriteDevice(":CAL:DCFM");

            double freqMeas = MeasureFrequencySA_Hz(mStdFreq_Hz);
            double freqDeltaPercent = 100.0 * (freqMeas - mStdFreq_Hz) / mStdFreq_Hz;

            return (Math.Abs(freqDeltaPercent) <= 0.03);
        }

        /// <summary>
        /// Measures Frequency with specified frequency span
        /// </summary>
        /// <param name="expectedFrequency_Hz">expected Frequency[Hz]</param>
        /// <returns>measured Frequency[Hz]</returns>
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // Centres the analyzer on the expected frequency. The returned marker position is
            // compared by callers directly with Hz values.
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1e6; // MHz;

            // Except for N9020 models, a 0.5 MHz sweep first moves the strongest peak to centre,
            // and then a second sweep runs at the narrow span. The E44 branch and the fallback
            // branch do the same steps.
            if (mSpectrumAnalyzer.ModelNumber.Contains("E44"))
            {
                // MarkerToPeak + MarkerToCenter + FrequencyReadout method suppose that Signal is beyond Peak DC, 
                // because for E4445A always exist peak DC.

                //1: PeakSearch with wide Span and then search goodPeak

                mSpectrumAnalyzer.FrequencySpan_MHz = 0.5;
                MiscUtils.sleep(mWaitTime);

                mSpectrumAnalyzer.TakeSweep();

                mSpectrumAnalyzer.MarkerToPeak();

                mSpectrumAnalyzer.MarkerToCenter();

                //2: measure the frequency

                mSpectrumAnalyzer.FrequencySpan_MHz = mFreqSpan_MHz;
                MiscUtils.sleep(mWaitTime);

                mSpectrumAnalyzer.TakeSweep();
            }
            else if (mSpectrumAnalyzer.ModelNumber.Contains("N9020"))
            {
                // N9020 has no peak DC, So we don't need to search peak
                mSpectrumAnalyzer.FrequencySpan_MHz = mFreqSpan_MHz;
            }
            else
            {
                // MarkerToPeak + MarkerToCenter + FrequencyReadout method suppose that Signal is beyond Peak DC, 
                // because for E4445A always exist peak DC.

                //1: PeakSearch with wide Span and then search goodPeak

                mSpectrumAnalyzer.FrequencySpan_MHz = 0.5;
                MiscUtils.sleep(mWaitTime);

                mSpectrumAnalyzer.TakeSweep();

                mSpectrumAnalyzer.MarkerToPeak();

                mSpectrumAnalyzer.MarkerToCenter();

                //2: measure the frequency

                mSpectrumAnalyzer.FrequencySpan_MHz = mFreqSpan_MHz;
                MiscUtils.sleep(mWaitTime);

                mSpectrumAnalyzer.TakeSweep();
            }

            // The final peak search on the narrow sweep gives the reading that is returned.
            mSpectrumAnalyzer.MarkerToPeak();

            return mSpectrumAnalyzer.MarkerReadXAxis();
        }

        #endregion
    }
}
