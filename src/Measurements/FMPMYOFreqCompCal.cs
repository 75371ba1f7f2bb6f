/*
 * Calibrates two FM frequency-compensation latches on the source's YO path by comparing FM
 * sideband levels on a spectrum analyzer at three modulation rates, then saves the chosen latch
 * values into a calibration array. UserAssemble obtains the function generator, DMM and spectrum
 * analyzer and wraps the first two in a DMM-corrected generator. UserSetup must run next: it picks
 * the carrier frequency and deviation ratio from the UNY/HNY options, sets up external AC-coupled
 * FM, and opens the calibration array. UserRun drives PerformFMPMYOFreqCompCal, which calls
 * MeasureSidebandDelta for each reading and stores the result only if both final deltas are within
 * limits.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(490, "FM PM Frequency Compensation Cal", OperationTypeEnum.Normal, OperationRecoverTypeEnum.Normal)]
    [DesignerCategory("Code")]
    public class FMPMYOFreqCompCal : PsgAdjustmentBase
    {
        private const string mTestName = "FM PM Frequency Compensation Cal";

        // Cal File Path/Key Definitions
        private const string mYOConstArrayName = "FREQ YO CONST";

        // Adjustment Values
        private double Fng_vrms = 0.7071;
        /// <summary>
        /// Tolerance handed to ResolveVoltage when the DMM-corrected generator is trimmed to
        /// Fng_vrms.
        /// </summary>
        private double mTolerance = 0.0002;
        /// <summary>
        /// Stays NaN until UserSetup sets it to 1.4 (UNY/HNY) or 2.0; the requested FM deviation in
        /// kHz is each modulation rate divided by this ratio.
        /// </summary>
        private double mDevRateRatio = Double.NaN;
        /// <summary>
        /// Carrier frequency used for both the source and the analyzer centre, also chosen in
        /// UserSetup.
        /// </summary>
        private double mFrequency_MHz = Double.NaN;

        /// <summary>
        /// Chooses between the relock/loop-open latch path and the SMP latch path when the YO loop
        /// is opened and restored.
        /// </summary>
        private bool mHasOptionUNYorHNY;
        /// <summary>
        /// Settling time in milliseconds after each compensation latch write, before the next
        /// sideband reading.
        /// </summary>
        private int mWaitTime = 700;

        /// <summary>
        /// Opened read/write in UserSetup; only indices 5 and 6 are written, and only after a
        /// passing calibration.
        /// </summary>
        private List<double> mYOConstArray;

        // Resources
        [Resource(ResourceKind.Submodule, "FuncGen", true)]
        private IFunctionGenerator mFg;

        /// <summary>
        /// The fields are also fetched explicitly in UserAssemble, so they hold values before
        /// UserSetup uses them.
        /// </summary>
        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        [Resource(ResourceKind.Submodule, "DMM", true)]
        private IDigitalMultiMeter mDmm;
        /// <summary>
        /// Combines the function generator with the DMM so its output can be trimmed to a measured
        /// voltage; built in UserAssemble, so any use before assembly would find it null.
        /// </summary>
        private DmmCorrectedFunctionGenerator mFunctionGenerator;
        //---------------------------------------------------------------------------
		//          Constructors
		//---------------------------------------------------------------------------
		#region Constructors
		/// <summary>
		///		The default constructor used by the GUI to create an instance of this
		///		system at design-time.
		/// </summary>
		public FMPMYOFreqCompCal(IContainer container) : base(container)
		{
		}

		/// <summary>
		///		The constructor used to create an instance of this system at run-time
		///		by the framework.
		/// </summary>
		public FMPMYOFreqCompCal() : base()
		{
		}
		#endregion

		//---------------------------------------------------------------------------
		//                      Measurement Methods
		//---------------------------------------------------------------------------
		#region Measurement Methods

		/// <summary>
		///		The Assemble method validates whether the user has enterred all
		///		of the required parameters and system configuration options,
		///		and that the system is ready to be setup.
		///		
		///		If the validation fails, this method should throw an exception.
		/// </summary>
		protected override void UserAssemble()
		{
            // The base assembly runs first, before this class fetches its own submodules.
            base.UserAssemble();
            mFg = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mDmm = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);

            // Must follow the two lookups above because it wraps the generator and DMM that they
            // return.
            mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);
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
            // Base setup runs first so the shared DUT state used below is available.
            base.UserSetup();

            // An option check picks the operating point: UNY or HNY gives 2000 MHz and ratio 1.4,
            // any other unit gives 1000 MHz and ratio 2.0.
            if (mDut.OptionPresent("UNY") || mDut.OptionPresent("HNY"))
            {
                mHasOptionUNYorHNY = true;
                mDevRateRatio = 1.4;
                mFrequency_MHz = 2000;
            }
            else
            {
                mHasOptionUNYorHNY = false;
                mDevRateRatio = 2.0;
                mFrequency_MHz = 1000;
            }

            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0;
            mDut.Frequency_MHz = mFrequency_MHz;

            // The FM source is external input 1 with AC coupling, and FM is switched on so the
            // generator's sine produces sidebands.
            mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:FM1:EXT1:COUP AC");
            mDut.WriteDevice(":SOUR:FM1:STAT ON");

            mDut.RFState = true;

            // The generator starts as a 2 Vpp sine; its frequency and trimmed amplitude are set
            // later in each pass.
            mFunctionGenerator.Reset();
            mFunctionGenerator.WaveformType = "Sine";
            mFunctionGenerator.WaveformAmplitude_Vpp = 2.0;

            // The analyzer does one sweep over a 10 MHz span around the carrier so the reference
            // level can be derived from the measured peak.
            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.Frequency_MHz = mFrequency_MHz;
            mSpectrumAnalyzer.FrequencySpan_MHz = 10;
            mSpectrumAnalyzer.ReferenceLevel_dBm = 15;
            mSpectrumAnalyzer.MarkerType = "Normal";
            mSpectrumAnalyzer.SweepContinuousState = false;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.ReferenceLevel_dBm = mSpectrumAnalyzer.MarkerRead();
            double peak = mSpectrumAnalyzer.MarkerRead();
            // Sets the reference level 1 dB above the carrier peak; for example, a 0 dBm peak
            // gives a +1 dBm reference.
            mSpectrumAnalyzer.ReferenceLevel_dBm = peak + 1.0;
            mSpectrumAnalyzer.NumAverages = 3;
            // Peak searches ignore anything below -45, so sidebands weaker than that cannot be
            // marked.
            mSpectrumAnalyzer.PeakSearchThreshold = -45.0;
            mSpectrumAnalyzer.YScale_dB = 2.0;
            MiscUtils.sleep(200);

            // Opened here, so UserSetup must run before UserRun; PerformFMPMYOFreqCompCal writes
            // into this list.
            mYOConstArray = GetCalArrayForReadWrite(mYOConstArrayName);
            ((IInstrument)mDut).ClearErrorQueue();
		}

		/// <summary>
		///		The Cleanup method return the system to a known safe state, and
		///		should place the test system in a state suitable for running a 
		///		completely different measurement - akin to a 'shutdown'.
		/// </summary>
		protected override void UserCleanup()
		{
            // Restore generic instrument settings
            ((IInstrument)mDut).Reset();
            // The DUT and the function generator are both reset before the base cleanup runs,
            // whether or not the calibration passed.
            mFunctionGenerator.Reset();

            base.UserCleanup();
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
            // No run arguments are accepted; any non-empty array throws before the instruments are
            // touched.
            if ((vars != null) && (vars.Length > 0))
			{
                throw new Exception("Unexpected arguments passed to run method for FM PM Frequency Compensation Cal");
			}
			
            // A false result covers both an out-of-limit calibration and a failed sideband
            // reading; UpdateStatus turns it into the Status returned here.
            bool cal = PerformFMPMYOFreqCompCal();

            // Update software status
            base.UpdateStatus(cal);

			return Status;
		}
		#endregion

        /// <summary>
        /// Runs two passes; each measures a reference sideband delta at 100 kHz, then tries Lo
        /// latch values 0–3 at 500 kHz and Hi latch values 0–3 at 2000 kHz. It keeps, for each
        /// latch, the value whose delta comes closest to the reference.
        /// </summary>
        private bool PerformFMPMYOFreqCompCal()
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Performing FM PM Frequency Compensation Cal");

            double fngMidDev_kHz = 100;
            // With ratio 2.0 this gives 100 / 2.0 = 50, sent as a 50 kHz deviation; with 1.4 it
            // gives about 71.43.
            double fngMidDev_Vpk = fngMidDev_kHz / mDevRateRatio;
            double fngHiDev_kHz = 500;
            double fngHiDev_Vpk = fngHiDev_kHz / mDevRateRatio;
            double fngLoDev_kHz = 2000;
            double fngLoDev_Vpk = fngLoDev_kHz / mDevRateRatio;

            double fngMidAmp_Vpk = 0;
            double fngLoAmp_Vpk = 0;
            double fngHiAmp_Vpk = 0;

            // Both latches start at 2, so the Lo search in pass 1 runs with the Hi latch at 2.
            double loLatchValue = 0;
            double hiLatchValue = 2;

            double refSidebandDelta = 0;
            double sidebandDelta = 0;
            double loSidebandDelta = 0;
            double hiSidebandDelta = 0;

            double attachDetachAttenuation = 0.0;      
            
            PauseService.Check(this);

            // The YO loop is opened one of two ways here; the matching restore follows the two
            // passes.
            if (mHasOptionUNYorHNY)
            {
                ((IInstrument)mDut).WriteDevice("DIAG:MFG \"RELOCK,0\";");
                ((ISourceAdjustment)mDut).WriteLatch("OFS: YO_LOOP_OPEN_L", 0);
            }
            else
            {
                mDut.WriteLatch("SMP: H_PRESET_EN", 1);
                mDut.WriteLatch("SMP: L_YOPLL_OPEN", 0);
                mDut.WriteLatch("SMP: YO_PREDAC", 128);
            }

            // Both compensation latches start at 2 before any search.
            mDut.WriteLatch("YO: FM_FREQ_COMP_L", 2);
            mDut.WriteLatch("YO: FM_FREQ_COMP_H", 2);

            // Pass 2 starts with the latch values chosen in pass 1 still written to the DUT, so
            // each search runs with the other latch already adjusted.
            for (int pass = 1; pass <= 2; pass++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Pass Number: " + pass);

                mFunctionGenerator.WaveformFrequency_kHz = fngMidDev_kHz;

                // Only pass 1 trims the generator with the DMM; the amplitude read back is stored
                // and reused in pass 2 at the same modulation rate.
                if (pass == 1)
                {
                    mFunctionGenerator.ResolveVoltage(Fng_vrms, mTolerance, out attachDetachAttenuation);
                    fngMidAmp_Vpk = mFunctionGenerator.WaveformAmplitude_Vrms;
                }
                else
                    mFunctionGenerator.WaveformAmplitude_Vrms = fngMidAmp_Vpk;

                ((ISourceAdjustment)mDut).WriteDevice(":SOUR:FM1:DEV " + fngMidDev_Vpk.ToString(System.Globalization.CultureInfo.InvariantCulture) + " KHZ");

                // UNY/HNY units rewrite the loop-open latch after every deviation change.
                if (mHasOptionUNYorHNY)
                    mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 0);

                MiscUtils.sleep(1000);
                mSpectrumAnalyzer.TakeSweep();
                mSpectrumAnalyzer.MarkerToPeak();
                mSpectrumAnalyzer.MarkerToCenter();
                // The span is five times the modulation rate: 100 kHz gives 0.5 MHz, 500 kHz gives
                // 2.5 MHz, 2000 kHz gives 10 MHz.
                mSpectrumAnalyzer.FrequencySpan_MHz = 5 * fngMidDev_kHz / 1000;

                double spanBW = mSpectrumAnalyzer.ResolutionBandwidth_MHz;
                // Resolution bandwidth is widened to 1.5 times the value the analyzer reports for
                // the new span.
                mSpectrumAnalyzer.ResolutionBandwidth_MHz = 1.5 * spanBW;
                MiscUtils.sleep(1000);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Measuring the FM Freq Comp Ref SB Delta...");

                // A failed reading returns at once, so the loop-restore writes at the end are
                // skipped and only UserCleanup's DUT reset follows.
                if (!MeasureSidebandDelta(out sidebandDelta))
                    return false;

                // All Lo and Hi candidates in this pass are scored by their distance from this
                // value.
                refSidebandDelta = sidebandDelta;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Ref SB Delta:   " + refSidebandDelta);

                mFunctionGenerator.WaveformFrequency_kHz = fngHiDev_kHz;

                if (pass == 1)
                {
                    mFunctionGenerator.ResolveVoltage(Fng_vrms, mTolerance, out attachDetachAttenuation);
                    fngLoAmp_Vpk = mFunctionGenerator.WaveformAmplitude_Vrms;
                }
                else
                    mFunctionGenerator.WaveformAmplitude_Vrms = fngLoAmp_Vpk;

                ((ISourceAdjustment)mDut).WriteDevice(":SOUR:FM1:DEV " + fngHiDev_Vpk.ToString(System.Globalization.CultureInfo.InvariantCulture) + " KHZ");
                mSpectrumAnalyzer.FrequencySpan_MHz = 5 * fngHiDev_kHz / 1000;
                
                if (mHasOptionUNYorHNY)
                    mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 0);

                // Resolution bandwidth is set to 0 before the latch searches, replacing the
                // widened value used for the reference.
                mSpectrumAnalyzer.ResolutionBandwidth_MHz = 0;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Adjusting the YO Freq Comp Lo Latch...");

                // The best delta resets to 0 each pass, so the first candidate must be closer to
                // the reference than 0 is to be kept.
                loSidebandDelta = 0.0;

                for (int loLatch = 0; loLatch <= 3; loLatch++)
                {
                    PauseService.Check(this);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Lo Latch Value: " + loLatch);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Hi Latch Value: " + hiLatchValue);

                    mDut.WriteLatch("YO: FM_FREQ_COMP_L", loLatch);
                    MiscUtils.sleep(mWaitTime);

                    if (!MeasureSidebandDelta(out sidebandDelta))
                        return false;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Lo SB Delta: " + sidebandDelta);

                    // Example: reference -8, candidate -7.5 gives distance 0.5, which beats |0 -
                    // (-8)| = 8, so that latch is kept. If no candidate beats 0, the previous
                    // loLatchValue (0 in pass 1) stays and loSidebandDelta stays 0.
                    if (Math.Abs(sidebandDelta - refSidebandDelta) < Math.Abs(loSidebandDelta - refSidebandDelta))
                    {
                        loSidebandDelta = sidebandDelta;
                        loLatchValue = loLatch;
                    }
                }

                // The best Lo value is written back after the search, because the loop leaves
                // latch 3 in place.
                mDut.WriteLatch("YO: FM_FREQ_COMP_L", loLatchValue);
                MiscUtils.sleep(mWaitTime);
                // The 2000 kHz rate is paired with the Hi latch search; its deviation uses the
                // fngLoDev values.
                mFunctionGenerator.WaveformFrequency_kHz = (fngLoDev_kHz);

                if (pass == 1)
                {
                    mFunctionGenerator.ResolveVoltage(Fng_vrms, mTolerance, out attachDetachAttenuation);
                    fngHiAmp_Vpk = mFunctionGenerator.WaveformAmplitude_Vrms;
                }
                else
                    mFunctionGenerator.WaveformAmplitude_Vrms = fngHiAmp_Vpk;

                ((ISourceAdjustment)mDut).WriteDevice(":SOUR:FM1:DEV " + fngLoDev_Vpk.ToString(System.Globalization.CultureInfo.InvariantCulture) + " KHZ");
                mSpectrumAnalyzer.FrequencySpan_MHz = 5 * fngLoDev_kHz / 1000;

                if (mHasOptionUNYorHNY)
                    mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 0);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Adjusting the YO Freq Comp Hi Latch...");

                // Same reset-to-0 scoring as the Lo search, with the Lo latch fixed at its chosen
                // value.
                hiSidebandDelta = 0;

                for (int hiLatch = 0; hiLatch <= 3; hiLatch++)
                {
                    PauseService.Check(this);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Lo Latch Value: " + loLatchValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Hi Latch Value: " + hiLatch);
                    
                    mDut.WriteLatch("YO: FM_FREQ_COMP_H", hiLatch);
                    MiscUtils.sleep(mWaitTime);

                    if (!MeasureSidebandDelta(out sidebandDelta))
                        return false;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Hi SB Delta: " + sidebandDelta);

                    if (Math.Abs(sidebandDelta - refSidebandDelta) < Math.Abs(hiSidebandDelta - refSidebandDelta))
                    {
                        hiSidebandDelta = sidebandDelta;
                        hiLatchValue = hiLatch;
                    }
                }

                // Writes the best Hi value, replacing latch 3 left by the loop.
                mDut.WriteLatch("YO: FM_FREQ_COMP_H", hiLatchValue);
                MiscUtils.sleep(mWaitTime);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Adjustment Results:");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " Pass Number: " + pass);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " FM Freq Comp Ref SB Delta:   " + refSidebandDelta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " FM Freq Comp Lo SB Delta:    " + loSidebandDelta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " FM Freq Comp Hi SB Delta:    " + hiSidebandDelta);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " FM Freq Comp Lo Latch Value: " + loLatchValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, " FM Freq Comp Hi Latch Value: " + hiLatchValue);
            }

            // Undoes the loop opening done before the passes.
            if (mHasOptionUNYorHNY)
            {
                mDut.WriteDevice("DIAG:MFG \"RELOCK,1\";");
                mDut.WriteLatch("OFS: YO_LOOP_OPEN_L", 1);
            }
            else
            {
                mDut.WriteLatch("SMP: H_PRESET_EN", 0);
                mDut.WriteLatch("SMP: L_YOPLL_OPEN", 1);
            }

            // Both deltas use the results of the last pass only. Example: reference -8, Lo -8.4
            // gives -0.4 (within limit), Hi -9.3 gives -1.3 (fails).
            double deltaDev = loSidebandDelta - refSidebandDelta;
            double deltaSens = hiSidebandDelta - refSidebandDelta;
                                 
            if ((deltaDev < -1.0) || (deltaDev > 1.0) ||
                (deltaSens < -1.0) || (deltaSens > 1.0))
            {
                LoggingUtils.logErrorMessage("PerformFMPMYOFreqCompCal", "The calibration could not achieve specification limits.");
                return false;
            }

            // Only reached when both deltas are within ±1; a failure leaves the calibration array
            // unchanged.
            mYOConstArray[5] = loLatchValue;
            mYOConstArray[6] = hiLatchValue;

            return true;
        }

        /// <summary>
        /// Returns, in sidebandDelta, the average of the right- and left-hand peak levels minus the
        /// carrier peak level, using the current span and modulation.
        /// </summary>
        private bool MeasureSidebandDelta(out double sidebandDelta)
        {
            // Averaging is set to 0 for every reading, overriding the 3 set in UserSetup; six
            // sweeps then run before any marker is read.
            mSpectrumAnalyzer.NumAverages = 0;
            MiscUtils.sleep(100);
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.TakeSweep();
            MiscUtils.sleep(300);

            mSpectrumAnalyzer.MarkerToPeak();
            double markerPeak = mSpectrumAnalyzer.MarkerRead();
            // The carrier is the highest peak and lies between the two sidebands, so from the
            // right-hand peak the marker steps left twice to reach the left-hand sideband.
            mSpectrumAnalyzer.MarkerToNextPeakRight();
            double markedRight = mSpectrumAnalyzer.MarkerRead();
            MiscUtils.sleep(300);

            mSpectrumAnalyzer.MarkerToNextPeakLeft();
            mSpectrumAnalyzer.MarkerToNextPeakLeft();
            double markerLeft = mSpectrumAnalyzer.MarkerRead();

            // Example: carrier -5, right -12, left -14 gives (-12 + -14) / 2 - (-5) = -8.
            sidebandDelta = ((markedRight + markerLeft) / 2) - markerPeak;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp Carrier Level:  " + markerPeak);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp SB Lo Level:    " + markerLeft);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "FM Freq Comp SB Hi Level:    " + markedRight);

            // A carrier below -10 fails the reading, although sidebandDelta has already been
            // assigned.
            if (markerPeak < -10.0)
            {
                LoggingUtils.logErrorMessage("MeasureSidebandDelta", "The RF amplitude level is low.");
                return false;
            }

            // A delta of exactly 0 is treated as the sidebands not being found, and the reading
            // fails.
            if (sidebandDelta == 0.0)
            {
                LoggingUtils.logErrorMessage("MeasureSidebandDelta", "The FM sidebands are off scale.");
                return false;
            }

            return true;
        }
    }
}
