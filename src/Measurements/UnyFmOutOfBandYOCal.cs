/*
 * Calibrates the out-of-band FM gain of the instrument under test in two nulling stages, then
 * writes the results into cal arrays. UserAssemble wraps the function generator and DMM into one
 * corrected source. UserSetup presets the instrument, loads four cal arrays and caches the in-band
 * gain from cell 2 of the path 1 array. UserRun first runs the FracN stage: it steps the PRESTO_51
 * latch upward while watching the carrier, stops once the carrier has passed a minimum, and writes
 * 1/Kgx into the YO FM gain array. Only if that stage succeeds does UserRun re-initialise the
 * instrument and run the YO stage, which reuses mPresto51, mMfnOb, mKgxOb and mKpxIb, picks a YO
 * FM attenuation, sweeps the YO FM gain DAC for the point where carrier and first sideband match,
 * and writes 1/kf into cell 4 of the other array. UserCleanup restores the analyzer scale and the
 * DIAG:MFG settings the stages change.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Derives from PsgAdjustmentBase, which supplies mDut, Status, the progress and pause helpers
    /// and the GetCalArrayForRead/GetCalArrayForReadWrite accessors used throughout this class.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(500, "FM Out-Of-Band YO Cal (UNY || HNY)")]
    public class UnyFmOutOfBandYOCal : PsgAdjustmentBase
    {
        public UnyFmOutOfBandYOCal(IContainer container)
            : base(container)
        {
        }
        public UnyFmOutOfBandYOCal()
        {
        }
        #region documentation

        /// <summary>
        /// <Name>FM Out-of-Band YO Cal (UNY || HNY)</Name>
        /// <Category>Calibration</Category>
        /// <Description>FM Out-of-Band YO Cal (UNY || HNY)</Description>
        /// <References>TBA</References>
        /// <Id></Id>
        
        ///<host_resource name="FuncGen"> Function Generator </host_resource> 
       /// <host_resource name="SpecAn"> Spectrum Analyzer </host_resource>
       /// <host_resource name="DMM"> Digital Multimeter </host_resource>
        /// <requires name="FnLoopCal"/>
        /// </summary>
        #endregion documentation



        #region locals

        [Resource(ResourceKind.Host, "FuncGen", true)]
        private IFunctionGenerator mFg;
        /// <summary>
        /// The analyzer is read in LOG scale during the FracN stage, where the thresholds such as
        /// -75 and -50 are marker levels. It is switched to LIN for the YO stage, where values such
        /// as 0.15 and the factor of 2 compare linear marker readings.
        /// </summary>
        [Resource(ResourceKind.Host, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;
        /// <summary>
        /// The DMM is used only through the DmmCorrectedFunctionGenerator built from it in
        /// UserAssemble.
        /// </summary>
        [Resource(ResourceKind.Host, "DMM", true)]
        private IDigitalMultiMeter mDmm;
        /// <summary>
        /// Used only in the exception message thrown by UserRun.
        /// </summary>
        private string mTestName = "FM Out-Of-Band Cal (UNY || HNY)";

        private const double mStdFreq_Hz = 2e9;
        /// <summary>
        /// Passed as the tolerance to all three ResolveVoltage calls, for the DC setting and for
        /// both sine settings.
        /// </summary>
        private double mIterationToleranceRms = 0.0002;
        /// <summary>
        /// DC target for the first ResolveVoltage call in the FracN stage. It is negated when the
        /// H5K option is present.
        /// </summary>
        private double mIterationDesiredVoltageRms = 1;
        /// <summary>
        /// Settling delay passed to MiscUtils.sleep after most writes. It is also the starting
        /// per-step delay of the PRESTO_51 nulling loop.
        /// </summary>
        private const int mWaitTime = 500;
        /// <summary>
        /// Longer delay used after the span is narrowed, after each YO attenuation change, and as
        /// the per-step delay once the nulling loop first reads below -50.
        /// </summary>
        private const int mMeasDelaySA = 1000;

        /// <summary>
        /// Only cell 0 is read; it is multiplied by 1e6 to form mKvFracN.
        /// </summary>
        private List<double> mKvDataArray;
        private const string mKvFileArrayName = "ANALOG FM SENS KV PATH";
        /// <summary>
        /// Only cell 2 is read, once in UserSetup, into mKpxIb.
        /// </summary>
        private List<double> mFmPath1GainArray;
        private const string mFmPath1GainArrayName = "ANALOG FM MOD PATH 1 GAIN";
        /// <summary>
        /// Loaded read-write from mYoFmGainArrayName. Cells 0 to 3 each receive 1/Kgx at the end of
        /// the FracN stage.
        /// </summary>
        private List<double> mYoFmGainArray;
        private const string mYoObGainArrayName = "FREQ YO CONST";
        /// <summary>
        /// Loaded read-write from mYoObGainArrayName. Cell 4 receives 1/kf at the end of the YO
        /// stage.
        /// </summary>
        private List<double> mYoObGainArray;
        private const string mYoFmGainArrayName = "ANALOG YO FM GAIN TRIM";

        /// <summary>
        /// These four fields are the only values handed from the FracN stage to the YO stage.
        /// mPresto51, mMfnOb and mKgxOb are set only when the FracN stage reaches its end, which is
        /// why UserRun runs the stages in that order.
        /// </summary>
        private double mPresto51;
        /// <summary>
        /// mPresto51 divided by 65536; for example, a null found at 32768 gives 0.5.
        /// </summary>
        private double mMfnOb;
        private double mKpxIb;
        /// <summary>
        /// Ratio of the out-of-band Kpx computed in the FracN stage to mKpxIb.
        /// </summary>
        private double mKgxOb;

        /// <summary>
        /// Last DMM reading returned through ResolveVoltage. Each call overwrites it, so it holds
        /// only the most recent setting.
        /// </summary>
        private double mVoltageReadingRms;
        /// <summary>
        /// Reset in InitializeDutAndETE, at the start of the sine setup in both stages, and again
        /// in UserCleanup.
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;
        #endregion locals

        #region UserSetup

        /// <summary>
        /// Base assembly runs first, then the three host submodules are looked up by their resource
        /// names and cast. The wrapper is built last because it needs both mFg and mDmm.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mFg = (IFunctionGenerator)((SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true)));
            mSpectrumAnalyzer = (ISpectrumAnalyzer)((SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true)));
            mDmm = (IDigitalMultiMeter)((SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true)));
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
        }

        /// <summary>
        /// Needs mFunctionGenerator from UserAssemble, because InitializeDutAndETE resets and
        /// configures it.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // Power-on preset runs before InitializeDutAndETE, which issues mDut.Reset and applies
            // the FM1 external DC setup on top.
            base.mDut.PowerOnPreset();
            InitializeDutAndETE();
            // load up the first cell in the FracN cal array which contains the KV constant
            mKvDataArray = GetCalArrayForRead(mKvFileArrayName);
            // load up the FM path 1 calibration array
            mFmPath1GainArray = GetCalArrayForRead(mFmPath1GainArrayName);
            // get the calibration coefficient array for updating
            mYoFmGainArray = GetCalArrayForReadWrite(mYoFmGainArrayName);
            // get the calibration coefficient array for updating
            mYoObGainArray = GetCalArrayForReadWrite(mYoObGainArrayName);

            // each cal method uses the IB for KPX
            // we just need to read the value once now
            mKpxIb = mFmPath1GainArray[2];

            // Clears any errors raised by the preset and setup writes above before the run begins.
            mDut.ClearErrorQueue();

        }
        #endregion UserSetup

        #region UserRun

        /// <summary>
        /// Returns the Status that UpdateStatus sets from the combined result of the two stages.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // A null or empty argument array is accepted. Any arguments at all throw.
            if (vars != null && vars.Length != 0)
            {
                throw new Exception("Unexpected arguments passed to run method for " + mTestName);
            }

            // Two increments give two progress steps, one for each IncrementProgress call at the
            // start of the two Perform methods.
            int numberOfAdjustmentSteps = 0;

            numberOfAdjustmentSteps++;
            numberOfAdjustmentSteps++;

            SetProgressBarTotalSteps(numberOfAdjustmentSteps);

            // A false result means a stage bailed out early. In that case the YO stage is skipped,
            // because the fields it reads would not have been set.
            bool result = PerformFracNOutOfBandCal();

            if (result)
            {
                //PerformFracNOutOfBandCal() changes the device state so whe must first preset it
                InitializeDutAndETE();
                result = PerformYoOutOfBandCal();
            }

            // result is true only if both stages returned true.
            UpdateStatus(result);
            return Status;
        }

        #endregion UserRun

        #region UserCleanUp

        /// <summary>
        /// This restores the log scale, turns loop relock back on (RELOCK,1) and returns the FracN
        /// PLL to normal bandwidth (FM_CAL,0). The methods leave these changed, and an early
        /// return inside either one would otherwise leave them that way.
        /// </summary>
        protected override void UserCleanup()
        {
            mSpectrumAnalyzer.VerticalScaleType = "LOG";
            mDut.WriteDevice("DIAG:MFG \"RELOCK,1\";");
            mDut.WriteDevice("DIAG:MFG \"FM_CAL,0\";");
            mFunctionGenerator.Reset();
            base.UserCleanup();
        }

        #endregion UserCleanUp

        /// <summary>
        /// Puts the DUT at 2000 MHz and +10 dBm with FM1 fed from EXT1, DC-coupled and enabled, and
        /// the RF on. Sets the generator to DC and presets the analyzer around the same carrier.
        /// Called from UserSetup and again between the two stages in UserRun.
        /// </summary>
        private void InitializeDutAndETE()
        {
            mDut.Reset();
            // Initialize the DUT
            mDut.Amplitude_dBm = 10.0;
            // The DUT and the analyzer both use 2000 MHz, so the carrier starts at the analyzer's
            // center before the peak searches refine it.
            mDut.Frequency_MHz = 2000.0;
            mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:FM1:EXT1:COUP DC");
            mDut.WriteDevice(":SOUR:FM1:STAT ON");
            mDut.RFState = true;
            
            mFunctionGenerator.Reset();
            // The DC waveform is what the first ResolveVoltage call in the FracN stage drives to
            // ±1 V.
            mFunctionGenerator.WaveformType = "DC";

            //Set up the sweep
            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.MarkerType = SpectrumAnalyzerMarkerMode.Normal.ToString();
            mSpectrumAnalyzer.Frequency_MHz = 2000.0;
            mSpectrumAnalyzer.ReferenceLevel_dBm = 10.0;
            // Single-sweep mode. Each measurement below therefore triggers its own TakeSweep
            // before the markers are moved.
            mSpectrumAnalyzer.SweepContinuousState = false;
        }


        /// <summary>
        /// Set the path 1 modulation frequency to 41.5835 kHz then
        /// setup for a FM deviation of 100 kHz and use the
        /// FRACTIONAL N spectrum sideband nulling process to set the FM out of band
        /// cals. Note Test step refers to steps in procedure in service manual
        /// </summary>
        private bool PerformFracNOutOfBandCal()
        {
            //Main FracN OB setup
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Performing FracN OB Cal");
            this.PauseService.Check(this);
            // First of the two progress steps set in UserRun.
            this.IncrementProgress();
            //Main YO setup
            //Loop lock needs to be off (relock to 0) since we are applying an external modulation signal
            mDut.WriteDevice("DIAG:MFG \"RELOCK,0\";");
            // 100 kHz deviation with a 200 kHz span for the first carrier search. The span is
            // narrowed to 50 kHz and then 3 kHz after the attenuation is set.
            mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");
            mSpectrumAnalyzer.FrequencySpan_MHz = .2;
            MiscUtils.sleep(mWaitTime);

            // find the carrier peak and move it to the center of the analyzer
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();
            MiscUtils.sleep(mWaitTime);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting Presto 51 to a 1 to measure the FM ABUS voltage for Kpxob.");
            // you can be assured that .1% will resolve to .5%
            if (!mFunctionGenerator.ResolveVoltage(mDut.OptionPresent("H5K") ? -mIterationDesiredVoltageRms : mIterationDesiredVoltageRms, mIterationToleranceRms, out mVoltageReadingRms))
            {
                return false;
            }
            if (mDut.OptionPresent("H5K"))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "H5K option Present in this UNIT");
                // Only the magnitude of the reading is kept.
                mVoltageReadingRms = Math.Abs(mVoltageReadingRms);
            }

            // a register value of 1 seems to be large enough to measure
            // the Abus FM DAC voltage and ensure that our readings are accurate
            // secondly, we want to decompose our desired register value into our current one.
            mDut.WriteLatch("SYNTH: PRESTO_51", 65535);

            MiscUtils.sleep(mWaitTime);

            // The ABUS magnitude is measured with PRESTO_51 at 65535. It feeds the power-of-two
            // estimate below and is logged under the label "Kpxob".
            double readAbus = Math.Abs(mDut.ReadAbus("SYNTH: ABUS_FM_DAC", 1024, 20, 1));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Reducing the FN PLL to narrow BW...");
            // FM_CAL,1 narrows the FracN PLL bandwidth for the nulling. It is undone with FM_CAL,0
            // on the success path below and again in UserCleanup.
            mDut.WriteDevice("DIAG:MFG \"FM_CAL,1\";");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting Presto 51 to 0.5...");
            // 1 << 0x10 is 65536, so this is 32768, the same value as mBaseVernier below.
            double desiredPresto51 = 0.5 * (1 << 0x10);

            // for the moment, setting this before loop tweaking
            mDut.WriteLatch("SYNTH: PRESTO_51", desiredPresto51);
            MiscUtils.sleep(mWaitTime);
            
            // the loop locked fracN output is 2.014*(Vabus/Med) at 1000 MHz = 4.028 GHz * (Vabus/Med)

            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "Sine";
            // 0.7071 V rms is about 1 V peak for a sine, applied at 41.5835 kHz.
            double desiredVoltageRms = 0.7071;
            mFunctionGenerator.WaveformFrequency_kHz = 41.5835;
            if (!mFunctionGenerator.ResolveVoltage(desiredVoltageRms, mIterationToleranceRms, out mVoltageReadingRms))
            {
                return false;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Applied voltage read at DVM= " + mVoltageReadingRms);

            double desiredAbusPreho51 = 0.5;
            // Cell 0 of the KV array is scaled by 1e6 here and reused in the Kpxob formula after
            // the loop.
            double mKvFracN = mKvDataArray[0] * 1.0E6;

            // The power of two is log2(6.4e6 / (0.5 * Kv * readAbus)), rounded by pround. For
            // example, Kv = 1e8 and readAbus = 0.512 give 6.4e6 / 2.56e7 = 0.25, so powerOfTwo =
            // -2.
            int powerOfTwo = (int)MiscUtils.pround((Math.Log(6.4e6 / (1.0 * desiredAbusPreho51 * mKvFracN * readAbus)) / Math.Log(2.0)), 0);
            double FracNDividedByFM = Math.Pow(2, powerOfTwo);
            // The attenuation is -20·log10(2^p), truncated. For p = -2 this is 12.04, giving 12.
            // Each negative step adds 6.02, which truncates to a multiple of 6 for p from -17 to
            // 0. A positive p gives a negative value that the map below rejects.
            int cAtten = (int)(-20.0 * Math.Log10(FracNDividedByFM));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Calculated FM attenuation= " + cAtten);

            // The map accepts only 0 to 102 in steps of 6. Any other value throws, and nothing in
            // this class catches it.
            int fmAttenValue = PsgFmAttenToLatchValue(cAtten);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "FM Atten DAC= " + fmAttenValue);
            mDut.WriteLatch("SYNTH: FM_ATTEN", fmAttenValue);

            MiscUtils.sleep(mWaitTime);

            // After each narrowing of the span the peak is found and re-centered, so the carrier
            // stays on screen as the window shrinks.
            mSpectrumAnalyzer.FrequencySpan_MHz = (0.05);
            MiscUtils.sleep(mWaitTime);

            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            MiscUtils.sleep(mWaitTime);
            mSpectrumAnalyzer.MarkerToCenter();
            MiscUtils.sleep(mMeasDelaySA);

            mSpectrumAnalyzer.FrequencySpan_MHz = (0.003);
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            MiscUtils.sleep(mWaitTime);
            mSpectrumAnalyzer.MarkerToCenter();
            MiscUtils.sleep(mMeasDelaySA);

            const double mBaseVernier = 32768; // Center value of the DAC token.

            // Turn the vernier attenuator back to 0
            mDut.WriteLatch("SYNTH: PRESTO_51", mBaseVernier);
            MiscUtils.sleep(mWaitTime);

            // The starting value for the search is read back from the device, not taken from the
            // constant.
            double V17 = mDut.ReadLatch("SYNTH: PRESTO_51");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Setting FM OB vernier...");
            bool tempSawNoise = false;

            // Initial upward step. The loop below shrinks it as the carrier level falls.
            double delta = 800;

            bool exitWhileFinished = false;
            // min starts at 0, so the first negative reading becomes the minimum.
            double min = 0;
            double stepStart = 0;
            double stepStop = 0;
            // Per-step delay. It rises from mWaitTime to mMeasDelaySA once the level first drops
            // below -50.
            int delaySA = mWaitTime;
            double ampl;

            // Each pass raises PRESTO_51 by delta and reads the carrier peak. The loop tracks the
            // lowest reading and the run of steps that stay at it. It ends when the level has
            // climbed more than 3 above that minimum, or fails if the carrier vanishes or the null
            // is too shallow. V17 only ever increases here.
            while (!exitWhileFinished)
            {
                this.PauseService.Check(this);
                V17 += delta;
                mDut.WriteLatch("SYNTH: PRESTO_51", V17);
                MiscUtils.sleep(delaySA);
                mSpectrumAnalyzer.TakeSweep();
                mSpectrumAnalyzer.OperationComplete();
                mSpectrumAnalyzer.MarkerToPeak();
                ampl = mSpectrumAnalyzer.MarkerRead();

                //Protection against bad lock
                if (ampl < -75)
                {
                    LoggingUtils.logErrorMessage("PerformFracNOutOfBandCal()", "No carrier found, possible signal unlock");
                    return false;
                }

                // The checks cascade, so the last true one wins. For example, a reading of -40
                // sets 800, then 80, then 8, so delta becomes 8. A reading at or above -10 keeps
                // the previous delta.
                if (ampl < -10)
                {
                    delta = 800;
                }
                if (ampl < -17)
                {
                    delta = 80;
                }
                if (ampl < -35)
                {
                    delta = 8;
                }
                if (ampl < -45)
                {
                    delta = 1;
                }
                // This runs once, the first time the reading drops below -50. It lowers the
                // reference to -10, narrows the span to 300 Hz, re-centers, and switches to the
                // longer per-step delay.
                if (ampl < -50 && tempSawNoise == false)
                {
                    mSpectrumAnalyzer.ReferenceLevel_dBm = (-10);
                    MiscUtils.sleep(mWaitTime);
                    mSpectrumAnalyzer.FrequencySpan_MHz = (0.0003);
                    MiscUtils.sleep(mWaitTime);

                    mSpectrumAnalyzer.TakeSweep();
                    mSpectrumAnalyzer.MarkerToPeak();
                    MiscUtils.sleep(mWaitTime);
                    mSpectrumAnalyzer.MarkerToCenter();
                    MiscUtils.sleep(mWaitTime);

                    delaySA = mMeasDelaySA;
                    tempSawNoise = true;
                }
                // A reading equal to the current minimum extends the flat bottom: stepStop moves
                // to the present latch value. This is skipped while V17 is still within one delta
                // of the 32768 start.
                if (ampl == min && V17 > mBaseVernier + delta)
                {
                    stepStop = V17;
                }
                // A new minimum restarts the flat bottom at this latch value and clears its end.
                if (ampl < min)
                {
                    min = ampl;
                    stepStart = V17;
                    stepStop = 0;
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "P51=" + V17 + " Amp=" + ampl + " Min=" + min + " St=" + stepStart + " Stp=" + stepStop);

                // The level has climbed past the null by more than 3 while still below 0. The
                // stage fails unless the minimum reached -52 or lower.
                if (ampl > min + 3 && ampl < 0)
                {
                    if (min > -52)
                    {

                        LoggingUtils.logErrorMessage("PerformFracNOutOfBandCal()", "Unable to achieve proper Bessel null level.");
                        return false;
                    }
                    exitWhileFinished = true;
                    // With no flat bottom, the single minimum point is used. Otherwise the
                    // midpoint is used; for example, stepStart 33600 and stepStop 33610 give
                    // 33605.
                    if (stepStop == 0)
                    {
                        V17 = stepStart;
                    }
                    else
                    {
                        V17 = MiscUtils.pround((stepStart + stepStop) / 2, 0);
                    }
                }
            }

            mDut.WriteLatch("SYNTH: PRESTO_51", V17);
            MiscUtils.sleep(mWaitTime);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Putting FN PLL switch back to normal BW...");
            mDut.WriteDevice("DIAG:MFG \"FM_CAL,0\";");

            // Mfn is the chosen latch value over 65536. Kpxob is 6.4e6 / (Mfn * Kv * 2^p). For
            // example, 32768, Kv 1e8 and p = -2 give 6.4e6 / (0.5 * 1e8 * 0.25) = 0.512, and Kgx =
            // 0.512 / mKpxIb.
            mPresto51 = V17;
            double mPowerOfTwoFracNdividedByFM = mPresto51 / Math.Pow(2, 16);
            mMfnOb = mPowerOfTwoFracNdividedByFM;

            // Perorm calculation
            double mKpxObCalc = 6.4e6 / (1.0 * mPowerOfTwoFracNdividedByFM * mKvFracN * Math.Pow(2, powerOfTwo));
            double mKgxCalc = mKpxObCalc / mKpxIb;
            mKgxOb = mKgxCalc;

            // flatten the array
            mYoFmGainArray[0] = (1 / mKgxCalc);
            // Cells 0 to 3 all receive the same 1/Kgx, so the array must hold at least four
            // entries or the List indexer throws.
            mYoFmGainArray[1] = (1 / mKgxCalc);
            mYoFmGainArray[2] = (1 / mKgxCalc);
            mYoFmGainArray[3] = (1 / mKgxCalc);

            // These latch reads feed only the log lines below.
            double V15 = mDut.ReadLatch("SYNTH: PRESTO_39");
            double V16 = mDut.ReadLatch("SYNTH: PRESTO_50");
            double readPresto51 = mDut.ReadLatch("SYNTH: PRESTO_51");
            double V18 = mDut.ReadLatch("SYNTH: PRESTO_52");
            double cAtten17 = mDut.ReadLatch("SYNTH: FM_ATTEN");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "               V: " + 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Kv FracN: " + mKvFracN);
            // Some log labels differ from their values: "Kpx calc" prints mKpxIb and "Kpxob"
            // prints readAbus.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Kpx calc: " + mKpxIb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "           Kpxob: " + readAbus);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Kpxob calc: " + mKpxObCalc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "         Kgx_calc: " + mKgxCalc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "1/Kgx_calc(array): " + 1 / mKgxCalc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "           Mfn_ob: " + mPowerOfTwoFracNdividedByFM);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "           Pfn_ob: " + powerOfTwo);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "         FM Atten: " + cAtten + " dB");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "________________________________________");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Latch values for FM OB cal");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Presto39 FW: " + V15);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Presto50 FW: " + V16);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Presto51   : " + readPresto51);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Presto52   : " + V18);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, " SYNTH: FM_ATTEN   : " + fmAttenValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, " SYNTH: FM ATTEN FW: " + cAtten17);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "   DUT DEV: 100 KHz");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "  Mod Freq: 41.5835 kHz");
            return true;

        }

        /// <summary>
        /// Set the FM DEV on the DUT to 3.2 MHz then set
        /// the 2.2299652 MHz modulation signal using the
        /// function generator and perform nulling using
        /// the YO test point to do the YO out-of-band FM cals
        /// </summary>
        private bool PerformYoOutOfBandCal()
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Performing YO OB Cal");
            this.PauseService.Check(this);
            // Second of the two progress steps set in UserRun.
            this.IncrementProgress();

            //Main setup
            //Loop lock needs to be off (relock to 0) since we are applying an external modulation signal
            mDut.WriteDevice("DIAG:MFG \"RELOCK,0\";");
            // 3.2 MHz deviation with a 2 MHz span in linear scale. From here on, amplitudes are
            // linear marker values compared as ratios.
            mDut.WriteDevice(":SOUR:FM1:DEV 3.2 MHZ");
            mSpectrumAnalyzer.FrequencySpan_MHz = 2.0;
            mSpectrumAnalyzer.VerticalScaleType = "LIN";
            MiscUtils.sleep(mWaitTime);

            // find the carrier peak and move it to the center of the analyzer
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();
            MiscUtils.sleep(mWaitTime);


            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "Sine";
            double desiredVoltageRms = 0.7071;
            mFunctionGenerator.WaveformFrequency_kHz = 2229.965;
            // The generator is set to 2 Vpp before ResolveVoltage drives it to 0.7071 V rms at
            // 2229.965 kHz.
            mFunctionGenerator.WaveformAmplitude_Vpp = 2;
            if (!mFunctionGenerator.ResolveVoltage(desiredVoltageRms, mIterationToleranceRms, out mVoltageReadingRms))
            {
                return false;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "RMS Voltage supplied to DUT at DVM is " + mVoltageReadingRms);

            // These latch reads feed only the log lines at the end of this stage.
            double V15 = mDut.ReadLatch("SYNTH: PRESTO_39");
            double V16 = mDut.ReadLatch("SYNTH: PRESTO_50");
            double cAtten17 = mDut.ReadLatch("SYNTH: FM_ATTEN");
            // Rewrites the PRESTO_51 value found by the FracN stage, since InitializeDutAndETE ran
            // between the stages. The read-back is only logged.
            double V17 = mPresto51;
             
            mDut.WriteLatch("SYNTH: PRESTO_51", V17);
            MiscUtils.sleep(mWaitTime);
            double readPresto51 = mDut.ReadLatch("SYNTH: PRESTO_51");

            // The YO gain DAC is held at 0 while the attenuation is chosen. It is written at 0
            // again through minFreqComp before the first sweep.
            mDut.WriteLatch("YO: FM_GAIN_DAC", 0);
            MiscUtils.sleep(mWaitTime);


            // for the YO test, we require the FracN -out-of-band data... the same test that is done for
            // fracN out of band, only the data is stored in a different array and used in a different calculation.
            // If the fracN process was run for all 4 modes, there is a data array for each of the 4 modes...
            // so if ML or low band is being calibrated, just use the first row.
            double mMfnOb = this.mMfnOb;

            double mKpxIb = this.mKpxIb;
            double mKgxOb = this.mKgxOb;
            // second, we need the kv for our new cal?
            // actually, we probably don't use the KV of the array, but we need the other numbers such
            // as hte Count, etc...  Lets place it here in case we need it
            double mKvYo = 1;

            // Used only in the log line that reports it as Kvyo in MHz/V.
            double modFreq = 500000;


            // third, we need to calculate the out of band value that was previously caluculated,
            // but this time we will need to recalc it using the MFN_OB value as opposed to the
            // MFN values used for the fracN OB calcs.
            double desiredVoltage = 0.5;
            double mYoFreqGoalHz = 3.2e7;

            // Pyo = log2(1.28e7 / (mKvYo * Mfn * 0.5 * 3.2e7 * mKpxIb * mKgxOb)), rounded. Because
            // mKpxIb * mKgxOb equals the Kpxob from the first stage, the denominator is Mfn *
            // 1.6e7 * Kpxob.
            int powerOfTwoModFreq = (int)MiscUtils.pround((Math.Log(1.28e7 / (mKvYo * mMfnOb * desiredVoltage * mYoFreqGoalHz * mKpxIb * mKgxOb)) / Math.Log(2.0)), 0);
            // The attenuation is -6 * Pyo; for example, Pyo = -3 gives 18 dB. Only Pyo from -17 to
            // 0 maps to a latch value, and anything else throws.
            int ctnYoObAtten = -(powerOfTwoModFreq * 6);
            int fmAttenValue = PsgFmYoObAttenToLatchValue(ctnYoObAtten);
            mDut.WriteLatch("YO: FM_ATTEN", fmAttenValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Pyo = " + powerOfTwoModFreq);

            mSpectrumAnalyzer.FrequencySpan_MHz = (2.0);
            MiscUtils.sleep(mWaitTime);

            mSpectrumAnalyzer.VerticalScaleType = "LIN";
            MiscUtils.sleep(mWaitTime);


            double minFreqComp = 0;

            mDut.WriteLatch("YO: FM_GAIN_DAC", minFreqComp);
            MiscUtils.sleep(mWaitTime);

            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.PeakSearchThreshold = (0.01);
            mSpectrumAnalyzer.MarkerToCenter();
            

            // Widened to 5 MHz after centering. That spans ±2.5 MHz, so the first sidebands at
            // about ±2.23 MHz stay on screen.
            mSpectrumAnalyzer.FrequencySpan_MHz = (5.0);

            double ampl;
            double ampl_sideband;
            bool exitCondition1 = false;
            bool usingIBDelay = false;
            // The loop compares the carrier with the sideband on its right. If the sideband is
            // larger, 6 dB is added and the reading is repeated. If the carrier is more than twice
            // the sideband, 6 dB is taken off and the reading is repeated; once attenuation has
            // been added, it stops there instead. The attenuation can step past 102 dB or below 0,
            // and the map then throws.
            do
            {
                this.PauseService.Check(this);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO: FM_ATTEN = " + ctnYoObAtten);

                // The marker sits on the carrier, found by peak search before the loop or moved
                // back left at the end of the previous pass. It then steps to the right sideband
                // and back, so the next MarkerRead is the carrier again.
                mSpectrumAnalyzer.TakeSweep();
                ampl = mSpectrumAnalyzer.MarkerRead();
                MiscUtils.sleep(mWaitTime);
                mSpectrumAnalyzer.MarkerToNextPeakRight();
                ampl_sideband = mSpectrumAnalyzer.MarkerRead();

                mSpectrumAnalyzer.MarkerToNextPeakLeft();
                // 0.15 is a linear marker floor; a carrier below it ends the stage with false.
                if (ampl < 0.15)
                {
                    LoggingUtils.logErrorMessage("PerformYoOutOfBandCal()", "No carrier found, possible unlock.");
                    return false;
                }
                // Example: carrier 0.3 against sideband 0.4 raises 18 dB to 24 dB, marks that
                // attenuation was added, and repeats the reading.
                if (ampl < ampl_sideband)
                {
                    ctnYoObAtten = ctnYoObAtten + 6;
                    usingIBDelay = true;
                    fmAttenValue = PsgFmYoObAttenToLatchValue(ctnYoObAtten);
                    mDut.WriteLatch("YO: FM_ATTEN", fmAttenValue);
                    MiscUtils.sleep(mMeasDelaySA);
                }
                // Example: carrier 0.5 against sideband 0.2 is more than twice the sideband.
                // Before any attenuation has been added, 6 dB is removed and the reading repeats.
                // Once attenuation has been added, the loop ends without a change.
                if (ampl > 2 * ampl_sideband)
                {
                    if (!usingIBDelay)
                    {
                        ctnYoObAtten = ctnYoObAtten - 6;
                        fmAttenValue = PsgFmYoObAttenToLatchValue(ctnYoObAtten);
                        mDut.WriteLatch("YO: FM_ATTEN", fmAttenValue);
                        MiscUtils.sleep(mMeasDelaySA);
                    }
                    exitCondition1 = true;
                }
            } while (ampl < ampl_sideband || (ampl > 2 * ampl_sideband && !(exitCondition1 && usingIBDelay)));


            // The gain sweep starts from the DAC value read back after writing 200. The first step
            // adds 40, so the first reading is taken at 240.
            int freqCompGoalDac = 200;
            mDut.WriteLatch("YO: FM_GAIN_DAC", freqCompGoalDac);
            MiscUtils.sleep(mWaitTime);

            minFreqComp = mDut.ReadLatch("YO: FM_GAIN_DAC");

            // defCompCounter counts the current run of readings where carrier and sideband nearly
            // match. octetCounter counts the readings since that run ended. badOctetCounter keeps
            // the length of the gap before the run, and maxAmpl keeps the best run length.
            int defCompCounter = 0;
            int octetCounter = 0;
            int badOctetCounter = 0;
            double stepDac = 40;
            double maxAmpl = 0;
            double closeCalReading = 0;
            double stepAt = 0;
            double maxDac = 0;
            double deltaReading;
            do
            {
                this.PauseService.Check(this);
                minFreqComp = minFreqComp + stepDac;
                mDut.WriteLatch("YO: FM_GAIN_DAC", minFreqComp);
                MiscUtils.sleep(mWaitTime);
                mSpectrumAnalyzer.TakeSweep();
                // Only the first pass searches for the peak. Later passes step left from the right
                // sideband, where the previous pass left the marker.
                if (minFreqComp == freqCompGoalDac + stepDac)
                {
                    mSpectrumAnalyzer.MarkerToPeak();
                }
                else
                {
                    mSpectrumAnalyzer.MarkerToNextPeakLeft();
                }
                ampl = mSpectrumAnalyzer.MarkerRead();
                mSpectrumAnalyzer.MarkerToNextPeakRight();
                ampl_sideband = mSpectrumAnalyzer.MarkerRead();
                deltaReading = ampl - ampl_sideband;
                double absVal = Math.Abs(deltaReading);
                // The next DAC step depends on how far apart carrier and sideband are: for
                // example, a difference of 0.05 gives 10 and 0.2 gives 50. In-window readings,
                // under 0.003, fall under the 0.01 band, so consecutive in-window readings are 1
                // DAC code apart.
                if (absVal < 0.01)
                {
                    stepDac = 1;
                }
                else if (absVal < 0.1)
                {
                    stepDac = 10;
                }
                else
                {
                    stepDac = 50;
                }

                if (absVal < 0.003)
                {
                    defCompCounter++;
                    // The first in-window reading of a run records its DAC value and stores the
                    // length of the gap before it.
                    if (defCompCounter == 1)
                    {
                        stepAt = minFreqComp;
                        badOctetCounter = octetCounter;
                        octetCounter = 0;
                    }
                }
                else
                {
                    octetCounter++;
                    if (defCompCounter > 0)
                    {
                        // When a run ends and the gap before it was longer than the run, or longer
                        // than 3, the run replaces the best one only if it is longer. A shorter
                        // gap instead merges the gap and the run into maxAmpl, keeping the earlier
                        // start if one exists.
                        if (badOctetCounter > defCompCounter)
                        {
                            if (defCompCounter > maxAmpl)
                            {
                                maxAmpl = defCompCounter;
                                closeCalReading = stepAt;
                            }
                        }
                        else
                        {
                            if (badOctetCounter > 3)
                            {
                                if (defCompCounter > maxAmpl)
                                {
                                    maxAmpl = defCompCounter;
                                    closeCalReading = stepAt;
                                }
                            }
                            else
                            {
                                maxAmpl = maxAmpl + badOctetCounter + defCompCounter;
                                if (closeCalReading == 0)
                                {
                                    closeCalReading = stepAt;
                                }
                            }
                        }
                        defCompCounter = 0;
                    }
                }
                // 4095 is the top of the range checked here. The over-range value has already been
                // written once by the time this returns false.
                if (minFreqComp > 4095)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "YO: FM_GAIN_DAC overrange condition: " + minFreqComp);
                    return false;
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Dac=" + minFreqComp + " Amp=" + ampl + " SB=" + ampl_sideband + " Ct=" + defCompCounter + " Oct=" + octetCounter);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Delta = " + deltaReading + " st cal =" + closeCalReading + " st=" + stepAt + " max= " + maxAmpl);
            } while (deltaReading >= -.005);

            // The DAC is set at the middle of the best run. For example, a run starting at 1500
            // with 5 readings gives 1500 + 2 = 1502.
            maxDac = closeCalReading + MiscUtils.pround((maxAmpl - 1) / 2, 0);

            // stepAt stays 0 only if no reading ever fell inside the 0.003 window.
            if (stepAt == 0)
            {
                LoggingUtils.logErrorMessage("PerformYoOutOfBandCal()", "Signal too noisy to measure within target window.");
                return false;
            }

            mDut.WriteLatch("YO: FM_GAIN_DAC", maxDac);
            MiscUtils.sleep(mWaitTime);

            // Maps the DAC onto 0.5 to just under 1.0. For example, 1502 gives (0.3667 + 1) / 2 ≈
            // 0.6833.
            double modFreqYo = (maxDac / 4096.0 + 1.0) / 2.0;

            // Both comp latches are read only for the log.
            double fmFreqCompL = mDut.ReadLatch("YO: FM_FREQ_COMP_L");
            double fmFreqCompH = mDut.ReadLatch("YO: FM_FREQ_COMP_H");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "              V:  " + mKvYo);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "           Kvyo: " + (modFreq / 1e6) + " MHz/V");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Kpx calc: " + mKpxIb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Kgx calc: " + mKgxOb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "         Mfn_ob: " + mMfnOb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "    YO Fm Atten: " + ctnYoObAtten + "dB");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "            Myo: " + desiredVoltage);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Myo Calc: " + modFreqYo);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "            Pyo: " + powerOfTwoModFreq);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, " YO FM Gain DAC: " + maxDac);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "     DUT FM DEV:  3.2 MHz");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Mod Freq:  2.2299652 MHz");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "_____________________________________________");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Latch settings for reduced 18 dB in MODE B...");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Presto 39 FW    : " + V15);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Presto 50 FW    : " + V16);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Presto 51 FW    : " + readPresto51);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Presto 51 FM OB : " + V17);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, " Synth FM Atten FW    : " + cAtten17);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "   YO: FM ATTEN       : " + fmAttenValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO: FM GAIN DAC       : " + maxDac);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO: FM_FREQ_COMP_H =" + fmFreqCompH + " (Current default)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO: FM_FREQ_COMP_L =" + fmFreqCompL + " (Current default)");

            // Deviation returns to 100 kHz before the final attenuation and gain are computed.
            mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");

            readPresto51 = mPresto51;

            mKpxIb = this.mKpxIb;
            mKgxOb = this.mKgxOb;

            // Adds 30 dB to the YO attenuation found above, so that value must be 72 or less, or
            // the map throws.
            double ctnFmAtten = PsgFmYoObAttenToLatchValue(ctnYoObAtten + 30);
            mDut.WriteLatch("YO: FM_ATTEN", ctnFmAtten);
            MiscUtils.sleep(mWaitTime);

            // Integer division. For example, 18 + 30 = 48 gives -8, and 2^-8 = 0.00390625.
            int val7 = -((ctnYoObAtten + 30) / 6);
            // kf = 1e5 / (Mfn * Myo * 2^val7 * mKpxIb * mKgxOb * 0.25). For example, 0.5, 0.6833,
            // 2^-8 and a Kpxob of 0.512 give about 5.85e8.
            double kf = 100000.0 / (mMfnOb * modFreqYo * Math.Pow(2.0, val7) * mKpxIb * mKgxOb * 0.25);
            // Writing cell 4 needs at least five entries in the array.
            mYoObGainArray[4] = (1 / kf);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "_______________________________________________");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Latch settings for returning to MODE A...");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "      Presto 51: " + readPresto51);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "   YO: FM ATTEN: " + ctnFmAtten);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "YO: FM GAIN DAC: " + maxDac);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "FM Atten + 30 = " + (ctnYoObAtten + 30) + " dB");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "            Kf : " + kf);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "  1/Kf (array) : " + (1 / kf));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Kgx_calc: " + mKgxOb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "       Kpx calc: " + mKpxIb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "         Mfn ob: " + mMfnOb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "        Myo cal: " + modFreqYo);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "           2^-P: " + Math.Pow(2.0, val7));

            // Restores LOG scale on success. UserCleanup sets it again.
            mSpectrumAnalyzer.VerticalScaleType = "LOG";
            return true;
        }


        /// <summary>
        /// Returns the presto latch value corresponding to the attenuation
        /// setting
        /// </summary>
        private int PsgFmAttenToLatchValue(int atten)
        {
            int num;
            switch (atten)
            {
                case 0:
                    {
                        num = 0xE0;
                        break;
                    }
                case 6:
                    {
                        num = 0xE1;
                        break;
                    }
                case 12:
                    {
                        num = 0xD0;
                        break;
                    }
                case 18:
                    {
                        num = 0xD1;
                        break;
                    }
                case 24:
                    {
                        num = 0xB0;
                        break;
                    }
                case 30:
                    {
                        num = 0xB1;
                        break;
                    }
                case 36:
                    {
                        num = 0x70;
                        break;
                    }
                case 42:
                    {
                        num = 0x71;
                        break;
                    }
                case 48:
                    {
                        num = 0x72;
                        break;
                    }
                case 54:
                    {
                        num = 0x73;
                        break;
                    }
                case 60:
                    {
                        num = 0x74;
                        break;
                    }
                case 66:
                    {
                        num = 0x75;
                        break;
                    }
                case 72:
                    {
                        num = 0x76;
                        break;
                    }
                case 78:
                    {
                        num = 0x77;
                        break;
                    }
                case 84:
                    {
                        num = 0x7C;
                        break;
                    }
                case 90:
                    {
                        num = 0x7D;
                        break;
                    }
                case 96:
                    {
                        num = 0x7E;
                        break;
                    }
                case 102:
                    {
                        num = 0x7F;
                        break;
                    }
                default:
                    {
                        throw new Exception("Unexpected attenuation value of " + atten + " encountered in PsgFmAttenToLatchValue");
                    }
            }
            return num;
        }

        /// <summary>
        /// Returns the presto latch value corresponding to the attenuation
        /// setting
        /// </summary>
        private int PsgFmYoObAttenToLatchValue(int atten)
        {
            int num;
            switch (atten)
            {
                case 0:
                    {
                        num = 0x0E;
                        break;
                    }
                case 6:
                    {
                        num = 0x1E;
                        break;
                    }
                case 12:
                    {
                        num = 0x0D;
                        break;
                    }
                case 18:
                    {
                        num = 0x1D;
                        break;
                    }
                case 24:
                    {
                        num = 0x0B;
                        break;
                    }
                case 30:
                    {
                        num = 0x1B;
                        break;
                    }
                case 36:
                    {
                        num = 0x07;
                        break;
                    }
                case 42:
                    {
                        num = 0x17;
                        break;
                    }
                case 48:
                    {
                        num = 0x27;
                        break;
                    }
                case 54:
                    {
                        num = 0x37;
                        break;
                    }
                case 60:
                    {
                        num = 0x47;
                        break;
                    }
                case 66:
                    {
                        num = 0x57;
                        break;
                    }
                case 72:
                    {
                        num = 0x67;
                        break;
                    }
                case 78:
                    {
                        num = 0x77;
                        break;
                    }
                case 84:
                    {
                        num = 0xC7;
                        break;
                    }
                case 90:
                    {
                        num = 0xD7;
                        break;
                    }
                case 96:
                    {
                        num = 0xE7;
                        break;
                    }
                case 102:
                    {
                        num = 0xF7;
                        break;
                    }
                default:
                    {
                        throw new Exception("Unexpected attenuation value of " + atten + " encountered in PsgFmYoObAttenToLatchValue");
                    }
            }
            return num;
        }



    }
}
