/*
 * Runs a swept calibration of a signal source's ALC modulator and writes the resulting DAC values
 * into the instrument's calibration arrays, one entry per frequency in an RF chain index table.
 * UserRun builds a list of (name, calpath) steps from the adjustment band, product vintage and
 * options, or takes a single step from vars. For each step it presets the instrument with
 * InitializeDut, loads the matching arrays into the shared array fields, and calls one of two
 * routines. CalHighBandAlcModulator iterates gain, linearity and bias DACs together at three power
 * levels; CalibrateAlcOffset nulls the bias DAC at a single power. Both read the frequency window
 * from mMinCalFreq and mMaxCalFreq, so UserRun must set those first, and both commit the edited
 * arrays at the end. mPassStatus is ANDed across steps and points, and a false value ends the run
 * when ReturnImmediatelyUponFailure is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.SetupForms;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Gondor.Base;
using System.Drawing;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// The methods communicate through the fields below rather than through parameters.
    /// UserAssemble decides whether the function generator exists, UserRun sets the window, powers
    /// and arrays, and the private routines then read and edit those same fields.
    /// </summary>
    [CalTestAlgorithm(250, "HB Alc Modulator Cals")]
    [DesignerCategory("Code")]
    public class HbAlcModulatorCal : Agilent.CalTest.Modules.PsgCalibration.Measurements.PsgAdjustmentBase
    {
        #region Class Variables

        // Resources
        [Resource(ResourceKind.Conditional, "FuncGen")]
        IFunctionGenerator mModSource;

        // Class variables
        private double mH18orHtsFreqOffset_Hz = 0.0;
        /// <summary>
        /// Starts true and is ANDed with the result of every minimizeOffset call. It is passed to
        /// every CommitModifiedArrayToDut call and checked after each step and each point.
        /// CalHighBandAlcModulator forces it back to true in two recovery cases. UserRun does not
        /// reset it, so its value carries from one step to the next.
        /// </summary>
        bool mPassStatus = true;
        /// <summary>
        /// Decides whether CalHighBandAlcModulator drives the linearity DAC, stores into
        /// mAlcModLinArray and commits the linearity array. Each calpath branch sets it before
        /// calling that routine.
        /// </summary>
        bool mCalLinearity = true;
        /// <summary>
        /// Table frequencies in Hz (divided by 1e6 wherever MHz is needed). Index i of this list
        /// matches index i of the bias, gain and linearity arrays, so each step reloads it together
        /// with those arrays. It is either the RF CHAIN INDEX table or, on downconverter paths, the
        /// RF DC CHAIN INDEX table.
        /// </summary>
        List<double> mFreqIndexArray;
        /// <summary>
        /// Working copies that are edited in place per index and then committed by name. UserRun
        /// replaces the references on every step, so a routine always writes into whichever arrays
        /// the current calpath loaded.
        /// </summary>
        List<double> mAlcModLinArray;
        List<double> mAlcModGainArray;
        List<double> mAlcModBiasArray;
        /// <summary>
        /// The three powers are amplitudes in dBm, set on the instrument through Amplitude_dBm. The
        /// two window limits are in the same Hz units as mFreqIndexArray, including the
        /// downconverter offset when one applies.
        /// </summary>
        private double mCalPowerLo, mCalPowerMid, mCalPowerHi, mMinCalFreq, mMaxCalFreq;
        /// <summary>
        /// True when any one of four option codes is present. The function generator is only
        /// acquired, reset and used when this flag is true.
        /// </summary>
        private bool mWbIqOption;

        #endregion

        #region Constructors

        public HbAlcModulatorCal(IContainer container) : base(container) { }
        public HbAlcModulatorCal() { }

        #endregion

        #region Lifecycle Methods

        // Abstract methods in base class for custom code
        // User Assemble
        protected override void UserAssemble()
        {
            // The base assembly runs first, because mDut is cast and queried immediately
            // afterwards.
            base.UserAssemble();
            // The result also decides whether the WB IQ steps are added to the run list. Without
            // it, mModSource would stay null and those steps would fail when they set the
            // waveform.
            mWbIqOption = (((ISourceAdjustment)mDut).OptionPresent("016") || ((ISourceAdjustment)mDut).OptionPresent("H16") || ((ISourceAdjustment)mDut).OptionPresent("HBR") || ((ISourceAdjustment)mDut).OptionPresent("HBQ"));
            if (mWbIqOption)
            {
                // Assemble instrument to be used during test. If this is not done, then the resources will not be available to this module.
                mModSource = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator));
            }
        }

        // User Setup
        protected override void UserSetup()
        {
            base.UserSetup();
            // The non-short-circuit & evaluates IsDigital in all cases. The reset happens only
            // when the generator was acquired in UserAssemble and the unit is digital, which are
            // the same conditions under which WB IQ steps are queued.
            if (((ISourceAdjustment)mDut).IsDigital & mWbIqOption)
            {
                mModSource.Reset();
            }

            // Preloads the default table. Every calpath branch in UserRun reloads the table it
            // needs before calibrating, so this value is only a starting point.
            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
        }

        // User Run
        public override PrimaryOutcome UserRun(object[] vars)
        {
            string calpath, cwMode;
            bool calH18Dpt = false;
            // Selects the x00C-specific behaviour: an extra NB hi power row, measured rather than
            // copied BIAS 5 and DC 5 rows, vector linearity turned off, and no 1EU enabling in
            // InitializeDut.
            bool isx00C = (mDut.ProductVintage == PsgProductVintageEnum.Online_E8xxx_5xx);
            List<Object[]> runningList = new List<object[]>();
            // Reset on every run, so a high band or V band run does not keep the 10 GHz
            // downconverter offset left by an earlier low band run. Frequency conversions and
            // graph axes subtract this value.
            mH18orHtsFreqOffset_Hz = 0.0;

            // Build a list of runningLists to run. The band sets the frequency window, also for a
            // step passed in through vars, which then replaces the list.
            {
                // Each band sets the run list together with the window limits. Both routines skip
                // table entries at or below mMinCalFreq and pass over entries above mMaxCalFreq.
                switch (this.AdjustmentBand)
                {
                    case AdjustmentBandEnum.VBand:
                        runningList.Add(new object[] { "VB ALC MOD DRIVER CAL", "CW" });
                        // V band has a single CW driver step, calibrated over 50 to 70 GHz table
                        // frequencies.
                        mMinCalFreq = 50e9;
                        mMaxCalFreq = 70e9;
                        break;

                    // High band always runs the CW driver step. Digital units add bias and vector
                    // steps in list order, and this order matters: "NB VECTOR HI PWR" copies its
                    // BIAS 4 result into BIAS 5 on non-x00C units.
                    case AdjustmentBandEnum.HighBand:
                        // Do H Bands CW
                        runningList.Add(new object[] { "HB ALC MOD DRIVER CAL", "CW" });

                        // Do Digitals if appropriate.
                        if (((ISourceAdjustment)mDut).IsDigital)
                        {
                            runningList.Add(new object[] { "HB ALC MOD BIAS", "CW HI PWR" });
                            runningList.Add(new object[] { "HB ALC MOD DRIVER CAL", "NB VECTOR" });
                            runningList.Add(new object[] { "HB ALC MOD BIAS", "NB VECTOR HI PWR" });

                            if (isx00C)
                                runningList.Add(new object[] { "HB ALC MOD BIAS", "NB VECTOR HI PWR2" });

                            if (mWbIqOption)
                                runningList.Add(new object[] { "HB ALC MOD BIAS", "VECTOR WB IQ" });
                        }
                        // The lower limit is exclusive, because entries at or below it are
                        // skipped.
                        mMinCalFreq = 3.2e9;
                        // The upper limit is capped at 50 GHz. For example, MaxFrequency_MHz =
                        // 40000 gives min(50e9, 40e9) = 40e9 Hz, while a 67000 MHz unit stops at
                        // 50e9 Hz.
                        mMaxCalFreq = Math.Min(50e9, ((ISourceAdjustment)mDut).MaxFrequency_MHz * 1e6);
                        break;

                    // Low band runs only the downconverter steps. Without any of the three options
                    // the list stays empty, nothing is calibrated, and mMinCalFreq and mMaxCalFreq
                    // keep whatever values they had before.
                    default:
                        // Do 20GHz Downconverter if appropriate.
                        if (((ISourceAdjustment)mDut).OptionPresent("H18") || ((ISourceAdjustment)mDut).OptionPresent("018") || ((ISourceAdjustment)mDut).OptionPresent("HTS"))
                        {
                            // The order here is needed: "H18 VECTOR HI PWR 2" on non-x00C units
                            // copies the bias array that "H18 VECTOR HI PWR" has just filled.
                            runningList.Add(new object[] { "LB ALC MOD DRIVER CAL", "H18 ANALOG" });
                            runningList.Add(new object[] { "LB ALC MOD BIAS", "H18 ANALOG HI PWR" });

                            // Do Digitals if appropriate
                            if (((ISourceAdjustment)mDut).IsDigital)
                            {
                                runningList.Add(new object[] { "LB ALC MOD DRIVER CAL", "H18 VECTOR" });
                                runningList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR HI PWR" });
                                runningList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR HI PWR 2" });

                                if (mWbIqOption)
                                    runningList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR WB IQ" });
                            }
                            // Downconverter table frequencies sit 10 GHz above the output
                            // frequency. Every place that sets Frequency_MHz or plots a point
                            // subtracts this offset.
                            this.mH18orHtsFreqOffset_Hz = 10e9;
                            mMinCalFreq = this.mH18orHtsFreqOffset_Hz;
                            // Example: a 3000 MHz unit gives min(3e9, 3.2e9) + 10e9 = 13e9. The
                            // window is then 10 to 13 GHz in table units, which is 0 to 3 GHz at
                            // the output.
                            mMaxCalFreq = Math.Min(((ISourceAdjustment)mDut).MaxFrequency_MHz * 1e6, 3.2e9) + this.mH18orHtsFreqOffset_Hz;
                        }
                        break;
                }
            }
            // A caller-supplied step replaces the list, but the window and offset set by the band
            // switch above still apply. vars[1] must hold one of the calpath strings tested below,
            // because a string that matches none of them calibrates nothing.
            if (vars != null) runningList = new List<object[]> { vars };
            foreach (Object[] vars2 in runningList)
            {
                calpath = Convert.ToString(vars2[1]);
                // The substring test selects the downconverter path both in InitializeDut and in
                // the branch block further down.
                calH18Dpt = calpath.Contains("H18");
                // Any calpath containing "VECTOR" puts the instrument in IQ mode, including the WB
                // IQ and hi power vector rows.
                if (calpath.Contains("VECTOR"))
                    cwMode = "IQ";
                else
                    cwMode = "CW";

                // Only the non-x00C "VECTOR HI PWR 2" step skips the preset, since that step only
                // copies the previous step's results. "NB VECTOR HI PWR2" has no space before the
                // 2, so it does not match this test and is always preset.
                if (isx00C | (!calpath.Contains("VECTOR HI PWR 2")))
                {
                    InitializeDut(cwMode, calH18Dpt);
                }

                // Runs the full gain, linearity and bias iteration. The powers come from
                // SetPloPmidPhi at each point, not from this branch.
                if (calpath == "CW")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating CW Mode Mod Gain and Bias");
                    mCalLinearity = true;
                    // Linearity is forced on here, so the CW step always loads, iterates and
                    // commits ALC MOD LIN.
                    if (mCalLinearity) { mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN"); }
                    mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 1");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalHighBandAlcModulator("ALC MOD BIAS 1", "ALC MOD GAIN", "ALC MOD LIN");
                }
                if (calpath == "CW HI PWR")
                {
                    // The hi power row runs 3 dB above the instrument's high vernier level, using
                    // the same power at every frequency.
                    mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 3.0;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating CW mode Mod Bias Hi Power Rows with H18 Downconverter on");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 2");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS 2");
                }

                // Digital Calibrations
                if (calpath == "NB VECTOR")
                {
                    // Selects the internal digital modulation source before calibrating the vector
                    // rows.
                    mDut.DigModSource = DigModSourceEnum.INT;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Vector Mode Mod Gain and Bias");
                    // Calibrate Hb first
                    mCalPowerLo = -10;
                    mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
                    mCalPowerHi = 5;
                    // Without linearity, the LIN array is loaded but neither edited nor committed,
                    // and the linearity DAC is not touched.
                    mCalLinearity = false;
                    mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN 3");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 3");
                    mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalHighBandAlcModulator("ALC MOD BIAS 3", "ALC MOD GAIN 3", "ALC MOD LIN");
                }
                if (calpath == "NB VECTOR HI PWR")
                {
                    mDut.DigModSource = DigModSourceEnum.INT;
                    // Vector hi power row: 2 dB above the high vernier level.
                    mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 2.0;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias Hi Power Rows");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 4");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS 4");

                    // On non-x00C units BIAS 5 is not measured. It receives a copy of the BIAS 4
                    // values just found and is committed under the same pass status.
                    if (!isx00C)
                    {
                        List<double> alcModBias5;
                        alcModBias5 = GetCalArrayForReadWrite("ALC MOD BIAS 5");
                        for (int i = 0; i < alcModBias5.Count; ++i)
                        {
                            alcModBias5[i] = mAlcModBiasArray[i];
                            // Each copied value is also reported as a result at its table
                            // frequency in MHz.
                            UpdateFrequencyIndexedResult("ALC MOD BIAS 5", mFreqIndexArray[i] / 1e6, alcModBias5[i], "");
                        }
                        CommitModifiedArrayToDut(mPassStatus, "ALC MOD BIAS 5");
                    }
                }
                // This step is only queued for x00C units. It measures the second hi power row 7
                // dB above the high vernier level.
                if (calpath == "NB VECTOR HI PWR2")
                {
                    mDut.DigModSource = DigModSourceEnum.INT;
                    mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 7.0;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias Hi Power Row 2");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 5");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS 5");
                }
                if (calpath == "VECTOR WB IQ")
                {
                    // The function generator feeds the wideband IQ input with a 100 kHz, 0.15 Vrms
                    // sine. mModSource exists only when mWbIqOption is true, and that is the only
                    // case in which this step is queued.
                    this.mModSource.WaveformType = "Sine";
                    this.mModSource.WaveformAmplitude_Vrms = 0.15;
                    this.mModSource.WaveformFrequency_kHz = 100.0;
                    mDut.DigModSource = DigModSourceEnum.WB_IQ;

                    // The WB IQ bias is nulled at the mid vernier power instead of a hi power.
                    mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias in the WB IQ Path");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 6");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalibrateAlcOffset(calpath, mCalPowerMid, "ALC MOD BIAS 6");
                }

                // Every downconverter step reads the RF DC CHAIN INDEX table and the DC arrays,
                // and its frequencies include mH18orHtsFreqOffset_Hz.
                if (calH18Dpt)
                {
                    // H18 CW
                    if (calpath == "H18 ANALOG")
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Analog Mode Mod Gain, Linearity, and Bias");
                        // These three powers are also replaced at each point by SetPloPmidPhi.
                        mCalPowerLo = -10;
                        mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
                        mCalPowerHi = +10;
                        mCalLinearity = true;
                        mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN DC 1");
                        mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN DC 1");
                        mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 1");
                        mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");

                        // When linearity is off, the DC 1 linearity values are seeded from DC 3,
                        // written straight to the instrument, and committed after the gain and
                        // bias iteration.
                        if (!mCalLinearity)
                        {
                            List<double> mAlcModLinArray2 = ((ISourceAdjustment)mDut).GetCalArray("ALC MOD LIN DC 3");
                            for (int i = 0; i < mAlcModLinArray.Count; ++i) { mAlcModLinArray[i] = mAlcModLinArray2[i]; }
                            ((ISourceAdjustment)mDut).WriteCalArray("ALC MOD LIN DC 1", mAlcModLinArray);
                        }
                        CalHighBandAlcModulator("ALC MOD BIAS DC 1", "ALC MOD GAIN DC 1", "ALC MOD LIN DC 1");
                        if (!mCalLinearity) CommitModifiedArrayToDut(mPassStatus, "ALC MOD LIN DC 1");
                    }
                    // H18 Digital Calibrations
                    if (calpath == "H18 VECTOR")
                    {
                        mDut.DigModSource = DigModSourceEnum.INT;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Vector Mode Mod Gain, Linearity and Bias");
                        mCalPowerLo = -10;
                        mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
                        mCalPowerHi = 5;
                        // x00C units calibrate H18 vector gain and bias without linearity. In that
                        // case the LIN array is not reloaded, and mAlcModLinArray, still holding
                        // the previous step's array, is neither edited nor committed.
                        if (isx00C)
                        {
                            mCalLinearity = false;
                        }
                        else
                        {
                            mCalLinearity = true;
                        }
                        mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN DC 3");
                        if (!isx00C)
                        {
                            mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN DC 3");
                        }
                        mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 3");
                        mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                        CalHighBandAlcModulator("ALC MOD BIAS DC 3", "ALC MOD GAIN DC 3", "ALC MOD LIN DC 3");
                    }
                    if (calpath == "H18 VECTOR HI PWR")
                    {
                        mDut.DigModSource = DigModSourceEnum.INT;
                        mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 2.0;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias Hi Power Rows with H18 Downconverter on");
                        mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 4");
                        mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                        CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS DC 4");
                    }
                    // On non-x00C units this step copies the DC 4 bias values from the previous
                    // step into DC 5. On x00C units it measures DC 5 at 7 dB above the high
                    // vernier level.
                    if (calpath == "H18 VECTOR HI PWR 2")
                    {
                        if (!isx00C)
                        {
                            List<double> alcModBias5;
                            alcModBias5 = GetCalArrayForReadWrite("ALC MOD BIAS DC 5");
                            for (int i = 0; i < alcModBias5.Count; ++i)
                            {
                                alcModBias5[i] = mAlcModBiasArray[i];
                                // The reported value is read from mAlcModBiasArray, which equals
                                // the value just copied.
                                UpdateFrequencyIndexedResult("ALC MOD BIAS DC 5", mFreqIndexArray[i] / 1e6, mAlcModBiasArray[i], "");
                            }
                            CommitModifiedArrayToDut(mPassStatus, "ALC MOD BIAS DC 5");
                        }
                        else
                        {
                            mDut.DigModSource = DigModSourceEnum.INT;
                            mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 7.0;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias Hi Power Row 2 with H18 Downconverter on");
                            mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 5");
                            mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                            CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS DC 5");
                        }
                    }
                    if (calpath == "H18 ANALOG HI PWR")
                    {
                        // Analog downconverter hi power row: 3 dB above the high vernier level.
                        mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High) + 3.0;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating CW mode Mod Bias Hi Power Row with H18 Downconverter on");
                        mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 2");
                        mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                        CalibrateAlcOffset(calpath, mCalPowerHi, "ALC MOD BIAS DC 2");
                    }
                    if (calpath == "H18 VECTOR WB IQ")
                    {
                        this.mModSource.WaveformType = "Sine";
                        this.mModSource.WaveformAmplitude_Vrms = 0.15;
                        this.mModSource.WaveformFrequency_kHz = 100.0;	
                        mDut.DigModSource = DigModSourceEnum.WB_IQ;

                        mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Calibrating Digital Mode Mod Bias in the WB IQ Path with H18 Downconverter on");
                        mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 6");
                        mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                        // Same WB IQ nulling as the high band step, but on the downconverter path
                        // with the DC 6 array.
                        CalibrateAlcOffset(calpath, mCalPowerMid, "ALC MOD BIAS DC 6");
                    }
                }
                // Checked after every step, so a failing step stops the remaining steps. Arrays
                // already committed stay committed.
                if (this.ReturnImmediatelyUponFailure & !mPassStatus)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Adjustment failed at: {0}", calpath));
                    break; // Get out of foreach from a failure
                }
            }
            // Returns the base class Status, which UpdateStatus calls inside the routines have
            // been feeding.
            return Status;

        }

        // User Cleanup
        protected override void UserCleanup()
        {
            // Uses the same guard as UserSetup, so Reset is only called on a generator that
            // UserAssemble acquired.
            if (((ISourceAdjustment)mDut).IsDigital & mWbIqOption)
            {
                mModSource.Reset();
            }
            base.UserCleanup();

        }

        #endregion


        #region private methods

        //---------------------------------------------------------------------
        // This method brings the instrument to a well-known state.
        private void InitializeDut(string mode, bool h18orHtsDpt)
        {		
            // Presets the instrument before each step, so no step depends on leftover settings
            // apart from the copy-only HI PWR 2 step.
            PauseService.Check(this);
            mDut.PowerOnPreset();
            // Enabling 1EU is skipped when the option is already present and on the x00C vintage.
            if (!((ISourceAdjustment)mDut).OptionPresent("1EU") & (mDut.ProductVintage != PsgProductVintageEnum.Online_E8xxx_5xx))
            {
                // Enable Peaking Error Messages
                PsgUtilities.EnableOption1EU(mDut);
            }
            ((ISourceAdjustment)mDut).Frequency_MHz = 1000.0;
            // Downconverter steps turn on the HTS wide FM path when HTS is installed, and
            // otherwise the H18 downconverter. All other steps turn the H18 downconverter off.
            if (h18orHtsDpt)
            {
                if (((ISourceAdjustment)mDut).OptionPresent("HTS"))
                {
                    mDut.HTSWideFMPathOn = true;
                }
                else
                {
                    mDut.H18DownConvOn = true;
                }
            }
            else
            {
                mDut.H18DownConvOn = false;
            }

            // The ALC is opened only around the search reset command and is closed again before RF
            // is turned on.
            mDut.AlcOpen = true;
            ((ISourceAdjustment)mDut).WriteDevice("diag:pow:alc:sear:res"); // clear all old values, put us back FRGED
            mDut.AlcOpen = false; // NEED to get door shut to make an output
            ((ISourceAdjustment)mDut).RFState = true; // In calFile, somewhere this gets lost
            // IQ modulation is enabled only for "VECTOR" calpaths. SetPloPmidPhi later reads
            // DigModState to choose powers.
            if (mode == "IQ")
                mDut.DigModState = true; // : SOURCCAL;:IQ:MODulation ON

            ((ISourceAdjustment)mDut).SetVernier(VernierLevelEnum.High);
            // The error queue is cleared last, after every setup command has been sent.
            mDut.ClearErrorQueue(); // Clear cmd len error for o2xx
        }

        /// <summary>
        /// Picks the low, mid and high calibration powers in dBm for an output frequency given in
        /// Hz, and stores them in the shared power fields read by CalHighBandAlcModulator. Example:
        /// a digital unit whose maximum is 40000 MHz, at 10 GHz, gets Lo = -15, Hi = 3 and Mid =
        /// the mid vernier level. Above 70 GHz only Lo is assigned, and Mid and Hi keep their
        /// earlier values.
        /// </summary>
        private void SetPloPmidPhi(double freq_Hz)
        {
            double freqGHz = freq_Hz / 1e9;
            // True if any one of the three option codes is present. It only affects analog points
            // between 20 and 67 GHz.
            bool fOption567or570 = (((ISourceAdjustment)mDut).OptionPresent("550") | ((ISourceAdjustment)mDut).OptionPresent("567") | ((ISourceAdjustment)mDut).OptionPresent("570"));

            //set to opposite of actual ALC opening for greater tolerance
            if (((ISourceAdjustment)mDut).IsDigital)
                mCalPowerLo = -15;
            else
                mCalPowerLo = -20;

            // The band edges are inclusive: exactly 3.2 GHz uses the first branch and exactly 20
            // GHz uses the second.
            if (freqGHz <= 3.2)
            {
                // meta opens at 12
                if ((mDut.ProductVintage == PsgProductVintageEnum.Online_E8xxx_5xx) & mDut.DigModState)
                {
                    // Only x00C units in IQ mode drop the low band high power to 7 dBm. All other
                    // units use 12 dBm.
                    mCalPowerHi = 7;
                }
                else
                {
                    mCalPowerHi = 12;
                }
                // The mid power is capped at 0 dBm. A mid vernier of +4 gives 0 and one of -3
                // gives -3.
                mCalPowerMid = Math.Min(((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid), 0);
            }
            else if (freqGHz <= 20)
            {
                if (mDut.DigModState)
                {
                    // In IQ mode, units whose maximum frequency is above 20000 MHz use 3 dBm and
                    // all others use 5 dBm.
                    if (((ISourceAdjustment)mDut).MaxFrequency_MHz > 20000)
                        mCalPowerHi = 3;
                    else
                        mCalPowerHi = 5;
                }
                else
                {
                    // Analog units with option 521 use their high vernier level, and others use a
                    // fixed 15 dBm.
                    if (((ISourceAdjustment)mDut).OptionPresent("521"))
                        mCalPowerHi = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.High);
                    else
                        mCalPowerHi = 15;
                }
                mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
            }
            else if (freqGHz <= 67)
            {
                if (mDut.DigModState)
                {
                    mCalPowerHi = 3;
                    mCalPowerMid = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
                }
                else
                {
                    // Analog points between 20 and 67 GHz use a lower mid/high pair (-7 and +5)
                    // when any of the three options is present, and 0 and 10 otherwise.
                    if (fOption567or570)
                    {
                        mCalPowerMid = -7;
                        mCalPowerHi = +5;
                    }
                    else
                    {
                        mCalPowerMid = 0;
                        mCalPowerHi = 10;
                    }
                }
            }
            else if (freqGHz <= 70) //V-Band
            {
                mCalPowerMid = -10;
                mCalPowerHi = 0;
            }
            // On H18 units the high power is lowered by 2 dB for low band points, or at every
            // frequency when 1EM is also present. For example, 12 becomes 10 at 3 GHz.
            if (((ISourceAdjustment)mDut).OptionPresent("H18"))
            {
                if ((freqGHz <= 3.2) | ((ISourceAdjustment)mDut).OptionPresent("1EM"))
                {
                    mCalPowerHi = mCalPowerHi - 2;
                }
            }
        }

        //---------------------------------------------------------
        // Minimize Offset for Bias at High Power
        private void CalibrateAlcOffset(string calPath, double calPower, string biasArrayName)
        {
            // For each table frequency in the window, nulls the ABUS reading by iterating the bias
            // DAC at one fixed power. It stores the result as the new DAC value plus the
            // difference between the stored array value and the live DAC value read before
            // iterating. Example: array 2100 and live DAC 2000 give an offset of 100, and an
            // iteration ending at 2040 stores 2140. The array is committed once, after the sweep.
            int samples, var, iterations;
            int DACbrdHiADC = 4095;
            int DACbrdLo = 0, DACbrdHi = 2048, BiasBoardStepCount = 1;
            int integrationTime = 10, cableloss = 1, holdtime = 25, timeout = 20;
            double stabilizeTime = 300, tolerance = 0.001;
            double HzCalMinFreq = mMinCalFreq, HzCalMaxFreq = mMaxCalFreq;
            double biasDacOffset;
            String BiasDacSettingName = "ALC: ALCMOD_BIAS_DAC";

            // Graph axes show output frequency, so the downconverter offset is removed from the
            // window limits.
            double calFreqMinMHz = (HzCalMinFreq - mH18orHtsFreqOffset_Hz) / 1e6;
            double calFreqMaxMHz = (HzCalMaxFreq - mH18orHtsFreqOffset_Hz) / 1e6;
            IXYGraphProperties graphBias = CreateGraph(calFreqMinMHz, calFreqMaxMHz, calPath, "Frequency (MHz)", "Array Value (bits)");
            IXYCurveProperties curveBias = CreateCurve(biasArrayName, graphBias);

            // All points share one ABUS measurement on the ALC integrator output, which is
            // calibrated once before the sweep.
            CommonTypes.AbusMeas ABUS = new CommonTypes.AbusMeas((ISourceAdjustment)mDut, "ALC: INT_OUT_ABUS", 0, integrationTime, cableloss, holdtime);
            ABUS.calAbus(128,20);

            CommonTypes.DacSetting DACBias = new CommonTypes.DacSetting((ISourceAdjustment)mDut, BiasDacSettingName, DACbrdHi, DACbrdLo, DACbrdHiADC, BiasBoardStepCount);
            // The iteration moves the bias DAC until the ABUS reading is within 0.001, allowing
            // 300 of settling time and the given timeout for each step.
            MinimizeOffsetIteration iterationBias = new MinimizeOffsetIteration("Minimize Offset Iteration - " + BiasDacSettingName,
                DACBias, ABUS, DACbrdHi, 0, 0, tolerance, stabilizeTime, timeout);

            ((ISourceAdjustment)mDut).RFState = true;
            // The power is set once before the sweep and stays the same at every frequency. Only
            // the frequency changes per point.
            mDut.AttenHoldState = false;
            ((ISourceAdjustment)mDut).Amplitude_dBm = calPower;
            mDut.AlcOpen = false;

            // Trace with min = 3.2e9 and table [2e9, 3e9, 3.2e9, 4e9]: var 0 steps to 2 and back
            // to 1, the increment makes it 2, and 3.2e9 <= min skips again to 3. Only 4e9 is
            // calibrated, because an entry equal to the minimum is excluded.
            for (var = 0; var < mFreqIndexArray.Count; var++)
            {
                // The inner loop advances var to the first entry at or above the minimum, or to the
                // end of the table, and steps back one, so the for increment lands on that entry.
                if (mFreqIndexArray[var] <= HzCalMinFreq)
                {
                    // skip frequency points between minimum frequency for updating band
                    do
                    {
                        ++var;
                    } while (var < mFreqIndexArray.Count && mFreqIndexArray[var] < HzCalMinFreq);
                    --var;
                }
                else if (mFreqIndexArray[var] <= HzCalMaxFreq)
                {
                    ((ISourceAdjustment)mDut).Frequency_MHz = (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6;
                    // On HTS units the power limit latch is written before measuring at each of
                    // the first ten table entries (indexes 0 to 9). The index counts from the
                    // start of the table, not from the first calibrated point.
                    if (((ISourceAdjustment)mDut).OptionPresent("HTS") && var<=9)
                    {
                        ((ISourceAdjustment)mDut).WriteLatch("ALC: PWR_LIMIT_DAC", 25);
                    }
                    // The live DAC value is read after the frequency change, so the offset
                    // reflects what the instrument loaded for this frequency.
                    double calBiasOffset = DACBias.ReadSetting();
                    biasDacOffset = mAlcModBiasArray[var] - calBiasOffset;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, string.Format("Freq_MHz = {0}, Pcal = {1}, BiasDacOffset = {2}", mFreqIndexArray[var] / 1e6, calPower, biasDacOffset));
                    iterationBias.SettingValue = calBiasOffset;
                    iterationBias.MakeMeas();

                    // Writing the result into the array happens whether or not the iteration
                    // passed. Only the pass status records the outcome.
                    mPassStatus = IterationRoutines.minimizeOffset(iterationBias, out samples, out iterations) & mPassStatus;
                    mAlcModBiasArray[var] = iterationBias.ReadSetting() + biasDacOffset;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Bias DAC Setting " + iterationBias.SettingValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, biasArrayName + " array value = " + mAlcModBiasArray[var] + " DAC counts.");

                    PauseService.Check(this);
                    UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[var] / 1e6, mAlcModBiasArray[var], "");
                    // Points are plotted at output frequency, while results are reported at table
                    // frequency in MHz.
                    GraphingService.AddPointToCurve(graphBias, curveBias, (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6, mAlcModBiasArray[var]);

                    UpdateStatus(mPassStatus);
                    if (this.ReturnImmediatelyUponFailure & !mPassStatus)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Adjustment failed at: {0} MHz", (mFreqIndexArray[var] / 1e6)));
                        // Setting var to Count makes the for condition fail after its increment,
                        // so the sweep ends and the commit still runs.
                        var = mFreqIndexArray.Count; // jump loop index so that we won't run again.
                    }
                }
            }

            // Commits the whole array, including entries outside the window, which are left as
            // loaded.
            CommitModifiedArrayToDut(mPassStatus, biasArrayName);

        } // end method Minimize Offset for Bias at High Power

        //-----------------------------------------------
        //Minimize Offset Common for Bias, Gain, Linearity
        private void CalHighBandAlcModulator(string biasArrayName, string gainArrayName, string linArrayName)
        {

            // Per table frequency, iterates three DACs: bias nulls the ABUS reading, gain nulls a
            // level-DAC span measurement, and linearity nulls a three-level measurement. A point
            // converges when gain and linearity are both within tolerance; bias is then nulled
            // again at the mid level. The stored bias keeps the offset between the array and the
            // live DAC, the same way CalibrateAlcOffset does. The sweep stops at the first failed
            // point, because the loop condition includes mPassStatus.
            bool skipIteration = false;
            double AlcLvlDacMid, AlcLvlDacHigh, AlcLvlDacLow;
            int var2 = 0, var3 = 0, var4 = 0;
            int DACbrdLoADC = 10, DACbrdLo = 0, DACbrdHi = 4095, BiasBoardStepCount = 1;
            int integrationTime = 50, cableloss = 1, holdtime = 25, timeout = 20;
            double gainDacCurrentDelta, gainDacOffset = 2048, oldGainBiasDacSetting = 1;
            double stabilizeTime = 400.0, tolerance = 0.003, toleranceGain = 0.01, stabilizeTimeForFewPoints = 100.0, ToleranceForFewPoints = 0.002;
            double slopeBias = 0, slopeLin = 0;
            double oldFreq = 0, BiasDacTarget;
            double offsetInDacCounts = 0.0;
            double offsetInDacCounts1 = 0.0;
            // Local copy of the downconverter offset, used for the frequency setting and the low
            // band tolerance edge.
            double H18DptOffsetv = mH18orHtsFreqOffset_Hz;

            string gainDacSettingName = "ALC: ALCMODGAIN_DAC", BiasDacSettingName = "ALC: ALCMOD_BIAS_DAC", linDacSettingName = "ALC: ALCMOD_LIN_DAC";

            double HzCalMinFreq = mMinCalFreq, HzCalMaxFreq = mMaxCalFreq;
            bool firstLoop = true;
            // Local copy, so switching linearity off above 40 GHz lasts only for this sweep and
            // leaves mCalLinearity, which still decides seeding, storing and committing,
            // unchanged.
            bool calLinearity = mCalLinearity;
            bool option1EU = (((ISourceAdjustment)mDut).OptionPresent("550") | ((ISourceAdjustment)mDut).OptionPresent("567") | ((ISourceAdjustment)mDut).OptionPresent("570"));

            string graphDescription;
            string biasArrayDescription = "HB";
            // Example: "ALC MOD BIAS DC 3" gives "H18 Digital Alc Modulator Cal". "ALC MOD BIAS 1"
            // and "ALC MOD BIAS DC 1" both give "HB CW Alc Modulator Cal".
            if (biasArrayName.Contains("DC")) { biasArrayDescription = "H18"; }
            if (biasArrayName.Contains("3")) { graphDescription = biasArrayDescription + " Digital Alc Modulator Cal"; } else { graphDescription = "HB CW Alc Modulator Cal"; }

            double calFreqMinMHz = (HzCalMinFreq - mH18orHtsFreqOffset_Hz) / 1e6;
            double calFreqMaxMHz = (HzCalMaxFreq - mH18orHtsFreqOffset_Hz) / 1e6;
            IXYGraphProperties graphBias = CreateGraph(calFreqMinMHz, calFreqMaxMHz, graphDescription, "Frequency (MHz)", "Array Value (bits)");
            IXYCurveProperties curveBias = CreateCurve(biasArrayName, graphBias);
            IXYCurveProperties curveGain = CreateCurve(gainArrayName, graphBias);
            IXYCurveProperties curveLin = CreateCurve(linArrayName, graphBias);

            // This ABUS measurement takes its readings with bounds of -9.5 and 9.5 and is shared
            // by all three iterations.
            CommonTypes.BoundedAbusMeas ABUS = new CommonTypes.BoundedAbusMeas((ISourceAdjustment)mDut, "ALC: INT_OUT_ABUS", 0, integrationTime, cableloss, holdtime, -9.5, 9.5);
            ABUS.calAbus(128, 20);

            // The bias DAC is built with 2048 and 4095 before these variables are reassigned to
            // smaller values for the gain and linearity DACs.
            CommonTypes.DacSetting DACBias = new CommonTypes.DacSetting((ISourceAdjustment)mDut, BiasDacSettingName, gainDacOffset, DACbrdLo, DACbrdHi, BiasBoardStepCount);
            MinimizeOffsetIteration iterationBias = new MinimizeOffsetIteration("Minimize Offset Iteration - " + BiasDacSettingName,
                DACBias, ABUS, gainDacOffset, offsetInDacCounts, offsetInDacCounts1, tolerance, stabilizeTime, timeout);

            DACbrdHi = 255; gainDacOffset = 128;
            CommonTypes.DacSetting DACGain = new CommonTypes.DacSetting((ISourceAdjustment)mDut, gainDacSettingName, gainDacOffset, DACbrdLoADC, DACbrdHi, BiasBoardStepCount);
            CommonTypes.DacSetting ALCLvl = new CommonTypes.DacSetting((ISourceAdjustment)mDut, "ALC: LVL_DAC", gainDacOffset, DACbrdLo, 65535, BiasBoardStepCount);
            // The gain measurement works through ABUS and the LVL_DAC setting, with its span set
            // at each point to the high minus low LVL_DAC readings.
            CommonTypes.SettingDeltaMeas SettingDelta = new CommonTypes.SettingDeltaMeas("ALC Mod Gain Int Voltage Diff Meas", ABUS, ALCLvl, new CommonTypes.SettingDeltaMeasDelegate(PsgUtilities.SettingDeltaMeas), slopeBias, offsetInDacCounts);
            MinimizeOffsetIteration iterationGain = new MinimizeOffsetIteration("Minimize Offset Iteration - Mod Gain Dac Delta Meas",
                DACGain, SettingDelta, gainDacOffset, offsetInDacCounts, offsetInDacCounts1, toleranceGain, stabilizeTimeForFewPoints, timeout);

            DACbrdHi = 255; gainDacOffset = 128;
            CommonTypes.DacSetting DACLin = new CommonTypes.DacSetting((ISourceAdjustment)mDut, linDacSettingName, gainDacOffset, DACbrdLoADC, DACbrdHi, BiasBoardStepCount);

            // The linearity measurement receives the low, mid and high LVL_DAC readings at each
            // point.
            CommonTypes.AlcModLinDeltaMeas LinDelta = new CommonTypes.AlcModLinDeltaMeas(ABUS, "ALC Modulator Linearity Meas", new CommonTypes.AlcModLinDeltaMeasDelegate(PsgUtilities.AlcModLinDeltaMeas), slopeLin, ALCLvl, 0, 0, 0);
            MinimizeOffsetIteration iterationLin = new MinimizeOffsetIteration("Minimize Offset Iteration - Mod Lin Delta Meas",
                DACLin, LinDelta, gainDacOffset, offsetInDacCounts, offsetInDacCounts1, ToleranceForFewPoints, stabilizeTimeForFewPoints, timeout);

            // The & in the condition stops the sweep as soon as any point leaves mPassStatus
            // false.
            for (int var = 0; var < mFreqIndexArray.Count & mPassStatus; var++)
            {
                // Same skip as in CalibrateAlcOffset.
                if (mFreqIndexArray[var] <= HzCalMinFreq)
                {
                    // skip frequency points between minimum frequency for updating band
                    do
                    {
                        ++var;
                    } while (var < mFreqIndexArray.Count && mFreqIndexArray[var] < HzCalMinFreq);
                    --var;
                }
                else if (mFreqIndexArray[var] <= HzCalMaxFreq)
                {
                    // Tolerances are assigned only in some bands and are never reset, so a point
                    // keeps whatever the previous point set. For example, after a 3 GHz point, 10
                    // GHz points keep a linearity tolerance of 0.003.
                    if (mFreqIndexArray[var] <= 40e9)
                    {
                        toleranceGain = 0.02;
                        if (mFreqIndexArray[var] > 20e9)
                        {
                            if (((ISourceAdjustment)mDut).IsDigital)
                            {
                                ToleranceForFewPoints = 0.05;
                            }
                            else
                            {
                                ToleranceForFewPoints = 0.025;
                            }
                        }
                        else if (mFreqIndexArray[var] <= 3.2e9 + H18DptOffsetv)
                        {
                            ToleranceForFewPoints = 0.003;
                        }
                    }
                    else
                    {
                        if (((ISourceAdjustment)mDut).IsDigital)
                        {
                            toleranceGain = 0.02;
                            ToleranceForFewPoints = 0.02;
                        }
                        else
                        {
                            // Analog points above 40 GHz stop the linearity iteration for the rest
                            // of this sweep. mCalLinearity is unchanged, so the LIN array is still
                            // written and committed with the setting read back from the linearity
                            // DAC.
                            calLinearity = false;
                        }
                    }

                    // Powers are chosen from the output frequency, so downconverter points use the
                    // low band rules.
                    SetPloPmidPhi(mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz);

                    ((ISourceAdjustment)mDut).Frequency_MHz = (mFreqIndexArray[var] - H18DptOffsetv) / 1e6;
                    ((ISourceAdjustment)mDut).Amplitude_dBm = mCalPowerLo;
                    // The level DAC is read at each of the three powers. These readings define the
                    // gain span and the linearity reference points.
                    AlcLvlDacLow = ((ISourceAdjustment)mDut).ReadLatch("ALC: LVL_DAC");
                    LinDelta.SettingLo = AlcLvlDacLow;
                    ((ISourceAdjustment)mDut).Amplitude_dBm = mCalPowerMid;
                    AlcLvlDacMid = ((ISourceAdjustment)mDut).ReadLatch("ALC: LVL_DAC");
                    LinDelta.SettingMid = AlcLvlDacMid;
                    ((ISourceAdjustment)mDut).Amplitude_dBm = mCalPowerHi;
                    AlcLvlDacHigh = ((ISourceAdjustment)mDut).ReadLatch("ALC: LVL_DAC");
                    LinDelta.SettingHi = AlcLvlDacHigh;
                    ((ISourceAdjustment)mDut).Amplitude_dBm = ((ISourceAdjustment)mDut).GetVernier(VernierLevelEnum.Mid);
                    // After returning to the mid vernier amplitude, LVL_DAC is forced to the high
                    // reading, so gain and linearity are iterated at the high level.
                    ALCLvl.ApplySetting(AlcLvlDacHigh);
                    // Difference between the stored array value and the live bias DAC at this
                    // frequency, added back to the iterated DAC value when storing.
                    BiasDacTarget = mAlcModBiasArray[var] - ((ISourceAdjustment)mDut).ReadLatch(BiasDacSettingName);
                    SettingDelta.SettingDelta = AlcLvlDacHigh - AlcLvlDacLow;
                    var2 = 0;
                    skipIteration = false;

                    // --- Initialization ---------------
                    // mods so iteration is not reloaded each time 
                    iterationBias.MeasValue = 0.0;
                    iterationGain.MeasValue = 0.0;
                    iterationLin.MeasValue = 0.0;
                    // Index 0 is only reached when the first table entry lies above the minimum.
                    // The DACs then start from fixed low gain and linearity values.
                    if (var == 0)
                    {
                        // new sweep, trash any previous slopes
                        firstLoop = false;
                        DACBias.SettingValue = DACBias.ReadSetting();
                        DACGain.ApplySetting(15);
                        if (mCalLinearity) { DACLin.ApplySetting(15); }
                    }
                    else if (firstLoop || oldFreq == 20000)
                    {
                        // new sweep, trash any previous slopes
                        firstLoop = false;
                        DACBias.SettingValue = DACBias.ReadSetting();
                        DACGain.SettingValue = DACGain.ReadSetting();
                        if (mCalLinearity) { DACLin.SettingValue = DACLin.ReadSetting(); }
                    }
                    else
                    {
                        // Other points start from the previous table entry's freshly stored
                        // values. Stored bias includes BiasDacTarget, so the seed is the previous
                        // array value.
                        DACBias.ApplySetting(mAlcModBiasArray[var - 1]);
                        DACGain.ApplySetting(mAlcModGainArray[var - 1]);
                        if (mCalLinearity) { DACLin.ApplySetting(mAlcModLinArray[var - 1]); }
                    }
                    iterationGain.Tolerance = toleranceGain;  //Gain Clicker Value 
                    iterationLin.Tolerance = ToleranceForFewPoints;

                    while (!skipIteration & mPassStatus & var2 < 10)
                    {
                        iterationBias.MeasValue = 0.0;
                        iterationGain.MeasValue = 0.0;
                        iterationLin.MeasValue = 0.0;
                        //Raise Linearity Tolerance every other loop
                        if (Math.IEEERemainder(var2, 2) == 0 & var2 != 0)
                        {
                            gainDacCurrentDelta = Math.Round((iterationGain.SettingValue - oldGainBiasDacSetting) / 2.0) + oldGainBiasDacSetting;
                            iterationGain.ApplySetting(gainDacCurrentDelta);
                            iterationGain.MakeMeas();
                            iterationLin.Tolerance = iterationLin.Tolerance * 2.0;
                            iterationGain.Tolerance = iterationGain.Tolerance * 1.5;
                        }
                        ++var2;
                        if (((ISourceAdjustment)mDut).OptionPresent("HTS") && var<=9)
                        {
                            ((ISourceAdjustment)mDut).WriteLatch("ALC: PWR_LIMIT_DAC", 25);
                        }
                        
                        // Bias is nulled only on the first pass. Later passes adjust only gain and
                        // linearity until the final bias null.
                        if (var2 == 1) { mPassStatus = IterationRoutines.minimizeOffset(iterationBias, out var3, out var4) & mPassStatus; }
                        oldGainBiasDacSetting = DACGain.ReadSetting();
                        mPassStatus = IterationRoutines.minimizeOffset(iterationGain, out var3, out var4) & mPassStatus;

                        if (calLinearity)
                        {
                            // Downconverter paths give the linearity iteration a fixed slope of
                            // -1500.
                            if (H18DptOffsetv != 0.0)
                            {
                                slopeLin = -1500.0;
                                iterationLin.Slope = slopeLin;
                            }
                            mPassStatus = IterationRoutines.minimizeOffset(iterationLin, out var3, out var4) & mPassStatus;
                            // An iteration count of 4 or 5, which the log treats as a limit,
                            // clears a failure from this linearity run and uses an extra pass.
                            if (var4 == 4 || var4 == 5)
                            {
                                var2++;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, "Iteration is at upper or lower limit.  We will allow it to continue to see if we can converge.");
                                mPassStatus = true;
                            }
                        }
                        // The non-short-circuit & always takes both measurements. The linearity
                        // measurement is checked even when the linearity iteration is off.
                        if (Math.Abs(iterationGain.MakeMeas()) < iterationGain.Tolerance & Math.Abs(iterationLin.MakeMeas()) < iterationLin.Tolerance)
                        {
                            // Bias is nulled a second time with the level DAC at mid, after 200 ms
                            // to settle. This final bias value is the one stored.
                            ALCLvl.ApplySetting(AlcLvlDacMid);
                            MiscUtils.sleep(200);
                            iterationBias.MeasValue = 0.0;
                            mPassStatus = IterationRoutines.minimizeOffset(iterationBias, out var3, out var4) & mPassStatus;
                            skipIteration = true;
                        }
                    } // end while(!skipIteration && mPassStatus && var2 < 10)

                    //Did calibrations fail fail
                    if (!skipIteration)
                    {
                        // A non-converging first table entry falls back to fixed gain 70 and
                        // linearity 30, nulls bias, and is forced to pass. Any other
                        // non-converging point fails the sweep.
                        if (var == 0)
                        {
                            DACGain.ApplySetting(70);
                            if (mCalLinearity) { DACLin.ApplySetting(30); }
                            ALCLvl.ApplySetting(AlcLvlDacMid);
                            MiscUtils.sleep(200);
                            iterationBias.MeasValue = 0.0;
                            mPassStatus = IterationRoutines.minimizeOffset(iterationBias, out var3, out var4) & mPassStatus;
                            skipIteration = true;
                            mPassStatus = true;
                        }
                        else { mPassStatus = false; }
                    }
                    UpdateStatus(mPassStatus);

                    // Values are stored even on failure, but the loop then stops and the commits
                    // receive a false status.
                    mAlcModGainArray[var] = iterationGain.ReadSetting();
                    mAlcModBiasArray[var] = iterationBias.ReadSetting() + BiasDacTarget;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, string.Format("Freq_MHz = {0}, Pcal = {1}, P2 = {2}, BiasDacOffset = {3}", (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6, mCalPowerHi, mCalPowerLo, BiasDacTarget));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Gain DAC Setting " + mAlcModGainArray[var]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Bias DAC Setting " + iterationBias.SettingValue);
                    // Only the linearity iteration's iteration counter is cleared when
                    // mCalLinearity is true. Gain and bias counters are cleared for every point.
                    if (mCalLinearity) { LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Lin DAC Setting " + iterationLin.SettingValue); }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Number of Gain Iterations " + iterationGain.NumIterations);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Number of Bias Iterations " + iterationBias.NumIterations);
                    if (mCalLinearity)
                    {
                        mAlcModLinArray[var] = iterationLin.ReadSetting();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, "Number of Linearity Iterations " + iterationLin.NumIterations);
                        iterationLin.NumIterations = 0;
                        UpdateFrequencyIndexedResult(linArrayName, mFreqIndexArray[var] / 1e6, mAlcModLinArray[var], "");
                        GraphingService.AddPointToCurve(graphBias, curveLin, (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6, mAlcModLinArray[var]);
                    }
                    iterationGain.NumIterations = 0;
                    iterationBias.NumIterations = 0;

                    UpdateFrequencyIndexedResult(gainArrayName, mFreqIndexArray[var] / 1e6, mAlcModGainArray[var], "");
                    UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[var] / 1e6, mAlcModBiasArray[var], "");
                    GraphingService.AddPointToCurve(graphBias, curveBias, (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6, mAlcModBiasArray[var]);
                    GraphingService.AddPointToCurve(graphBias, curveGain, (mFreqIndexArray[var] - mH18orHtsFreqOffset_Hz) / 1e6, mAlcModGainArray[var]);

                    oldFreq = mFreqIndexArray[var] / 1e6;

                    PauseService.Check(this);

                }
            }

            // The gain and bias arrays are always committed, and the linearity array only when
            // mCalLinearity is true.
            CommitModifiedArrayToDut(mPassStatus, gainArrayName);
            if (mCalLinearity) CommitModifiedArrayToDut(mPassStatus, linArrayName);
            CommitModifiedArrayToDut(mPassStatus, biasArrayName);
        }
        // End CalHighBandAlcModulator

        private IXYCurveProperties CreateCurve(string arrayName, IXYGraphProperties graph)
        {
            // The style is chosen by substring, with BIAS tested first: BIAS gives red solid, GAIN
            // gives blue dashed, and anything else, such as LIN, gives purple dotted.
            IXYCurveProperties curveItem = GraphingService.GetCurveProperties();
            if (arrayName.Contains("BIAS"))
            {
                curveItem.Color = Color.Red;
                curveItem.LineType = LineType.Solid;
            }
            else if (arrayName.Contains("GAIN"))
            {
                curveItem.Color = Color.Blue;
                curveItem.LineType = LineType.Dash;
            }
            else
            {
                curveItem.Color = Color.Purple;
                curveItem.LineType = LineType.Dot;
            }
            curveItem.Label = string.Format(arrayName);
            // The curve is attached to the graph before it is returned, so callers only add
            // points.
            GraphingService.PlotCurveOnGraph(graph, curveItem);
            return curveItem;
        }

        private IXYGraphProperties CreateGraph(double xMin, double xMax, string graphTitle, string xLabel, string yLabel)
        {
            // The title also serves as the graph name. Automatic colour and symbol modes are
            // turned off, so the styles set in CreateCurve stay as set.
            IXYGraphProperties graphItem = GraphingService.GetGraphProperties();
            graphItem.Title = graphTitle;
            graphItem.Name = graphItem.Title;
            graphItem.YAxisLabel = yLabel;
            graphItem.XAxisLabel = xLabel;
            graphItem.XAxisMin = xMin;
            graphItem.XAxisMax = xMax;
            graphItem.CurveColorAutoMode = false;
            graphItem.SymbolTypeAutoMode = false;
            return graphItem;
        }
        #endregion

    } // end class Hb ALC Modulator Cal

} // end namespace
