/*
 * Runs a power-flatness adjustment on a signal generator under test. For each attenuator setting,
 * it sweeps the frequencies of a stored frequency index table and measures output power with a
 * band-specific power sensor. The measured errors become correction values that are written back
 * to a named calibration array. The overridden hooks split the work: UserAssemble and UserSetup
 * acquire and reset the sensor and optional function generator and preset the DUT, UserRun builds
 * the list of arrays and drives PerformFlatnessAdjustment for each, and UserCleanup resets the
 * instruments and presets the DUT again. The sensor and frequency table are resolved lazily and
 * cached for the life of the object.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.TestExec;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Gondor.Base;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel.Common;


namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Adjusts one flatness correction array per attenuator setting for the band held in
    /// AdjustmentBand, using a sweep of at most two passes per array.
    /// </summary>
    [DesignerCategory("Code"),  CalTestAlgorithm(113, "Power Flatness")]
    public class PowerFlatness : PsgAdjustmentBase
    {
        /// <summary>
        /// The three sensor resources carry mutually exclusive AdjustmentBand conditions, so a
        /// given band requests only one of LF_PAD, MM or V-Band.
        /// </summary>
        [Resource(ResourceKind.Instrument, "LF_PAD", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.LowBand")]
        IPowerSensor mLFSensor;
        [Resource(ResourceKind.Instrument, "MM", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.HighBand")]
        IPowerSensor mHBSensor;
        [Resource(ResourceKind.Instrument, "V-Band", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.VBand")]
        IPowerSensor mVBSensor;

        /// <summary>
        /// Fetched in UserAssemble only when the DUT is digital, and used only for the "ATTEN 0DB
        /// 2" array and in the digital branches of setup and cleanup.
        /// </summary>
        [Resource(ResourceKind.Instrument, "FuncGen", false)]
        IFunctionGenerator mModSource;

        /// <summary>
        /// Holds whichever of the three band sensors GetPowerSensor picked; once set, it is never
        /// re-resolved, even if AdjustmentBand changes later.
        /// </summary>
        IPowerSensor mPowerSensor;

        /// <summary>
        /// Frequency table in Hz (PerformFlatnessAdjustment divides entries by 1e6 and multiplies
        /// MHz limits by 1e6), read once and shared by every adjustment.
        /// </summary>
        List<Double> mFreqIndexArray;
        /// <summary>
        /// Used only to build the messages of the invalid-driving-data exceptions.
        /// </summary>
        String mTestName = "Power Flatness";

        public PowerFlatness(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public PowerFlatness()
        {
        }

        /// <summary>
        /// Every instrument call in this class goes through this getter, so the sensor is resolved
        /// on first use even if UserAssemble has not run.
        /// </summary>
        IPowerSensor PowerSensor
        {
            get
            {
                GetPowerSensor();
                return mPowerSensor;
            }
        }

        /// <summary>
        /// Resolves the sensor only while mPowerSensor is null. Any band other than HighBand or
        /// VBand falls through to the LF_PAD sensor. The band-specific field is filled as well as
        /// the shared one.
        /// </summary>
        void GetPowerSensor() {
            if (mPowerSensor == null) {
                switch (AdjustmentBand) {
                    case AdjustmentBandEnum.HighBand:
                        mHBSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "MM", typeof(IPowerSensor), true);
                        mPowerSensor = mHBSensor;
                        break;
                    case AdjustmentBandEnum.VBand:
                        mVBSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "V-Band", typeof(IPowerSensor), true);
                        mPowerSensor = mVBSensor;
                        break;
                    default:
                        mLFSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
                        mPowerSensor = mLFSensor;
                        break;
                }
            }
        }

        List<Double> FreqIndexArray
        {
            get
            {
                // The cal array is read on the first access and then reused.
                if (mFreqIndexArray == null)
                    mFreqIndexArray = GetCalArrayForRead("ATTEN FREQ INDEX");

                return mFreqIndexArray;
            }
        }

        /// <summary>
        /// Set in UserSetup from the HY2 option and combined with the band into mHY2AndLowBand,
        /// which UserRun and the adjustment list rely on.
        /// </summary>
        Boolean mOptionHY2 = false;
        Boolean mOptSnMode = false;
        Boolean mHY2AndLowBand = false;

        /// <summary>
        /// Setting the property sends the matching POW:NOIS:STAT command to the DUT before the
        /// backing field records the value, so the field mirrors the last command written.
        /// </summary>
        Boolean optSnMode
        {
            set
            {
                if (value)
                {
                    mDut.WriteDevice("POW:NOIS:STAT ON");
                }
                else if (value == false)
                {
                    mDut.WriteDevice("POW:NOIS:STAT OFF");
                }
                mOptSnMode = value;
            }
            get
            { return mOptSnMode; }
        }

        /// <summary>
        /// The sensor is resolved here so a missing resource surfaces during assembly rather than
        /// mid-run.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            GetPowerSensor();

            if (mDut.IsDigital)
            {
                mModSource = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            }
           
        }

        protected override void UserSetup()
        {
            // Base setup runs first; instrument resets follow, then the DUT preset sequence.
            base.UserSetup();

            if (mDut.IsDigital)
            {
                mModSource.Reset();
                mModSource.OperationComplete();
            }

            PowerSensor.Reset();
            PowerSensor.OperationComplete();

            // With HY2 present, a persistent preset, a manufacturing diagnostic mode command and a
            // normal preset are written in that order, then the method waits for completion before
            // the power-on preset below.
            if (mDut.OptionPresent("HY2"))
            {
                mOptionHY2 = true;
                mDut.WriteDevice(":SYST:PRES:PERS");
                mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\"");
                mDut.WriteDevice(":SYST:PRES");
                mDut.OperationComplete();
            }
            else
            {
                mOptionHY2 = false;
            }

            mDut.PowerOnPreset();
            mDut.RFState = true;
            // Amplitude is set 1 dB above the DUT's attenuator trip point.
            mDut.Amplitude_dBm = mDut.AttenTripPoint + 1.0;

            // The trigger mode is set once here and applies to every measurement of the run.
            PowerSensor.TriggerMode = "WithDelay";

            //  HY2 T42 issue
            mHY2AndLowBand = mOptionHY2 && AdjustmentBand == AdjustmentBandEnum.LowBand;
        }

        /// <summary>
        /// A null vars builds the default adjustment list for the band; otherwise vars itself is
        /// the single entry to adjust. Each entry is name, attenuation in dB, start MHz and stop
        /// MHz.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Boolean ok = true;

            // The progress budget is shared evenly across entries by integer division; for
            // example, seven entries give 1000 / 7 = 142 steps each.
            Int32 totalProgressSteps = 1000;

            Double startFrequency_MHz;
            Double stopFrequency_MHz;

            List<object[]> adjustmentArgs = new List<object[]>();

            if (vars == null)
            {
                switch (AdjustmentBand)
                {
                    case AdjustmentBandEnum.HighBand:
                        // The band edges meet at 3200 MHz. Starting high band just above it means
                        // the sweep filter (frequency >= start) leaves the 3200 MHz point to the
                        // low band, whose stop is min(max, 3200).
                        startFrequency_MHz = 3200.000000001;
                        stopFrequency_MHz = Math.Min(mDut.MaxFrequency_MHz, 50000.0);
                        break;
                    case AdjustmentBandEnum.VBand:
                        startFrequency_MHz = 50000;
                        stopFrequency_MHz = mDut.MaxFrequency_MHz;
                        break;
                    default:
                        startFrequency_MHz = mDut.MinFrequency_MHz;
                        stopFrequency_MHz = Math.Min(mDut.MaxFrequency_MHz, 3200.0);
                        break;
                }

                // The 0 dB array is always adjusted; the second 0 dB array, which uses digital
                // modulation, is added only for digital DUTs.
                adjustmentArgs.Add(new Object[] { "ATTEN 0DB 1", 0, startFrequency_MHz, stopFrequency_MHz });
                if (mDut.IsDigital)
                {
                    adjustmentArgs.Add(new Object[] { "ATTEN 0DB 2", 0, startFrequency_MHz, stopFrequency_MHz });
                }
                // Without option 1E1 only the 0 dB entries are adjusted. With it, options 550 or
                // 567 select the 10/20 dB set, and the others get the 5/15/25 dB set plus
                // conditional 10 and 20 dB entries.
                if (mDut.OptionPresent("1E1"))
                {
                    if (mDut.OptionPresent("550") || mDut.OptionPresent("567"))
                    {
                        adjustmentArgs.Add(new Object[] { "ATTEN 10DB", 10, startFrequency_MHz, stopFrequency_MHz });
                        adjustmentArgs.Add(new Object[] { "ATTEN 20DB", 20, startFrequency_MHz, stopFrequency_MHz });
                    }
                    else
                    {
                        adjustmentArgs.Add(new Object[] { "ATTEN 5DB", 5, startFrequency_MHz, stopFrequency_MHz });
                        if (mDut.IsDigital)
                        {
                            adjustmentArgs.Add(new Object[] { "ATTEN 10DB", 10, startFrequency_MHz, stopFrequency_MHz });
                        }
                        // When the DUT is both digital and HY2 low band, the 10 dB entry is added
                        // twice and is adjusted twice in sequence.
                        if (mHY2AndLowBand)
                        {
                            adjustmentArgs.Add(new Object[] { "ATTEN 10DB", 10, startFrequency_MHz, stopFrequency_MHz });
                        }
                        adjustmentArgs.Add(new Object[] { "ATTEN 15DB", 15, startFrequency_MHz, stopFrequency_MHz });
                        if (mDut.IsDigital)
                        {
                            adjustmentArgs.Add(new Object[] { "ATTEN 20DB", 20, startFrequency_MHz, stopFrequency_MHz });
                        }
                        if (mHY2AndLowBand)
                        {
                            adjustmentArgs.Add(new Object[] { "ATTEN 20DB", 20, startFrequency_MHz, stopFrequency_MHz });
                        }
                        adjustmentArgs.Add(new Object[] { "ATTEN 25DB", 25, startFrequency_MHz, stopFrequency_MHz });
                    }
                }
            }
            else
            {
                adjustmentArgs.Add(vars);
            }

            SetProgressBarTotalSteps(totalProgressSteps);

            // A failed detector adjustment skips every flatness adjustment, but status is still
            // updated from ok.
            if (mDut.OptionPresent("521"))
            {
                if (!Perform521DetectorAdjustment())
                {
                    ok = false;
                }
            }

            if (ok)
            {
                foreach (Object[] adjArgs in adjustmentArgs)
                {
                    // The pause check runs once per array here, and again inside each sweep pass.
                    PauseService.Check(this);

                    List<String> pt;
                    // Driving data must yield at least one string and exactly three numbers. pt[0]
                    // names the array, and pv holds attenuation, start and stop in the order
                    // PerformFlatnessAdjustment takes them.
                    if ((pt = MiscUtils.DataPtString(adjArgs)).Count <= 0)
                        throw new Exception("Invalid driving data for " + mTestName);

                    String arrayName = pt[0];

                    List<Double> pv;
                    if ((pv = MiscUtils.DataPtValue(adjArgs)).Count != 3)
                        throw new Exception("Invalid driving data for " + mTestName);

                    switch (arrayName.ToUpper())
                    {
                        // This entry turns digital modulation on with a 0.4 Vrms, 1000 kHz sine
                        // from mModSource. The default list adds it only for digital DUTs, which
                        // is the only case where mModSource is fetched.
                        case "ATTEN 0DB 2":
                            mDut.DigModState = true;
                            mModSource.WaveformType = "Sine";
                            mModSource.WaveformAmplitude_Vrms = 0.4;
                            mModSource.WaveformFrequency_kHz = 1000.0;
                            ok &= PerformFlatnessAdjustment(arrayName, pv[0], pv[1], pv[2], totalProgressSteps / adjustmentArgs.Count);
                            break;
                        default:
                            // Modulation is switched off for every other array so a prior "ATTEN
                            // 0DB 2" pass does not leave it on.
                            if (mDut.IsDigital)
                            {
                                mDut.DigModState = false;
                            }
                            // For HY2 low band, the 10 and 20 dB arrays are adjusted with noise
                            // state on. The state is turned off again right after, whatever the
                            // adjustment result.
                            if (mHY2AndLowBand && (arrayName.ToUpper() == "ATTEN 10DB" || arrayName.ToUpper() == "ATTEN 20DB"))
                            {
                                optSnMode = true;
                                mDut.OperationComplete();
                            }
                            ok &= PerformFlatnessAdjustment(arrayName, pv[0], pv[1], pv[2], totalProgressSteps / adjustmentArgs.Count);
                            if (mHY2AndLowBand && (arrayName.ToUpper() == "ATTEN 10DB" || arrayName.ToUpper() == "ATTEN 20DB"))
                            {
                                optSnMode = false;
                                mDut.OperationComplete();
                            }
                            break;
                    }
                }
            }
            // The final diagnostic command is sent only for HY2 low band, and only when every
            // adjustment passed.
            if ((mHY2AndLowBand) && (ok))
            {
                mDut.WriteDevice("DIAG:MFG \"ATTEN_CS,25,1,1\"");
                mDut.OperationComplete();
            }
            UpdateStatus(ok);
            return Status;
        }

        /// <summary>
        /// Returns true only when the DUT error queue reports error number 0 after the adjustment.
        /// An exception from the DUT call propagates after the finally block logs completion.
        /// </summary>
        protected Boolean Perform521DetectorAdjustment()
        {
            Boolean ok = false;

            // The queue is cleared first so GetErrorNumber reflects only errors raised by this
            // adjustment.
            mDut.ClearErrorQueue();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Running 521 Detector Adjustment...", 10);
            try
            {
                mDut.Perform521DetectorAdjustment();
                mDut.OperationComplete();
            }
            finally
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "521 Detector Adjustment Complete");
            }
            Int32 errNum = mDut.GetErrorNumber();
            if (errNum != 0)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, "521 Detector Adjustment Failed with Error Number " + errNum);
            }
            else
            {
                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Sweeps one array from startFrequency_MHz to stopFrequency_MHz. At each point, correction
        /// = stored value − (measured power − (ALC level − attenuation)). Example: ALC 10 dBm, 5 dB
        /// attenuation and 5.3 dBm measured give an error of 0.3 dB; a stored 0.1 dB becomes −0.2
        /// dB. If the worst |error| exceeds 6 dB on a passing first pass, the updated array is
        /// written and a second, fine pass runs.
        /// </summary>
        protected Boolean PerformFlatnessAdjustment(String arrayName, Double atten_dB,
            Double startFrequency_MHz, Double stopFrequency_MHz,
            Double numProgressSteps)
        {
            Boolean ok = true;
            Boolean buggedOut = false;

            List<Double> arrayNamePrePostValue = GetCalArrayForReadWrite(arrayName);

            Double currentFrequency_MHz;
            Double alcLevel_dBm;
            Double powerError_dB;
            Double correction_dB;
            // The accepted correction window is −10 dB to rawFlatness_dB, which starts at +10 dB
            // and is raised to +16 dB for V band.
            Double yOutOfSpecLimit_dB = 10.0;
            Double rawFlatness_dB = yOutOfSpecLimit_dB;
            Double worstCaseDelta_dB = 0.0;
            Int32 calsRun = -1;
            Int32 measureDelay_mS = 250;
            Int32 settleMs = 250;
            Double prePostMaxAllowedDeltaDb = 6;

            PowerMeterMeas powerMeterMeasurement = new PowerMeterMeas(PowerSensor, "Output Power Meas", 0.0, false, 1);
            // Timing defaults to 250/250 ms. High band uses 100/50 ms except for the 25 dB array,
            // and low band uses 300/300 ms. V band keeps the defaults but tightens the settling
            // tolerance.
            if (AdjustmentBand == AdjustmentBandEnum.HighBand && arrayName != "ATTEN 25DB")
            {
                measureDelay_mS = 100;
                settleMs = 50;
            }

            if (AdjustmentBand == AdjustmentBandEnum.HighBand && (arrayName == "ATTEN 20DB" || arrayName == "ATTEN 25DB"))
            {
                powerMeterMeasurement.SettlingTolerance_dB = 0.03;
            }

            if (AdjustmentBand == AdjustmentBandEnum.LowBand)
            {
                measureDelay_mS = 300;
                settleMs = 300;
            }
            powerMeterMeasurement.MeasDelay_ms = measureDelay_mS;
            powerMeterMeasurement.SettlingDelay_mS = settleMs;

            if (AdjustmentBand == AdjustmentBandEnum.VBand)
            {
                powerMeterMeasurement.SettlingTolerance_dB = 0.02;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Aligning {0}...", arrayName));

            IXYGraphProperties graph;
            IXYCurveProperties curve;
            CreateGraph(arrayName, startFrequency_MHz, stopFrequency_MHz, out graph, out curve);

            mDut.AttenLevel_dB = atten_dB;

            // ALC level selection: E8257D and N5181A use the vernier minimum for "ATTEN 0DB 2" and
            // for high-band 20/25 dB, and otherwise maxAlt, plus 1.5 dB with H18. N5183A without
            // H18 uses maxAlt + 1.0 for "ATTEN 0DB 2"; with H18 it uses the minimum for that array
            // or any high-band array. Other vintages always use maxAlt.
            if ((mDut.ProductVintage == PsgProductVintageEnum.E8257D) || (mDut.ProductVintage == PsgProductVintageEnum.N5181A))
            {
                if (arrayName == "ATTEN 0DB 2")
                {
                    alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.min);
                }
                else if (AdjustmentBand == AdjustmentBandEnum.HighBand && (arrayName == "ATTEN 20DB" || arrayName == "ATTEN 25DB"))
                {
                    alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.min);
                }
                else if (mDut.OptionPresent("H18"))
                {
                    alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt) + 1.5;
                }
                else
                {
                    alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt);
                }
            }
            else if (mDut.ProductVintage == PsgProductVintageEnum.N5183A)
            {
                if (mDut.OptionPresent("H18") == false)
                {
                    if (arrayName == "ATTEN 0DB 2")
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt) + 1.0;
                    }
                    else if (AdjustmentBand == AdjustmentBandEnum.HighBand && (arrayName == "ATTEN 20DB" || arrayName == "ATTEN 25DB"))
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.min);
                    }
                    else
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt);
                    }
                }
                else if (mDut.OptionPresent("H18"))
                {
                    if (arrayName == "ATTEN 0DB 2")
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.min);
                    }
                    else if (AdjustmentBand == AdjustmentBandEnum.HighBand)
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.min);
                    }
                    else
                    {
                        alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt);
                    }
                }
                else
                {
                    alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt);
                }
            }
            else
            {
                alcLevel_dBm = mDut.GetVernier(VernierLevelEnum.maxAlt);
            }

            // The expected output used for every error below is this ALC level minus atten_dB.
            mDut.AlcLevel_dBm = alcLevel_dBm;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Aligning at ALC Level {0:0.0} dBm, Attenuation {1:0.0} dB", alcLevel_dBm, atten_dB));

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Frequency (MHz), Correction (dB)"));

            int stopIndex = MiscUtils.findIndexLowerBound(FreqIndexArray, stopFrequency_MHz * 1e6);
            if (FreqIndexArray[stopIndex] < stopFrequency_MHz)
                stopIndex++;

            MiscUtils.DefaultList<Double>(ref arrayNamePrePostValue, 0, MiscUtils.findIndexLowerBound(FreqIndexArray, startFrequency_MHz * 1e6), stopIndex);

            // The array is written to the DUT before measuring, so the first pass measures with
            // these values in effect.
            mDut.WriteCalArray(arrayName, arrayNamePrePostValue);

            // calsRun counts indexes from the start frequency's lower bound through stopIndex
            // inclusive; it only sizes the progress stride.
            calsRun = stopIndex - MiscUtils.findIndexLowerBound(FreqIndexArray, startFrequency_MHz * 1e6) + 1;

            // Convert.ToInt16 rounds to nearest, with ties to even. Example: 200 steps over 80
            // points gives 2.5, which becomes 2, so progress is incremented at every even index.
            Int32 flatnessCalCounter = Math.Max(1, (Int32)Convert.ToInt16(numProgressSteps / calsRun));

            if (AdjustmentBand == AdjustmentBandEnum.VBand)  // using typicals for prepost
            {
                rawFlatness_dB = 16;
            }

            do
            {
                PauseService.Check(this);
                // Indexes come from the table, but the check below also drops any entry outside
                // the requested span or the DUT's own frequency range.
                for (int i = MiscUtils.findIndexLowerBound(FreqIndexArray, startFrequency_MHz * 1e6);
                    i <= stopIndex; i++)
                {
                    currentFrequency_MHz = FreqIndexArray[i] / 1.0e6;
                    if ((currentFrequency_MHz >= startFrequency_MHz)
                        && (currentFrequency_MHz >= mDut.MinFrequency_MHz)
                        && (currentFrequency_MHz <= stopFrequency_MHz)
                        && (currentFrequency_MHz <= mDut.MaxFrequency_MHz))
                    {
                        mDut.Frequency_MHz = currentFrequency_MHz;
                        if (AdjustmentBand == AdjustmentBandEnum.LowBand)
                        {
                            // On low band, for vintages other than N5183A, the latches are
                            // rewritten after every frequency change, before measuring.
                            if (mDut.ProductVintage != PsgProductVintageEnum.N5183A)
                            {
                                mDut.WriteLatch("LBF: STEP_ATTEN", 2.0);
                                if (mDut.IsDigital)
                                {
                                    mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_BIAS_DAC", 2000.0);
                                }
                            }
                        }

                        // The sensor frequency follows the DUT frequency at each point so every
                        // reading is taken at the frequency being adjusted.
                        PowerSensor.Frequency_MHz = currentFrequency_MHz;

                        powerError_dB = powerMeterMeasurement.MakeMeas() - (alcLevel_dBm - atten_dB);

                        correction_dB = arrayNamePrePostValue[i] - powerError_dB;

                        ok &= MiscUtils.CheckLimits(correction_dB, -yOutOfSpecLimit_dB, rawFlatness_dB);

                        UpdateFrequencyIndexedResult(arrayName, currentFrequency_MHz, correction_dB, "dB", rawFlatness_dB, -yOutOfSpecLimit_dB);
                        // The limit check is repeated here so points outside the window are drawn
                        // in the curve's violation color.
                        GraphingService.AddPointToCurve(graph, curve, currentFrequency_MHz, correction_dB, MiscUtils.CheckLimits(correction_dB, -yOutOfSpecLimit_dB, rawFlatness_dB));

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("{0,15:0.000000}, {1,10:0.00}", currentFrequency_MHz, correction_dB));

                        // The correction replaces the stored value, so a fine pass starts from it
                        // instead of from the original entry.
                        arrayNamePrePostValue[i] = correction_dB;

                        if (ReturnImmediatelyUponFailure && !ok)
                        {
                            //  force the loop to exit by setting i to stopIndex+1
                            i = stopIndex + 1;
                        }

                        // This keeps the signed error with the largest magnitude; the 6 dB
                        // fine-pass test uses its absolute value.
                        if (Math.Abs(powerError_dB) > Math.Abs(worstCaseDelta_dB))
                            worstCaseDelta_dB = powerError_dB;

                        // flatnessCalCounter is at least 1, even when numProgressSteps / calsRun
                        // rounds to zero.
                        if (i % flatnessCalCounter == 0)
                            IncrementProgress();
                    }
                }

                // At most two passes run: a second pass always takes the else branch because
                // buggedOut is already true. A failing first pass never triggers the fine pass.
                if ((buggedOut == false) && (Math.Abs(worstCaseDelta_dB) > prePostMaxAllowedDeltaDb) && ok)
                {
                    buggedOut = true;

                    // The coarse corrections are written to the DUT before the fine pass
                    // re-measures against them.
                    mDut.WriteCalArray(arrayName, arrayNamePrePostValue);

                    curve = CreateCurve(String.Format("{0} Fine Adjust", arrayName));
                    GraphingService.PlotCurveOnGraph(graph, curve);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, String.Format("Worst case error {0} was {1} dB.  Performing Fine Flatness...", arrayName, worstCaseDelta_dB));
                }
                else
                {
                    buggedOut = false;
                }
            } while (buggedOut);

            // Called whether or not the sweep passed, with the result passed along.
            CommitModifiedArrayToDut(ok, arrayName);

            return ok;
        }

        /// <summary>
        /// Mirrors UserSetup in reverse: instruments are reset and the DUT is preset before base
        /// cleanup runs last.
        /// </summary>
        protected override void UserCleanup()
        {
            if (mDut.IsDigital)
            {
                mModSource.Reset();
                mModSource.OperationComplete();
            }

            PowerSensor.Reset();
            PowerSensor.OperationComplete();

            mDut.PowerOnPreset();

            base.UserCleanup();
        }

        /// <summary>
        /// The X axis spans the requested band rather than the index span. Auto color and symbol
        /// modes are off so the settings from CreateCurve are used.
        /// </summary>
        private void CreateGraph(String arrayName, Double calStartFreq_MHz, Double calStopFreq_MHz, 
            out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = CreateCurve(arrayName);

            graph.Title = "Correction Factors for " + arrayName;
            graph.Name = graph.Title;
            graph.YAxisLabel = "Error (dB)";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Each curve is drawn with green crosses, and points that fail limits are drawn in red.
        /// The fine pass gets its own curve on the same graph.
        /// </summary>
        private IXYCurveProperties CreateCurve(String curveName)
        {
            IXYCurveProperties curve = GraphingService.GetCurveProperties();
            curve.Color = Color.Green;
            curve.YDataLimitViolationColor = Color.Red;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.Cross;

            return curve;
        }
    }
}
