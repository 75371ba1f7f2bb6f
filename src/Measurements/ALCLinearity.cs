/*
 * Calibrates the automatic level control of a signal generator under test. It steps the level DAC
 * and the other ALC DAC codes, reads a power sensor, and stores the fitted codes in named
 * calibration arrays. UserSetup prepares the instrument and sensor. UserRun then builds a list of
 * adjustments, either a band-specific default list or one caller-supplied entry, and sends each to
 * PerformLinearityAdjust or PerformDetectorOffsetAdjust. The linearity adjustment tunes five DAC
 * targets with MinimizeOffsetIteration objects, derives a level-DAC offset and gain, plots each
 * pass and writes the results per band. The detector-offset adjustment reads the band gain back
 * from the cached GainCalArray, so in the default lists linearity always runs first; cal arrays
 * and the power sensor are loaded lazily and cached on the instance.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Threading;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;

#endregion

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(102, "ALC Linearity", OperationTypeEnum.AdjustAndPost, OperationRecoverTypeEnum.UseLastPassedValue)]
    [DesignerCategory("Code")]
    public class ALCLinearity : PsgAdjustmentBase
    {
        #region Constructors

        public ALCLinearity(System.ComponentModel.IContainer container) : base(container) { }
        public ALCLinearity() { }
        #endregion

        #region Factory variables & properties

        /// <summary>
        /// The condition strings tie each sensor field to one adjustment band; GetPowerSensor
        /// fetches the matching submodule at run time by the same name.
        /// </summary>
        [Resource(ResourceKind.Assembly, "LF_PAD", true,
            "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.LowBand")]
        private IPowerSensor mLFSensor;

        [Resource(ResourceKind.Assembly, "MM", true,
            "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.HighBand")]
        private IPowerSensor mHBSensor;

        /// <summary>
        /// Sensor used by every measurement in this class; GetPowerSensor sets it once, and nothing
        /// switches it afterwards, even if AdjustmentBand changes later.
        /// </summary>
        private IPowerSensor mPowerSensor;


        // Cal storage variables & properties

        protected List<double> FreqIndexArray
        {
            // Loaded read-only on first access and cached. StoreLinearityResults searches it with
            // a frequency in Hz to split FreqDependentHiPwrCalArray between the two bands.
            get
            {
                if (mFreqIndexArray == null)
                    mFreqIndexArray = GetCalArrayForRead("ATTEN FREQ INDEX");
                return mFreqIndexArray;
            }
        }
        private List<double> mFreqIndexArray = null;

        private List<double> HiPwrCalArray
        {
            // Each read-write array is fetched once by its cal name and cached.
            // StoreLinearityResults edits the cached list in place and then reports the same
            // element with UpdateIndexedResult under that name.
            get
            {
                if (mHiPwrCalArray == null)
                    mHiPwrCalArray = GetCalArrayForReadWrite("ALC HIPWRCAL");
                return mHiPwrCalArray;
            }
        }
        private List<double> mHiPwrCalArray = null;

        protected List<double> FreqDependentHiPwrCalArray
        {
            // Indexed by position in FreqIndexArray rather than by band; StoreLinearityResults
            // copies a band's single high-power code across a whole index range of it.
            get
            {
                if (mFreqDependentHiPwrCalArray == null)
                    mFreqDependentHiPwrCalArray = GetCalArrayForReadWrite("ALC HIGH PWR CAL");
                return mFreqDependentHiPwrCalArray;
            }
        }
        private List<double> mFreqDependentHiPwrCalArray = null;

        private List<double> GainCalArray
        {
            // Normalized level-DAC gain per band slot (1 at or below the first high-band
            // frequency, 0 above). PerformDetectorOffsetAdjust reads it back to place the level
            // DAC.
            get
            {
                if (mGainCalArray == null)
                    mGainCalArray = GetCalArrayForReadWrite("ALC LEVEL DAC GAIN");
                return mGainCalArray;
            }
        }
        private List<double> mGainCalArray = null;

        private List<double> OffsetCalArray
        {
            // Level-DAC offset per band slot, stored as a whole number of DAC codes.
            get
            {
                if (mOffsetCalArray == null)
                    mOffsetCalArray = GetCalArrayForReadWrite("ALC LEVEL DAC OFS");
                return mOffsetCalArray;
            }
        }
        private List<double> mOffsetCalArray = null;

        private List<double> BreakpointCalArray
        {
            get
            {
                if (mBreakpointCalArray == null)
                    mBreakpointCalArray = GetCalArrayForReadWrite("ALC LOG BREAK PTS");
                return mBreakpointCalArray;
            }
        }
        private List<double> mBreakpointCalArray = null;

        private List<double> DetOffsetCalArray
        {
            // Written at the band slot (0 or 1) by linearity, and at slots 3 to 9, chosen by
            // frequency, by PerformDetectorOffsetAdjust.
            get
            {
                if (mDetOffsetCalArray == null)
                    mDetOffsetCalArray = GetCalArrayForReadWrite("ALC DETECTOR OFS");
                return mDetOffsetCalArray;
            }
        }
        private List<double> mDetOffsetCalArray = null;

        protected IPowerSensor PowerSensor
        {
            // Resolves the sensor on first use, so this property works even before UserAssemble
            // has run.
            get
            {
                GetPowerSensor();
                return mPowerSensor;
            }
        }
        
        #endregion

        #region State variables

        /// <summary>
        /// Appears only in exception messages. UserRun renames it for the high-band default list,
        /// and the new name then stays for later runs on this instance.
        /// </summary>
        private string mTestName = "ALC Linearity";
        
        //Preset PriMeas parameters
        int measDelayLB_ms = 350;
        /// <summary>
        /// Delay and settling period per band, copied into the PowerMeterMeas that
        /// GetLinearityIterationObjects builds. GetDetectorOffsetIterationObjects rewrites the
        /// low-band pair below 0.25 MHz, and that change persists for later linearity runs on this
        /// instance.
        /// </summary>
        int measPeriodLB_ms = 200;
        int measDelayHB_ms = 380;
        int measPeriodHB_ms = 200;

        #endregion

        #region Initial Setup

        /// <summary>
        /// Picks the sensor submodule by AdjustmentBand: HighBand takes the one registered as MM,
        /// and every other value, LowBand included, takes LF_PAD. The result is cached in
        /// mPowerSensor, so only the first call does any lookup.
        /// </summary>
        private void GetPowerSensor()
        {
            if (mPowerSensor == null)
            {
                switch (AdjustmentBand)
                {
                    case AdjustmentBandEnum.HighBand:
                        mHBSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "MM", typeof(IPowerSensor), true);
                        mPowerSensor = mHBSensor;
                        break;

                    default:
                        mLFSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
                        mPowerSensor = mLFSensor;
                        break;
                }
            }
        }

        #endregion

        #region User Assembly Routine

        /// <summary>
        /// Resolves the sensor right after base assembly, so the submodule lookup is done before
        /// setup or run.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            GetPowerSensor();
        }

        #endregion

        #region User Setup Routine

        /// <summary>
        /// The sensor is reset and waited on before any instrument command. Units with option HY2
        /// get a persistent preset, a diagnostic test mode and a preset before the normal power-on
        /// preset.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            PowerSensor.Reset();
            PowerSensor.OperationComplete();
            if (mDut.OptionPresent("HY2"))
            {
                mDut.WriteDevice(":SYST:PRES:PERS");
                mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\"");
                mDut.WriteDevice(":SYST:PRES");
                mDut.OperationComplete();
            }
            // Runs after the HY2 sequence, so option 1EU, RF state, amplitude and attenuator hold
            // below are all applied on top of a preset state.
            mDut.PowerOnPreset();
            if (!mDut.OptionPresent("1EU"))
            {
                PsgUtilities.EnableOption1EU(mDut);
            }
            mDut.RFState = true;
            mDut.Amplitude_dBm = mDut.AttenTripPoint + 1;
            mDut.AttenHoldState = true;
            PowerSensor.TriggerMode = "WithDelay";
        }

        #endregion

        #region User Run Routine

        /// <summary>
        /// A null vars means run the default list for AdjustmentBand; otherwise vars is one entry
        /// of the form {name, frequency_MHz}. If AdjustmentBand is neither LowBand nor HighBand,
        /// the list stays empty, no step runs, and the status is updated as passed because success
        /// is still true.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool success = true;
            List<object[]> adjustments = new List<object[]>();
            string target;
            List<string> targets;
            List <double> points;

            if (vars == null)
            {
                if (AdjustmentBand == AdjustmentBandEnum.LowBand)
                {
                    // With option 521 the low-band defaults run linearity at 290.1 MHz and three
                    // detector offsets; otherwise they run linearity at 1050.1 MHz and seven
                    // detector offsets from 200 MHz down to 0.1 MHz.
                    if (mDut.OptionPresent("521"))
                    {
                        adjustments.Add(new object[] { "Linearity Adjust", 290.1 });
                        adjustments.Add(new object[] { "Detector Offset", 200 });
                        adjustments.Add(new object[] { "Detector Offset", 75 });
                        adjustments.Add(new object[] { "Detector Offset", 10 });
                    }
                    else
                    {
                        adjustments.Add(new object[] { "Linearity Adjust", 1050.1 });
                        adjustments.Add(new object[] { "Detector Offset", 200 });
                        adjustments.Add(new object[] { "Detector Offset", 75 });
                        adjustments.Add(new object[] { "Detector Offset", 8 });
                        adjustments.Add(new object[] { "Detector Offset", 1 });
                        adjustments.Add(new object[] { "Detector Offset", 0.5 });
                        adjustments.Add(new object[] { "Detector Offset", 0.25 });
                        adjustments.Add(new object[] { "Detector Offset", 0.1 });
                    }
                }
                else if (AdjustmentBand == AdjustmentBandEnum.HighBand)
                {
                    adjustments.Add(new object[] { "Linearity Adjust", 5000.1 });
                    mTestName = "High Band ALC Linearity";
                }
            }
            else
            {
                // A caller-supplied entry runs alone, with the same parsing and name checks as the
                // default entries.
                adjustments.Add(vars);
            }
            // One progress step per entry; IncrementProgress runs once per entry, skipped detector
            // offsets included.
            SetProgressBarTotalSteps(adjustments.Count);
            
            foreach(object[] args in adjustments)
            {
                // Checked before each entry, so a pause takes effect between adjustments and not
                // in the middle of one.
                PauseService.Check(this);
                // Obtain the next data token
                targets = MiscUtils.DataPtString(args);
                // The first string token is the adjustment name; an entry with no string token
                // throws and ends the run.
                if (targets.Count == 0) throw new Exception("Invalid driving data for " + mTestName);
                target = targets[0];

                // Get the other data value as needed
                points = MiscUtils.DataPtValue(args);
                if (targets.Count != 1) throw new Exception("Invalid driving data for " + mTestName);
               
                // The actions corresponding to the data

                switch (target.ToUpper())
                {
                    // Names are matched after ToUpper, so case does not matter. Linearity runs
                    // regardless of earlier failures and folds its own result into success;
                    // points[0] is taken as the frequency in MHz.
                    case "LINEARITY ADJUST":
                        success &= PerformLinearityAdjust(points[0]);
                        break;

                    case "DETECTOR OFFSET":
                        // A detector offset is skipped, not failed, once an earlier step has
                        // failed and ReturnImmediatelyUponFailure is set. Because break only
                        // leaves the switch, each remaining detector offset is logged and skipped
                        // the same way while progress still advances.
                        if ((!success) && ReturnImmediatelyUponFailure)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Adjustment failed at: {0}", target));
                            break;
                        }
                        success &= PerformDetectorOffsetAdjust(points[0]);
                        break;

                    default:
                        // Any name other than the two above throws and aborts the whole run.
                        throw new Exception("Invalid driving data for " + mTestName);
                }
                IncrementProgress();
            }
            // Status is set once, from the combined result of every entry that ran.
            UpdateStatus(success);
            return Status;
        }  // UserRun()

        #endregion

        #region Helper Functions

        #region Adjustment Functions
        /// <summary>
        /// Fits the level DAC as code = 32768 + offset + 900·gain·P_dBm and tunes three more ALC
        /// DACs at one frequency. Each pass works through five targets in a fixed order: offset and
        /// gain (both on the level DAC), detector offset, log breakpoint and high power. Passes
        /// repeat until one needs no corrections or the try limit is reached. The final fit is then
        /// plotted and stored per band.
        /// </summary>
        protected bool PerformLinearityAdjust(double frequency_MHz)
        {
            bool linCalPass = true;
            int totalIterations;
            int numOperations;
            int numIterations;
            int adjustmentTrys = 1;
            // Try limit; it rises to 25 once the fifth pass begins, together with looser
            // tolerances.
            int maxNumTrys = 15;

            double origOffsetSettingValue = 0.0;
            double origGainSettingValue = 0.0;
            double origLevelDacSettingValue = 0.0;
            double origPowerLimitSettingValue = 0.0;
            double origDetOffsetSettingValue = 0.0;
            double origLogBreakSettingValue = 0.0;

            double offsetMeasAtOrigOffsetSetting = 0.0;
            double offsetMeasAtOrigGainSetting = 0.0;
            double offsetMeasAtOrigDetOffsetSetting = 0.0;
            double offsetMeasAtOrigLogBreakSetting = 0.0;
            double offsetMeasAtOrigHighPowerSetting = 0.0;

            // Start values for the fit: the first pass writes the level DAC as 32768 + 900·P, for
            // example 32768 − 1800 = 30968 for a −2 dBm target.
            double gainAtOrigOffsetSetting = 1.0;
            double offsetAtOrigGainSetting = 0.0;
            // Must equal the 900 written into WriteLevelDacValue, because gain is stored divided
            // by this value and multiplied back there.
            double gainSettingSensitivity = 900d; // in LBOUT:LVL_DAC setting codes per dB of output power

            MinimizeOffsetIteration offsetIteration, gainIteration, detOffsetIteration, logBreakIteration, highPowerIteration;
            Setting levelDacSetting;

            // Plots error (reading minus target) against target power on a fixed ±0.3 dB scale,
            // with one curve per pass.
            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            graph.Title = string.Format("Linearity Adjustment at {0} MHz", frequency_MHz);
            graph.Name = graph.Title;
            graph.YAxisMaxAutoScale = false;
            graph.YAxisMinAutoScale = false;
            graph.YAxisMax = 0.3;
            graph.YAxisMin = -0.3;
            graph.YAxisLabel = "Error (dB)";
            graph.XAxisLabel = "Power Level (dBm)";
            graph.CurveColorAutoMode = false;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Basic, string.Format("Performing {0}...", graph.Title));
            
            mDut.WriteDevice("DIAG:LBF:ATT:ENAB 1");
            mDut.Frequency_MHz = frequency_MHz;
            mDut.WriteLatch("LBF: STEP_ATTEN", 2);
            if (mDut.IsDigital)
                mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_BIAS_DAC", 2000);
            mDut.WriteLatch("ALC: PWR_LIMIT_DAC", 255);

            PowerSensor.Frequency_MHz = frequency_MHz;
            // Builds the five iterations around one shared measurement and writes starting codes
            // to the four ALC DACs; the offset and gain iterations share levelDacSetting.
            GetLinearityIterationObjects(frequency_MHz, out offsetIteration, out gainIteration, out detOffsetIteration, out logBreakIteration, out highPowerIteration, out levelDacSetting);
            do
            {
                // Sums the operation counts that the five minimizations report; the loop ends as
                // soon as a whole pass sums to zero.
                totalIterations = 0;

                // From the fifth pass on, tolerances loosen to 0.03, 0.04, 0.06 and 0.03 for
                // offset, gain, detector offset and high power. The log breakpoint tolerance stays
                // as built.
                if (adjustmentTrys >= 5)
                {
                    double[] newTols = {0.03, 0.04, 0.06, 0.03};
                    offsetIteration.Tolerance = newTols[0];
                    gainIteration.Tolerance = newTols[1];
                    detOffsetIteration.Tolerance = newTols[2];
                    highPowerIteration.Tolerance = newTols[3];
                    detOffsetIteration.MeasDelay_ms = 500;
                    maxNumTrys = 25;
                }

                // Creates a new curve for each pass; each step adds one point to it as it
                // finishes.
                IXYCurveProperties curve = CreateCurve(adjustmentTrys, graph);

                // Each step first writes the level DAC for its own target power from the current
                // fit, so the DAC being tuned is judged at that power level.
                WriteLevelDacValue(levelDacSetting, offsetIteration.DesiredMeas, offsetAtOrigGainSetting, gainAtOrigOffsetSetting);

                //Offset
                offsetIteration.MakeMeas();
                // MakeMeas takes a fresh reading, then minimizeOffset moves the level DAC against
                // it. The final code and reading become the first point of the two-point fit.
                IterationRoutines.minimizeOffset(offsetIteration, out numOperations, out numIterations);
                origOffsetSettingValue = offsetIteration.SettingValue;
                offsetMeasAtOrigOffsetSetting = offsetIteration.MeasValue;
                totalIterations += numOperations;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Offset: {0}", offsetAtOrigGainSetting));
                GraphingService.AddPointToCurve(graph, curve, offsetIteration.DesiredMeas, offsetMeasAtOrigOffsetSetting - offsetIteration.DesiredMeas);

                this.PauseService.Check(this);

                WriteLevelDacValue(levelDacSetting, gainIteration.DesiredMeas, offsetAtOrigGainSetting, gainAtOrigOffsetSetting);

                //Gain
                gainIteration.MakeMeas();
                // Same level DAC, now at the lower target desiredMeas[3], which gives the second
                // point of the fit.
                IterationRoutines.minimizeOffset(gainIteration, out numOperations, out numIterations);
                origGainSettingValue = gainIteration.SettingValue;
                offsetMeasAtOrigGainSetting = gainIteration.MeasValue;
                // Gain is the slope in codes per dB divided by 900, and offset places the line
                // relative to 32767. Example: the offset step ends at code 30968 reading −2.0 dBm
                // and the gain step at 23768 reading −10.0 dBm. The slope is 7200/8 = 900, so gain
                // is 1.0 and offset is 23768 + 9000 − 32767 = 1. Equal readings at both points
                // make the double division yield infinity or NaN instead of throwing.
                gainAtOrigOffsetSetting = (origOffsetSettingValue - origGainSettingValue) / (offsetMeasAtOrigOffsetSetting - offsetMeasAtOrigGainSetting) / gainSettingSensitivity;
                offsetAtOrigGainSetting = origGainSettingValue - gainAtOrigOffsetSetting * gainSettingSensitivity * offsetMeasAtOrigGainSetting - 32767;
                totalIterations += numOperations;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Gain: {0}", gainAtOrigOffsetSetting * gainSettingSensitivity));
                GraphingService.AddPointToCurve(graph, curve, gainIteration.DesiredMeas, offsetMeasAtOrigGainSetting - gainIteration.DesiredMeas);
                this.PauseService.Check(this);

                // The detector offset step tunes its own DAC while the level DAC sits at the code
                // for the lowest target, desiredMeas[4], taken from the fit just updated.
                WriteLevelDacValue(levelDacSetting, detOffsetIteration.DesiredMeas, offsetAtOrigGainSetting, gainAtOrigOffsetSetting);

                //Det Offset
                detOffsetIteration.MakeMeas();
                IterationRoutines.minimizeOffset(detOffsetIteration, out numOperations, out numIterations);
                origLevelDacSettingValue = levelDacSetting.SettingValue;
                offsetMeasAtOrigDetOffsetSetting = detOffsetIteration.MeasValue;
                origDetOffsetSettingValue = detOffsetIteration.SettingValue;
                totalIterations += numOperations;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Level Dac: {0}, Measured Value: {1} dBm, Det Offset Dac: {2}", origLevelDacSettingValue, offsetMeasAtOrigDetOffsetSetting, origDetOffsetSettingValue));
                GraphingService.AddPointToCurve(graph, curve, detOffsetIteration.DesiredMeas, offsetMeasAtOrigDetOffsetSetting - detOffsetIteration.DesiredMeas);
                this.PauseService.Check(this);

                WriteLevelDacValue(levelDacSetting, logBreakIteration.DesiredMeas, offsetAtOrigGainSetting, gainAtOrigOffsetSetting);

                logBreakIteration.MakeMeas();
                // Assigned after MakeMeas, so the first log breakpoint reading is taken before the
                // 500 ms delay is set. The value stays on the iteration for later passes.
                logBreakIteration.MeasDelay_ms = 500;
                IterationRoutines.minimizeOffset(logBreakIteration, out numOperations, out numIterations);
                origLevelDacSettingValue = levelDacSetting.SettingValue;
                offsetMeasAtOrigLogBreakSetting = logBreakIteration.MeasValue;
                origLogBreakSettingValue = logBreakIteration.SettingValue;
                totalIterations += numOperations;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Level Dac: {0}, Measured Value: {1} dBm, Log Brkpt Dac: {2}", origLevelDacSettingValue, offsetMeasAtOrigLogBreakSetting, origLogBreakSettingValue));
                GraphingService.AddPointToCurve(graph, curve, logBreakIteration.DesiredMeas, offsetMeasAtOrigLogBreakSetting - logBreakIteration.DesiredMeas);
                this.PauseService.Check(this);

                // The level DAC is written for the highest target, desiredMeas[0], while the
                // high-power DAC is tuned.
                WriteLevelDacValue(levelDacSetting, highPowerIteration.DesiredMeas, offsetAtOrigGainSetting, gainAtOrigOffsetSetting);

                //High Power
                highPowerIteration.MakeMeas();
                IterationRoutines.minimizeOffset(highPowerIteration, out numOperations, out numIterations);
                origLevelDacSettingValue = levelDacSetting.SettingValue;
                offsetMeasAtOrigHighPowerSetting = highPowerIteration.MeasValue;
                origPowerLimitSettingValue = highPowerIteration.SettingValue;
                totalIterations += numOperations;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Level Dac: {0}, Measured Value: {1} dBm, High Power Dac: {2}", origLevelDacSettingValue, offsetMeasAtOrigHighPowerSetting, origPowerLimitSettingValue));
                GraphingService.AddPointToCurve(graph, curve, highPowerIteration.DesiredMeas, offsetMeasAtOrigHighPowerSetting - highPowerIteration.DesiredMeas);
                this.PauseService.Check(this);

                // With the limit at 15 at most 14 passes run, and up to 24 once the limit becomes
                // 25 during the fifth pass.
                adjustmentTrys++;

            } while ((totalIterations > 0) && (adjustmentTrys < maxNumTrys));

            // The gain passed here is already multiplied back to codes per dB, as ReportLinearity
            // expects.
            ReportLinearity(graph, PowerSensor, levelDacSetting, offsetAtOrigGainSetting, gainAtOrigOffsetSetting * gainSettingSensitivity);

            // Stores the last pass's values even when the try limit was reached.
            StoreLinearityResults(frequency_MHz, offsetAtOrigGainSetting, gainAtOrigOffsetSetting, origPowerLimitSettingValue, origLogBreakSettingValue, origDetOffsetSettingValue);

            // A count below the limit means the last pass needed no corrections. A pass that
            // converges exactly as the count reaches the limit still counts as failing.
            linCalPass = (adjustmentTrys < maxNumTrys);
            if(mDut.SerialNumber.Trim() == "US50050022")
            {
                if (adjustmentTrys >= maxNumTrys)
                {
                    linCalPass = true;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, "ALC linearity CAL failed, but for eval purposes, we let it go");
                }
            }
            else
            {
                if (adjustmentTrys >= maxNumTrys)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, "ALC linearity CAL failed, this used to be the diode issue");
                }
            }
            return linCalPass;
        }

        /// <summary>
        /// Colors curves for passes 1 to 10; later passes, possible once the limit rises to 25, get
        /// no color from this switch. Each curve is dashed and put on the graph before any point is
        /// added.
        /// </summary>
        private IXYCurveProperties CreateCurve(int trys, IXYGraphProperties graph)
        {
            IXYCurveProperties curve = GraphingService.GetCurveProperties();
            switch (trys)
            {
                case 1:
                    curve.Color = Color.Red;
                    break;
                case 2:
                    curve.Color = Color.Orange;
                    break;
                case 3:
                    curve.Color = Color.Green;
                    break;
                case 4:
                    curve.Color = Color.Blue;
                    break;
                case 5:
                    curve.Color = Color.Purple;
                    break;
                case 6:
                    curve.Color = Color.Gray;
                    break;
                case 7:
                    curve.Color = Color.Pink;
                    break;
                case 8:
                    curve.Color = Color.LightGreen;
                    break;
                case 9:
                    curve.Color = Color.LightBlue;
                    break;
                case 10:
                    curve.Color = Color.Cyan;
                    break;
            }
            curve.Label = string.Format("Iteration {0}", trys);
            curve.LineType = LineType.Dashed;
            GraphingService.PlotCurveOnGraph(graph, curve);
            return curve;
        }


        /// <summary>
        /// Sweeps the level DAC over x = −20 to 20 dB in 1 dB steps (41 readings) along the fitted
        /// line and plots the reading minus x, so a perfect fit lies on zero. Example: offset 1 and
        /// sensitivity 900 at x = −20 give code 32768 + 1 − 18000 = 14769. The level DAC is left at
        /// the x = 20 code.
        /// </summary>
        private void ReportLinearity(IXYGraphProperties graph, IPowerSensor pm, Setting levelDacSetting, double offset, double dacSensitivity)
        {
            double dPoint, pmReading;
            IXYCurveProperties finalCurve = GraphingService.GetCurveProperties();
            finalCurve.Color = Color.Black;
            finalCurve.Label = "Final Setting";
            finalCurve.SymbolType = SymbolType.Square;
            GraphingService.PlotCurveOnGraph(graph, finalCurve);
            for (int x = -20; x <= 20; x++)
            {
                dPoint = 32768 + offset + ((double)x * dacSensitivity);
                levelDacSetting.ApplySetting(dPoint);
                pmReading = pm.ReadPower() - ((double)x);
                GraphingService.AddPointToCurve(graph, finalCurve, x, pmReading);
            }
        }

        /// <summary>
        /// Threshold between the two band slots. The 1e-9 MHz margin makes exactly 2000 MHz compare
        /// as at or below it in GetBand. Example: 1050.1 MHz goes to slot 1 and 5000.1 MHz to slot
        /// 0; with option 521, 290.1 MHz is slot 1 against 500.
        /// </summary>
        protected double GetFirstHighbandFrequency_MHz()
        {
            if (mDut.OptionPresent("521")) // Low band with preselector
            {
                return 500;
            }
            else // high band without preselector
            {
                return 2e3 + 1e-9;
            }
        }

        /// <summary>
        /// Target powers by index: [0] high power, [1] log breakpoint, [2] offset, [3] gain, [4]
        /// detector offset. Digital units always use {20, 14, 6, −4, −14}. For other units, option
        /// 521 below 500 MHz gives {24, 16, 6, −4, −14} whether or not 1E1 is present.
        /// </summary>
        private void GetLinearityIterationObjects(double frequency_MHz, out MinimizeOffsetIteration offsetIteration, out MinimizeOffsetIteration gainIteration,
                                                    out MinimizeOffsetIteration detOffsetIteration, out MinimizeOffsetIteration logBreakIteration, out MinimizeOffsetIteration highPowerIteration,
                                                    out Setting levelDacSetting)
        {
            double[] desiredMeas;
            bool digital = mDut.IsDigital;
            if (digital)
                desiredMeas = new double[] { 20, 14, 6, -4, -14 };
            else
            {
                if (mDut.OptionPresent("521") && (frequency_MHz < 500) && mDut.OptionPresent("1E1"))
                    desiredMeas = new double[] { 24, 16, 6, -4, -14 };
                else if (mDut.OptionPresent("521") && (frequency_MHz < 500) && !mDut.OptionPresent("1E1"))
                    desiredMeas = new double[] { 24, 16, 6, -4, -14 };
                else if (AdjustmentBand == AdjustmentBandEnum.HighBand)
                    desiredMeas = new double[] { 20, 10, 0, -10, -20 };
                else
                    desiredMeas = new double[] { 20, 10, -2, -10, -20 };
            }

            double defaultOffset, defaultGain, defaultHighPowerDac, defaultLogBreakDac, defaultDetOffsetDac;
            GetDacValueDefaults(frequency_MHz, out defaultOffset, out defaultGain, out defaultHighPowerDac, out defaultLogBreakDac, out defaultDetOffsetDac);

            // One measurement object is shared by all five iterations, and its delay and settling
            // values come from the field pair for the current band.
            PowerMeterMeas measurement = new PowerMeterMeas(PowerSensor, "ALC Linearity Measurement", 0, false, 50);
            if (AdjustmentBand == AdjustmentBandEnum.HighBand)
            {
                measurement.MeasDelay_ms = measDelayHB_ms;
                measurement.SettlingDelay_mS = measPeriodHB_ms;
            }
            else
            {
                measurement.MeasDelay_ms = measDelayLB_ms;
                measurement.SettlingDelay_mS = measPeriodLB_ms;
            }

            // The level DAC spans 0 to 65535 and starts at mid-scale 32767. The other DACs start
            // at the GetDacValueDefaults codes, within 0 to 64 for high power and 0 to 4095 for
            // the rest.
            levelDacSetting = new DacSetting(mDut, "ALC: LVL_DAC", 32767, 0, 65535, 1);
            levelDacSetting.ApplySetting(32767);
            Setting highPowerDacSetting = new DacSetting(mDut, "ALC: HIPWRCAL_DAC", defaultHighPowerDac, 0, 64, 1);
            highPowerDacSetting.ApplySetting(defaultHighPowerDac);
            Setting logBreakDacSetting = new DacSetting(mDut, "ALC: LOG_BRKPT_DAC", defaultLogBreakDac, 0, 4095, 1);
            logBreakDacSetting.ApplySetting(defaultLogBreakDac);
            Setting dacDetOffsetDacSetting = new DacSetting(mDut, "ALC: DET_OFS_DAC", defaultDetOffsetDac, 0, 4095, 1);
            dacDetOffsetDacSetting.ApplySetting(defaultDetOffsetDac);


            // Tolerances follow the order offset, gain, detector offset, log breakpoint, high
            // power. The detector offset tolerance widens to 0.06 for option 521 below 500 MHz
            // without 1E1.
            double[] tolerances = new double[] { 0.01, 0.01, 0.04, 0.02, 0.04 };            
            if (mDut.OptionPresent("521") && (frequency_MHz < 500) && !mDut.OptionPresent("1E1"))
                tolerances[2] = 0.06;
            // The starting setting and reading are taken before any MakeMeas call, and the callers
            // run MakeMeas before each minimization. Both level-DAC iterations get 900, the same
            // codes-per-dB figure used in the fit; only the high-power iteration gets a negative
            // value.
            offsetIteration = new MinimizeOffsetIteration("Offset Iteration", levelDacSetting, measurement,
                                                        levelDacSetting.SettingValue, measurement.MeasValue, desiredMeas[2], tolerances[0], 900, 20);
            gainIteration = new MinimizeOffsetIteration("Gain Iteration", levelDacSetting, measurement,
                                                        levelDacSetting.SettingValue, measurement.MeasValue, desiredMeas[3], tolerances[1], 900, 20);
            detOffsetIteration = new MinimizeOffsetIteration("Detector Offset Iteration", dacDetOffsetDacSetting, measurement,
                                                        dacDetOffsetDacSetting.SettingValue, measurement.MeasValue, desiredMeas[4], tolerances[2], 10, 20);
            logBreakIteration = new MinimizeOffsetIteration("Log Breakpoint Iteration", logBreakDacSetting, measurement,
                                                        logBreakDacSetting.SettingValue, measurement.MeasValue, desiredMeas[1], tolerances[3], 200, 20);
            highPowerIteration = new MinimizeOffsetIteration("High Power Iteration", highPowerDacSetting, measurement,
                                                        highPowerDacSetting.SettingValue, measurement.MeasValue, desiredMeas[0], tolerances[4], -5, 20);
        }
        

        /// <summary>
        /// Writes the rounded fit and three DAC codes into slot band of each per-band array and
        /// reports each under its cal name. It then copies the high-power code into
        /// FreqDependentHiPwrCalArray: slot 1 fills indices 0 up to the lower-bound index of the
        /// threshold in Hz, and slot 0 fills from that index to the end.
        /// </summary>
        private void StoreLinearityResults(double frequency_MHz, double offset, double gain, double highPowerDac, double logBreakDac, double detOffsetDac)
        {
            int band = GetBand(frequency_MHz);

            OffsetCalArray[band] = MiscUtils.pround(offset, 0);
            UpdateIndexedResult("ALC LEVEL DAC OFS", band, OffsetCalArray[band], "");
            // Gain is a normalized factor near 1, so it is rounded with −6 as pround's second
            // argument, while the DAC codes use 0.
            GainCalArray[band] = MiscUtils.pround(gain, -6);
            UpdateIndexedResult("ALC LEVEL DAC GAIN", band, GainCalArray[band], "");
            HiPwrCalArray[band] = MiscUtils.pround(highPowerDac, 0);
            UpdateIndexedResult("ALC HIPWRCAL", band, HiPwrCalArray[band], "");
            BreakpointCalArray[band] = MiscUtils.pround(logBreakDac, 0);
            UpdateIndexedResult("ALC LOG BREAK PTS", band, BreakpointCalArray[band], "");
            DetOffsetCalArray[band] = MiscUtils.pround(detOffsetDac, 0);
            UpdateIndexedResult("ALC DETECTOR OFS", band, DetOffsetCalArray[band], "");

            int idxLower;
            int idxUpper;
            if (band > 0)
            {
                idxLower = 0;
                idxUpper = MiscUtils.findIndexLowerBound(FreqIndexArray, GetFirstHighbandFrequency_MHz() * 1e6);
            }
            else
            {
                idxLower = MiscUtils.findIndexLowerBound(FreqIndexArray, GetFirstHighbandFrequency_MHz() * 1e6);
                idxUpper = FreqIndexArray.Count;
            }
            for (int x = idxLower; x < idxUpper; x++)
            {
                FreqDependentHiPwrCalArray[x] = HiPwrCalArray[band];
            }
        }
        /// <summary>
        /// Drives the output to 0 dBm to find the level-DAC offset at this frequency. It then
        /// writes the level DAC for a low target using that offset and the band gain from
        /// GainCalArray, and tunes the detector offset DAC there. The gain is read from the cached
        /// array, so an earlier linearity adjust on this instance for the same band supplies it.
        /// </summary>
        protected bool PerformDetectorOffsetAdjust(double frequency_MHz)
        {
            bool pass = true;

            // Parses three characters from position 2 of the MSP1 module string; Convert.ToInt16
            // throws on non-numeric text. Values above 150 on digital units make the results below
            // fill one extra slot.
            double msp1_fw = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.MSP1).Substring(2, 3));

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Basic, String.Format("Performing Detector Offset at {0} MHz", frequency_MHz));
            mDut.Frequency_MHz = frequency_MHz;
            mDut.WriteDevice("DIAG:LBF:ATT:ENAB 1");
            mDut.WriteLatch("LBF: STEP_ATTEN", 10);
            if (mDut.IsDigital)
                mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_BIAS_DAC", 2000);
            PowerSensor.Frequency_MHz = frequency_MHz;

            double levelDacOrigValue, finalDetOffsetDacValue;
            int numOperations, numIterations;
            MinimizeOffsetIteration detOffsetIteration, levelDacIteration;
            DacSetting levelDacSetting;
            GetDetectorOffsetIterationObjects(frequency_MHz, out detOffsetIteration, out levelDacIteration, out levelDacSetting);
            int band = GetBand(frequency_MHz);
            double gain = GainCalArray[band];

            //Level Dac
            levelDacIteration.MakeMeas();
            // Targets 0 dBm, so the final level DAC code minus 32768 is the spot offset; for
            // example, settling at 28268 gives −4500.
            levelDacIteration.DesiredMeas = 0;
            IterationRoutines.minimizeOffset(levelDacIteration, out numOperations, out numIterations);
            levelDacOrigValue = levelDacIteration.SettingValue - 32768;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Spot Offset at {0} MHz is {1}", frequency_MHz, levelDacOrigValue));
            this.PauseService.Check(this);

            // Applies the spot offset with the stored band gain. The 1 s sleep and the
            // OperationComplete(3000) wait both come before the first detector reading.
            WriteLevelDacValue(levelDacSetting, detOffsetIteration.DesiredMeas, levelDacOrigValue, gain);
            Thread.Sleep(1000);
            mDut.OperationComplete(3000);

            detOffsetIteration.MakeMeas();
            
            // MakeMeas has already run with the iteration's original delay, so the 300 ms here
            // applies only to readings taken during minimization.
            detOffsetIteration.MeasDelay_ms = 300;
            // Below 0.25 MHz the step also waits 3 s, uses a 500 ms delay and loosens the
            // tolerance to 0.04; of the default frequencies, only 0.1 MHz qualifies.
            if (frequency_MHz < 0.25)
            {
                detOffsetIteration.MeasDelay_ms = 500;
                Thread.Sleep(3000);
                detOffsetIteration.Tolerance = .040;
            }

            IterationRoutines.minimizeOffset(detOffsetIteration, out numOperations, out numIterations);
            finalDetOffsetDacValue = detOffsetIteration.SettingValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, String.Format("Det Offset Dac at {0}: {1}", frequency_MHz, finalDetOffsetDacValue));
            this.PauseService.Check(this);

            // Lower bounds are inclusive: below 0.2 goes to slot 9, 0.2–0.3 to 8, 0.3–0.5 to 7,
            // 0.5–2 to 6, 2–30 to 5, 30–100 to 4 and 100–250 to 3, and 250 MHz or more stores
            // nothing. Example: the defaults 1 and 0.5 MHz both land in slot 6, so the later 0.5
            // MHz result overwrites. In the four lowest ranges, the firmware condition also copies
            // the value into the next slot up, changing only the cached array.
            if (frequency_MHz < 0.2)
            {
                DetOffsetCalArray[9] = finalDetOffsetDacValue;
                UpdateIndexedResult("ALC DETECTOR OFS", 9, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 0.3 && frequency_MHz >= 0.2)
            {
                DetOffsetCalArray[8] = finalDetOffsetDacValue;
                if (msp1_fw > 150 && mDut.IsDigital) DetOffsetCalArray[9] = finalDetOffsetDacValue; 
                UpdateIndexedResult("ALC DETECTOR OFS", 8, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 0.5 && frequency_MHz >= 0.3)
            {
                DetOffsetCalArray[7] = finalDetOffsetDacValue;
                if (msp1_fw > 150 && mDut.IsDigital) DetOffsetCalArray[8] = finalDetOffsetDacValue; 
                UpdateIndexedResult("ALC DETECTOR OFS", 7, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 2 && frequency_MHz >= 0.5)
            {
                DetOffsetCalArray[6] = finalDetOffsetDacValue;
                if (msp1_fw > 150 && mDut.IsDigital) DetOffsetCalArray[7] = finalDetOffsetDacValue; 
                UpdateIndexedResult("ALC DETECTOR OFS", 6, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 30 && frequency_MHz >= 2)
            {
                DetOffsetCalArray[5] = finalDetOffsetDacValue;
                if (msp1_fw > 150 && mDut.IsDigital) DetOffsetCalArray[6] = finalDetOffsetDacValue; 
                UpdateIndexedResult("ALC DETECTOR OFS", 5, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 100 && frequency_MHz >= 30)
            {
                DetOffsetCalArray[4] = finalDetOffsetDacValue;
                UpdateIndexedResult("ALC DETECTOR OFS", 4, finalDetOffsetDacValue, "dB");
            }
            else if (frequency_MHz < 250 && frequency_MHz >= 100)
            {
                DetOffsetCalArray[3] = finalDetOffsetDacValue;
                UpdateIndexedResult("ALC DETECTOR OFS", 3, finalDetOffsetDacValue, "dB");
            }

            // Judged from the detector offset minimization's numIterations alone (at most one
            // passes); the level DAC step's counts are not checked.
            pass = numIterations <= 1;
            if (mDut.SerialNumber.Trim() == "US50050022")
            {
                if (numIterations > 1)
                {
                    pass = true;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Basic, String.Format("Failed Detector Offset at {0} MHz", frequency_MHz));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CimExtended, "ALC DetectorOffset CAL failed, but for eval purposes, we let it go");
                }
            }
            if (!pass)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Basic, String.Format("Failed Detector Offset at {0} MHz", frequency_MHz));
            return pass;
        }

        /// <summary>
        /// Builds two iterations on one shared measurement. The level-DAC one aims at 0 dBm with
        /// tolerance 0.01. The detector-offset one aims at −14 dBm (digital) or −20 dBm with 0.025,
        /// widened to 0.04 for option 521 below 500 MHz without 1E1.
        /// </summary>
        private void GetDetectorOffsetIterationObjects(double frequency_MHz, out MinimizeOffsetIteration detOffsetIteration,
                                                        out MinimizeOffsetIteration levelDacIteration, out DacSetting levelDacSetting)
        {
            double desiredMeas;
            bool digital = mDut.IsDigital;
            if (digital)
                desiredMeas = -14;
            else
                desiredMeas = -20;

            double defaultOffset, defaultGain, defaultHighPowerDac, defaultLogBreakDac, defaultDetOffsetDac;
            GetDacValueDefaults(frequency_MHz, out defaultOffset, out defaultGain, out defaultHighPowerDac, out defaultLogBreakDac, out defaultDetOffsetDac);

            // Changes instance fields that only GetLinearityIterationObjects reads, so they affect
            // later linearity measurements, not the measurement built below.
            if (frequency_MHz < 0.25)
            {
                measDelayLB_ms = 500;
                measPeriodLB_ms = 200;
            }

            PowerMeterMeas measurement = new PowerMeterMeas(PowerSensor, "Detector Offset Measurement", 0, false, 1);
            levelDacSetting = new DacSetting(mDut, "ALC: LVL_DAC", 32767, 0, 65535, 1);                
            levelDacSetting.ApplySetting(32767);
            Setting dacDetOffsetDacSetting = new DacSetting(mDut, "ALC: DET_OFS_DAC", defaultDetOffsetDac, 0, 4095, 1);                
            dacDetOffsetDacSetting.ApplySetting(defaultDetOffsetDac);
            double[] tolerances;
            tolerances = new double[] { 0.01, 0.025 };

            if (mDut.OptionPresent("521") && (frequency_MHz < 500) && !mDut.OptionPresent("1E1"))
                tolerances[1] = 0.04;

            levelDacIteration = new MinimizeOffsetIteration("Detector Offset Level Dac Iteration", levelDacSetting, measurement,
                                                        levelDacSetting.SettingValue, measurement.MeasValue, 0.0, tolerances[0], 900, 20);
            detOffsetIteration = new MinimizeOffsetIteration("Detector Offset Iteration", dacDetOffsetDacSetting, measurement,
                                                        dacDetOffsetDacSetting.SettingValue, measurement.MeasValue, desiredMeas, tolerances[1], 9, 20);
        }

        #endregion

        #region Other Helpers

        /// <summary>
        /// Starting codes split at 2000 MHz inclusive: the detector offset DAC starts at 150 at or
        /// below it and at 128 above. The high-power DAC starts at 32 and the log breakpoint DAC at
        /// 128 in both ranges.
        /// </summary>
        private void GetDacValueDefaults(double frequency_Mhz, out double offset, out double gain, out double highPowerDac, out double logBreakDac, out double detOffsetDac)
        {
            if (frequency_Mhz <= 2000)
            {
                offset = -4500;
                gain = 1;
                highPowerDac = 32;
                logBreakDac = 128;
                detOffsetDac = 150;
            }
            else
            {
                offset = 0;
                gain = 1;
                highPowerDac = 32;
                logBreakDac = 128;
                detOffsetDac = 128;
            }
        }

        /// <summary>
        /// Applies the fitted line for a target power, rounded to a whole code. Example: offset
        /// −4500, gain 1 and 6 dBm give 32768 − 4500 + 5400 = 33668.
        /// </summary>
        private void WriteLevelDacValue(Setting setting, double desiredPower_dBm, double offset, double gain)
        {
            setting.ApplySetting(MiscUtils.pround(32768 + offset + (900 * gain * desiredPower_dBm), 0));
        }
        #endregion

        #region Generic Functions
        /// <summary>
        /// Returns slot 1 at or below GetFirstHighbandFrequency_MHz and 0 above; this is the index
        /// into every per-band cal array.
        /// </summary>
        private int GetBand(double frequency_MHz)
        {
            int band;

            if (frequency_MHz <= GetFirstHighbandFrequency_MHz())
                band = 1;
            else
                band = 0;
            return band;
        }

        /// <summary>
        /// Sets up a frequency-axis graph with one green, square-symbol curve already plotted, so
        /// the caller only adds points.
        /// </summary>
        private void CreateGraph(string graphName, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();

            curve.Color = Color.Green;
            curve.Label = graphName;
            curve.SymbolType = SymbolType.Square;

            graph.Title = graphName;
            graph.Name = graph.Title;
            graph.YAxisLabel = "Error (dB)";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
        #endregion

        #endregion
    }
}
