/*
 * Calibrates the ALC power-clamp DAC over the RF chain frequency table for up to four clamp cases,
 * writing one value per frequency into a read-write cal array. UserSetup reads the frequency and
 * system-value arrays and presets the instrument. UserRun picks the cases and sets each one's
 * frequency range, low-band filter and settling time, then passes control to CalPwrClamp. At each
 * frequency, CalPwrClamp levels the output through DoLeveledPowerSearch and DoPowerSearchAtLevel,
 * and may drive the level DAC into detector compression with FindCompressionPtSlopeMethod.
 * PerformClamp then walks the clamp DAC with DecrementToClamp and IncrementToUnclamp, which both
 * use PowerClamped's perturbation test. mPassStatus is shared by every step and is never reset, so
 * after the first failure the current sweep stops and later cases sweep no frequencies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
        /// <summary>
        /// Algorithm 195, a Cal operation. CalTest builds it with the parameterless constructor,
        /// then calls UserSetup, UserRun and UserCleanup.
        /// </summary>
        [CalTestAlgorithm(195, "Power Clamp Calibration", OperationTypeEnum.Cal, OperationRecoverTypeEnum.CalState)]
        [DesignerCategory("Code")]
        public class PowerClampCal : PsgAdjustmentBase
        {
            #region Member data

            /// <summary>
            /// Cal frequencies in Hz, read from "RF CHAIN INDEX". Each index into this list is also
            /// the index into mPowerClampArray.
            /// </summary>
            private List<double> mFreqIndexArray;
            /// <summary>
            /// Entries from "SYSTEM VALUES". Index 3 is the base of the standard clamp power, and
            /// index 11 is the amplitude power limit written in InitializeDut.
            /// </summary>
            private List<double> mSystemValuesArray;
            /// <summary>
            /// Cal array of the case now running. Before the sweep, each entry holds the previous
            /// value, which PerformClamp uses as its starting point. Each swept entry is then
            /// overwritten with the new result.
            /// </summary>
            private List<double> mPowerClampArray;
            /// <summary>
            /// Starts true and is only ever cleared. It is shared by every case and frequency, so a
            /// single failure fails the whole run.
            /// </summary>
            private bool mPassStatus = true;
            private bool mLpfOn = false;
            private DacSetting mLvlDacSetting;
            /// <summary>
            /// Clamp DAC, ALC: PWR_LIMIT_DAC. A setting of 255 means no clamping, and all clamp
            /// searches work on this object.
            /// </summary>
            private DacSetting mClampDacSetting;
            private AbusMeas mDetLvlAbusMeasObj;
            private AbusMeas mAlcIntAbusMeasObj;
            /// <summary>
            /// Current cal frequency in MHz. PerformClamp only uses it for logging.
            /// </summary>
            private double mCalFreq_MHz;
            private double mMaxCalFreq_Hz;
            private double mMinCalFreq_Hz;
            private double mMaxSpecPower;
            /// <summary>
            /// Settling time passed to both AbusMeas objects when CalPwrClamp builds them: 500 ms
            /// with the low-band filter on, otherwise 100 ms.
            /// </summary>
            private int mSettlingTime_ms;
            /// <summary>
            /// The raw case string. For "ATTEN PROTECT" it differs from the array name.
            /// DoPowerSearchAtLevel compares against this string, not the array name.
            /// </summary>
            private string mPowerClampCal;
            private bool mNewAmpFilter = false;
            #endregion  // Member data

            #region Public API


            /// <summary>
            /// This is the constructor that will be invoked by DesignerHost.
            /// </summary>
            /// <param name="container"></param>
            public PowerClampCal(IContainer container)
                : base(container)
            {
            }

            /// <summary>
            /// This is the constructor that will be invoked by CalTest.
            /// </summary>
            public PowerClampCal()
                : base()
            {
            }


            #endregion  // Public API
            #region Protected API
            /// <summary>
            /// derived classes must implement this method; setup a context to be executed 1x1
            /// prior to any calls to RunCount and UserRun
            /// </summary>
            protected override void UserSetup()
            {
				// Characters 2 to 4 of the RFMB VUF string are parsed as a number. Substring or
				// Convert.ToInt16 throws if the string is shorter than five characters or those
				// characters are not numeric. A value of 150 or more, for example 151, sets
				// mNewAmpFilter. GetClampPower then uses frequency-scaled option offsets, and the
				// 1EA case without option 521 uses a flat 25 dBm.
				int rfmbDate = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.RFMB).Substring(2, 3));
				mNewAmpFilter = (rfmbDate >= 150);
				
                base.UserSetup();
                // These reads must stay before InitializeDut, because InitializeDut reads
                // mSystemValuesArray[11].
                mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                mSystemValuesArray = GetCalArrayForRead("SYSTEM VALUES");
                InitializeDut("CW");
            }


            /// <summary>
            /// derived classes must implement this method; run an iteration of the current context
            /// </summary>
            public override PrimaryOutcome UserRun(object[] vars)
            {
                double maxPwrSetting = mSystemValuesArray[3];
                string clampCase = "";
                List<object[]> calCases = new List<object[]>();
                // True when any of options 521, 1EH or HEH is present. It is only used to add the
                // low-band-filter case to the default list.
                bool HBZ6cal = ((mDut.OptionPresent("521") || mDut.OptionPresent("1EH")) || mDut.OptionPresent("HEH"));
                IXYGraphProperties graph = null;
                IXYCurveProperties curve = null;
                // If the caller supplies vars, only that one case runs, named by vars[0]. If vars
                // is null, the default list below is built.
                if (vars != null)
                {
                    calCases.Add(vars);
                }
                else
                {
					// Default order: standard power (only when option 521 is absent and the
					// instrument is not digital), then 1EA (always), then LBF ON (any of 521, 1EH
					// or HEH), then ATTEN PROTECT (only when both 521 and 1E1 are present).
					if (!mDut.OptionPresent("521") & !mDut.IsDigital) calCases.Add(new object[] { "ALC POWER LIMIT" });
					calCases.Add(new object[] { "ALC POWER LIMIT 1EA" });
						if (HBZ6cal) calCases.Add(new object[] { "ALC POWER LIMIT LBF ON" });
	
                    if (mDut.OptionPresent("521") & mDut.OptionPresent("1E1")) calCases.Add(new object[] { "ATTEN PROTECT" });
                }
                // Cases run in list order. Each one sets the shared range, filter and settling
                // fields that CalPwrClamp reads, then calibrates its own array.
                foreach (object[] step in calCases)
                {
                    // Get and Set the correct Array to read from:
                    mPowerClampCal = Convert.ToString(step[0]);

                    // Set Amplitude based on Power Clamp Case:
                    if (mPowerClampCal == "ALC POWER LIMIT")
                    {
                        clampCase = "ALC POWER LIMIT";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Calibrating ALC Power Clamp for Standard Power Case");
                        mLpfOn = false;
                        // The upper limit is the lower of the instrument maximum and 3.2 GHz. For
                        // example, a 6000 MHz instrument stops at 3.2e9 Hz and a 2000 MHz one
                        // stops at 2e9 Hz. The lower limit is never below the first table entry.
                        mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz*1e6, 3.2e9);
                        mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz*1e6, mFreqIndexArray[0]);

                        CreateGraph(mPowerClampCal, mMinCalFreq_Hz / 1e6, mMaxCalFreq_Hz / 1e6, out graph, out curve);
                    }
                    else if (mPowerClampCal == "ALC POWER LIMIT 1EA")
                    {
                        clampCase = "ALC POWER LIMIT 1EA";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Calibrating ALC Power Clamp for High Power Case");
                        mLpfOn = false;
                        mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz*1e6, 3.2e9);
                        mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz*1e6, mFreqIndexArray[0]);

                        CreateGraph(mPowerClampCal, mMinCalFreq_Hz / 1e6, mMaxCalFreq_Hz / 1e6, out graph, out curve);
                    }
                    else if (mPowerClampCal == "ALC POWER LIMIT LBF ON")
                    {
                        clampCase = "ALC POWER LIMIT LBF ON";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Calibrating ALC Power Clamp for Low Band Filters On");
                        // Only this case turns the low-band filter on. Its sweep stops at 2 GHz,
                        // and it gets the longer 500 ms settling time.
                        mLpfOn = true;
                        mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz*1e6, 2000e6);
                        mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz*1e6, mFreqIndexArray[0]);

                        CreateGraph(mPowerClampCal, mMinCalFreq_Hz / 1e6, mMaxCalFreq_Hz / 1e6, out graph, out curve);
                    }
                    else if (mPowerClampCal == "ATTEN PROTECT")
                    {
                        // Here mPowerClampCal stays "ATTEN PROTECT". clampCase, which names the
                        // cal array and drives GetClampPower and CalPwrClamp, becomes "ALC POWER
                        // LIMIT ATTEN PROTECT".
                        clampCase = "ALC POWER LIMIT ATTEN PROTECT";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Calibrating ALC Power Clamp for Atten Protect in opt 521 box");
                        mLpfOn = false;
                        mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz*1e6, 20e9);
                        mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz*1e6, mFreqIndexArray[0]);

                        CreateGraph(mPowerClampCal, mMinCalFreq_Hz / 1e6, mMaxCalFreq_Hz / 1e6, out graph, out curve);
                    }

                    // This must be set before CalPwrClamp, because CalPwrClamp builds its abus
                    // measurement objects with this delay.
                    if (mLpfOn)
                    {
                        mSettlingTime_ms = 500;
                    }
                    else
                    {
                        mSettlingTime_ms = 100;
                    }
                    // Set explicitly for every case, so the filter state from the previous case
                    // never carries over.
                    mDut.LBFilterOn = mLpfOn;

                    // The array is fetched once per case. CalPwrClamp reads each entry as a
                    // starting point and writes the new value back in the same slot.
                    mPowerClampArray = GetCalArrayForReadWrite(clampCase);  // You MUST read and write in this code

                    CalPwrClamp(clampCase, graph, curve);
                }
                // Reports the combined status of every case that ran.
                UpdateStatus(mPassStatus);
                return Status;
            }


            /// <summary>
            /// derived classes must implement this method; terminate the context established at the beginning
            /// of an iteration.
            /// </summary>
            protected override void UserCleanup()
            {
                base.UserCleanup();
            }


            /// <summary>
            /// This method standardizes the instrument setup required to perform this cal.
            /// </summary>
            /// <param name="mode"></param>
            private void InitializeDut(string mode)
            {
                // With option HY2, the instrument gets a persistent preset, a test-mode diagnostic
                // command and a preset, waiting for completion before a power-on preset. All of
                // this happens before the general Reset below.
                if (mDut.OptionPresent("HY2"))
                {
                    mDut.WriteDevice(":SYST:PRES:PERS");
                    mDut.WriteDevice(":DIAG:MFG \"TEST_MODE,1\"");
                    mDut.WriteDevice(":SYST:PRES");
                    mDut.OperationComplete();

                    // Needed to clear "Not true mode" from digital mod side
                    mDut.PowerOnPreset();
                }
                mDut.Reset();
                if (!mDut.OptionPresent("1EU"))
                {
                    // Only runs when option 1EU is not already reported present.
                    PsgUtilities.EnableOption1EU(mDut);
                }
                mDut.Frequency_MHz = 100;
                mDut.RFState = true;
                // The start amplitude is 5 dB below the max specified power at 100 MHz. For
                // example, a 20 dBm spec gives 15 dBm.
                double fPower = mDut.GetMaxSpecPower(100, true)-5;
                mDut.Amplitude_dBm = fPower;
                mDut.AttenHoldState = true;
                double ampPwrLimit = mSystemValuesArray[11];
                mDut.WriteDevice("pow:lim:adj 1");
                // The limit is formatted with the invariant culture, so the decimal separator is
                // always a period whatever the host locale.
                mDut.WriteDevice("pow:lim " + ampPwrLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // UserSetup passes "CW", so digital modulation is only enabled when this is called
                // with "IQ".
                if (mode == "IQ")
                {
                    mDut.DigModState = true;
                    mDut.DigModSource = DigModSourceEnum.Internal;
                }
                mDut.WriteLatch("LBF: STEP_ATTEN", 0);  // Set step atten to minimum (needed for Amplitude Fine DAC cal) - Force for HBZ6.5 (337) to ensure compression point is accurate.
                mDut.WriteDevice("diag:lbf:att:enab 0");
                mDut.ClearErrorQueue();
            }
			
            /// <summary>
            /// Sweeps one case over the frequency table. At each frequency it levels the output,
            /// finds the clamp DAC value with PerformClamp, then stores, reports and plots it. At
            /// the end it commits the array together with the final pass status.
            /// </summary>
            private void CalPwrClamp(string arrayName, IXYGraphProperties graph, IXYCurveProperties curve)
            {
                double clampPwr;
                double maxPwrSetting = mSystemValuesArray[3];
                bool forceClamp;
                bool compressedLvl;
                double attenDecrement_dB = 0;
                double compressedLvlFreq_MHz;

                // At or below compressedLvlFreq_MHz, the 1EA and LBF ON cases search for the
                // detector compression point instead of levelling normally.
                if (mDut.OptionPresent("521") && arrayName != "ALC POWER LIMIT LBF ON")
                {
                    compressedLvlFreq_MHz = 700;   // If in EA1 the Max compression level is turned on after 700 MHz for this case
                }
                else
                {
                    compressedLvlFreq_MHz = 250;
                }

                // The clamp DAC starts at 255 so that the noise check below reads the detector
                // with the clamp open.
                mClampDacSetting = new DacSetting(mDut, "ALC: PWR_LIMIT_DAC", 0, 0, 255, 1);
                mClampDacSetting.ApplySetting(255);

                mLvlDacSetting = new DacSetting(mDut, "ALC: LVL_DAC", 0, 0, 65535, 1);

                // Both measurement objects are rebuilt for every case, using the settling time
                // UserRun chose for that case.
                mAlcIntAbusMeasObj = new AbusMeas(mDut, "ALC: INT_OUT_ABUS",0, mSettlingTime_ms, 5, 25);
                mDetLvlAbusMeasObj = new AbusMeas(mDut, "ALC: DET_LVL_ABUS",0, mSettlingTime_ms, 20, 0xFF);

                // Check for noise on detector line
                if (AbusNoise(mDetLvlAbusMeasObj) > 0.02)
                {
                    // A peak-to-peak spread above 0.02 V over AbusNoise's 100 reads fails the
                    // case. Because the sweep loop requires mPassStatus, no frequency is then
                    // calibrated, and the array is committed with a failed status.
                    mPassStatus = false;
                    LoggingUtils.logErrorMessage("Cal Power Clamp", "Too much noise on the ALC: DET_LVL_ABUS abus node.  Cal will Fail");
                }

                // Start of Cal loop
                int mMinFreqIndex = mFreqIndexArray.IndexOf(mMinCalFreq_Hz); 
                // The sweep stops at the first entry beyond mMaxCalFreq_Hz, at the end of the table
                // or at the first failure.
                for (int mFreqIndex = mMinFreqIndex; mFreqIndex < mFreqIndexArray.Count && (mFreqIndexArray[mFreqIndex] <= mMaxCalFreq_Hz) && mPassStatus; mFreqIndex++)
                {
                    // Check for Pause
                    PauseService.Check(this);

                    // The sweep starts at the index where the table exactly equals mMinCalFreq_Hz.
                    // So either the first table entry or the instrument minimum must appear in the
                    // table. Table values in Hz are converted to MHz here.
                    mCalFreq_MHz = mFreqIndexArray[mFreqIndex] / 1e6;
                    mDut.Frequency_MHz = mCalFreq_MHz;

                    // Stored for FindCompressionPtSlopeMethod, which estimates how far the current
                    // amplitude is above this spec.
                    mMaxSpecPower = mDut.GetMaxSpecPower(mFreqIndexArray[mFreqIndex] / 1e6, true);
                    clampPwr = GetClampPower(arrayName, mCalFreq_MHz);
                    double correctionDB = 0;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "\n************* Freq = " + mCalFreq_MHz + " MHz ; Alc Pwr Limit = " + clampPwr + " dBm ************");

                    // Without option 521, at or below 2000 MHz, a clamp power above 25.5 dBm is
                    // capped at 24 dBm and the excess becomes DAC counts: 18 per dB up to 2 dB,
                    // then 8 per dB plus 36. For example, 27 dBm gives an excess of 3 and a
                    // correction of 8*1+36 = 44. The two formulas meet at 36 for an excess of 2.
                    if ((clampPwr > 25.5) &&
                        !mDut.OptionPresent("521") &&
                        (mCalFreq_MHz <= 2000))
                    {
                        attenDecrement_dB = clampPwr - 24;
                        clampPwr = 24;

                        if (attenDecrement_dB <= 2.0)
                        {
                            correctionDB = 18 * attenDecrement_dB;
                        }
                        else
                        {
                            correctionDB = 8 * (attenDecrement_dB - 2.0) + 36;
                        }
                    }

                    // Standard power levels normally and clamps without forcing. ATTEN PROTECT
                    // levels and forces the clamp. LBF ON and 1EA measure the compressed detector
                    // at or below compressedLvlFreq_MHz and level normally above it.
                    if (arrayName == "ALC POWER LIMIT")
                    {
                        mPassStatus = DoLeveledPowerSearch(clampPwr) && mPassStatus;
                        forceClamp = false;
                        compressedLvl = false;

                        mPassStatus = PerformClamp(mFreqIndex, forceClamp, compressedLvl, correctionDB) && mPassStatus;
                    }
                    else if (arrayName == "ALC POWER LIMIT ATTEN PROTECT")
                    {
                        mPassStatus = DoLeveledPowerSearch(clampPwr) && mPassStatus;
                        forceClamp = true;
                        compressedLvl = false;

                        mPassStatus = PerformClamp(mFreqIndex, forceClamp, compressedLvl, correctionDB) && mPassStatus;
                    }
                    else if (arrayName == "ALC POWER LIMIT LBF ON")
                    {
                        // Without option 521, the low-band-filter case follows the same forced
                        // path as ATTEN PROTECT.
                        bool sweptFilterInUse = mDut.OptionPresent("521");

                        if (sweptFilterInUse)
                        {
                            mPassStatus = DoLeveledPowerSearch(clampPwr) && mPassStatus;
                            if (mCalFreq_MHz > compressedLvlFreq_MHz)
                            {
                                forceClamp = false;
                                compressedLvl = false;
                            }
                            else
                            {
                                forceClamp = false;
                                compressedLvl = true;
                                FindCompressionPtSlopeMethod();
                            }
                        }
                        else   //Do what is done for atten protect cal...
                        {
                            mPassStatus = DoLeveledPowerSearch(clampPwr) && mPassStatus;
                            forceClamp = true;
                            compressedLvl = false;
                        }
                        mPassStatus = PerformClamp(mFreqIndex, forceClamp, compressedLvl, correctionDB) && mPassStatus;

                    }
                    else if (arrayName == "ALC POWER LIMIT 1EA")
                    {
                        // With option 521, above 700 MHz, no search runs: the clamp stays open at
                        // 255 and is stored as 255 plus any correction.
                        if (mDut.OptionPresent("521") && (mCalFreq_MHz > compressedLvlFreq_MHz))
                        {
                            mClampDacSetting.ApplySetting(255); //255 is max (no clamping)
                        }
                        else
                        {
                            mPassStatus = DoLeveledPowerSearch(clampPwr) && mPassStatus;
                            if (mCalFreq_MHz > compressedLvlFreq_MHz)
                            {
                                forceClamp = false;
                                compressedLvl = false;
                            }
                            else
                            {
                                forceClamp = false;
                                compressedLvl = true;
                                FindCompressionPtSlopeMethod();
                            }
                            mPassStatus = PerformClamp(mFreqIndex, forceClamp, compressedLvl, correctionDB) && mPassStatus;
                        }
                    }
                    else
                    {
                        // An unknown array name runs no search, but the current clamp DAC reading
                        // is still stored below.
                        LoggingUtils.logErrorMessage("Power Clamp Cal","No case setup to calibrate " + arrayName + " array");
                    }

                    // The stored value is the final clamp DAC reading plus the correction, even
                    // for cases that skipped PerformClamp. PerformClamp subtracts the same
                    // correction to get its starting DAC on the next run.
                    mPowerClampArray[mFreqIndex] = mClampDacSetting.ReadSetting() + correctionDB;

                    UpdateFrequencyIndexedResult(arrayName, mCalFreq_MHz, mPowerClampArray[mFreqIndex], "");
                    GraphingService.AddPointToCurve(graph, curve, mCalFreq_MHz, mPowerClampArray[mFreqIndex]);

                    UpdateStatus(mPassStatus);
                }
                // The array is committed even on failure, with mPassStatus passed alongside it.
                CommitModifiedArrayToDut(mPassStatus, arrayName);
            }

            /// <summary>
            /// Finds the clamp DAC value at the current frequency. It records the unclamped
            /// detector level, starts from the previously stored value, then narrows in with coarse
            /// and fine steps. It returns false immediately if mPassStatus is already false, and
            /// returns false in the forced path when no clamping value is found.
            /// </summary>
            private bool PerformClamp(int freqIndex, bool forceClamp, bool compressedLvl, double clampDacCorrection)
            {
                double detLvl;

                if (mPassStatus)
                {
                    double clampDacStep;
                    double alcLvlDac;
                    double clampDac;
                    // The starting point is the previously stored array value minus this
                    // frequency's correction. For example, a stored 150 with correction 44 starts
                    // at 106.
                    clampDac = mPowerClampArray[freqIndex] - clampDacCorrection;

                    mClampDacSetting.ApplySetting(255);   // Need to make sure this is 255 for the first clamp

                    if (compressedLvl)    //Use max clamp value for the first step!!!
                    {
                        detLvl = mDetLvlAbusMeasObj.MakeMeas();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Compressed Detector Lvl = " + detLvl + " V");
                    }
                    else
                    {
                        // Do a perturbation off of the max output power
                        mPassStatus = DoLeveledPowerSearch(mDut.Amplitude_dBm) && mPassStatus;

                        detLvl = mDetLvlAbusMeasObj.MakeMeas();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Uncompressed Detector Lvl = " + detLvl + " V");
                    }
                    

                    alcLvlDac = mLvlDacSetting.ReadSetting();
                    // Starting from the last calibration keeps the step searches short when the
                    // value has barely moved.
                    mClampDacSetting.ApplySetting(clampDac);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Alc lvl DAC = " + alcLvlDac + "; Det Lvl Voltage = " + detLvl + " V");

                    // Forced path: step down by 20 counts only when the start is above 200, step
                    // up by 5 until unclamped, then step down by 1 until clamped. If the DAC
                    // reaches 255 or more without unclamping, the whole search is repeated once.
                    // If that also reaches 255, the method fails.
                    if (forceClamp)
                    {
                        //power is too high for lowBand  or force clamp from a offset lvl
                        if (clampDac > 200)
                        {
                            clampDacStep = 20;
                            DecrementToClamp((int)clampDacStep);
                        }

                        clampDacStep = 5;
                        IncrementToUnclamp((int)clampDacStep);

                        // Correct the clamp value up or down for the perturbation off max. or hybrid. power when the detector is slightly compressed
                        // or check for power not being high enough
                        if (mClampDacSetting.ReadSetting() < 255)
                        {
                            clampDacStep = 1;
                            DecrementToClamp((int)clampDacStep);
                        }
                        else // We need to do a new perturbation to bring in the det level for if/when we DecrementToClamp
                        {
                            // The detector is read again and lowered by 12 mV. The adjusted value
                            // is only written to the log.
                            detLvl = mDetLvlAbusMeasObj.MakeMeas();
                            detLvl = detLvl - 0.012;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "New target det lvl = " + detLvl);

                            clampDacStep = 20;
                            DecrementToClamp((int)clampDacStep);

                            clampDacStep = 5;
                            IncrementToUnclamp((int)clampDacStep);

                            if (mClampDacSetting.ReadSetting() < 255)
                            {
                                clampDacStep = 1;
                                DecrementToClamp((int)clampDacStep);
                            }
                            else
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Can't find a Clamp DAC value at " + mFreqIndexArray[freqIndex] / 1e6 + " MHz");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Large Power Option 520 or is it digital along with Compressed Lvl meas so the take bigger steps...
                        if ((clampDac > 200) || compressedLvl)
                        {
                            // A start above 200, or a compressed-detector measurement, steps down
                            // by 20. Otherwise the DAC first steps up by 10 until unclamped.
                            clampDacStep = 20;
                            DecrementToClamp((int)clampDacStep);
                        }
                        else
                        {
                            clampDacStep = 10;
                            IncrementToUnclamp((int)clampDacStep);
                        }

                        // Correct the clamp value up or down for the perturbation off max. or hybrid. power when the detector is slightly compressed
                        clampDacStep = 10;
                        DecrementToClamp((int)clampDacStep);

                        clampDacStep = 5;
                        IncrementToUnclamp((int)clampDacStep);

                        // Close the loop with small steps until we hit the clamp value
                        DecrementToClamp(1);

                        // Check for maxing out the clamp value at 255
                        if (mClampDacSetting.ReadSetting() == 255)
                        {
                            // If the search ends at 255, the clamp never engaged on the way down.
                            // The search restarts from 20 with 5-count up and 1-count down steps.
                            // If it still ends at 255, the method only logs and returns true.
                            mClampDacSetting.ApplySetting(20d);

                            clampDacStep = 5;
                            IncrementToUnclamp((int)clampDacStep);

                            clampDacStep = 1;
                            DecrementToClamp((int)clampDacStep);

                            // Correct the clamp value to the new peck det lvl maintaining 3 mV from the measured compression point
                            // or check for power not being high enough (BigPower...)
                            if (mClampDacSetting.ReadSetting() < 255)
                            {
                                clampDacStep = 1;
                                DecrementToClamp((int)clampDacStep);
                            }
                            else
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Not enough power at " + mFreqIndexArray[freqIndex] / 1e6 + " MHz.  Clamp DAC = 255");
                            }
                        }
                    }
                    // The result is left one count above the found clamp setting, and that reading
                    // is what CalPwrClamp stores.
                    mClampDacSetting.ApplySetting(mClampDacSetting.ReadSetting() + 1);
                    return true;
                }
                else
                    return false;
            }


            /// <summary>
            /// Return the clamp power given a frequency; 
            /// Note: except for the standard power case, the returned value is bounded below by 6.66.
            /// </summary>
            /// <param name="arrayName"></param>
            /// <param name="freq_MHz"></param>
            /// <returns></returns>
            private double GetClampPower(string arrayName, double freq_MHz)
            {
                // Non-standard cases are quantized to 0.1 dB further down.
                const double filter_resolution = 0.1;
                // Unlike the 1EA case, which checks only 521, the low-band-filter case also treats
                // option 1EW as 521.
                bool option_521 = mDut.OptionPresent("521") | mDut.OptionPresent("1EW");
                bool option_540 = mDut.OptionPresent("540");
                bool option_550_567 = mDut.OptionPresent("550") || mDut.OptionPresent("567");
                double _tmpClampPower;

                switch (arrayName)
                {
                    case "ALC POWER LIMIT":
                        // The standard case is system value 3 plus 2 dB, returned as is, without
                        // the offsets, quantizing or floor applied to the other cases.
                        _tmpClampPower = mSystemValuesArray[3] + 2;
                        break;
                    case "ALC POWER LIMIT 1EA":
                        if (mDut.OptionPresent("521"))  //HBZ6 (550 - 750 MHz > 27.0 dBm No Compression Cal)
                        {
                            // With option 521: at 500 MHz this is 27 + 1.8*log10(2) ≈ 27.54. Above
                            // 700 MHz, 4 dB is added, for example about 27.93 + 4 at 1000 MHz.
                            _tmpClampPower = 27.0 + 1.8 * Math.Log10(freq_MHz / 250);
                            //Add more power 
                            if (freq_MHz > 700) _tmpClampPower += 4.0;
                        }
                        else
                        {
                            // Without option 521: 25 dBm above 250 MHz or with the new filter.
                            // Otherwise the slope gives 22 + 1.8*log10(0.4) ≈ 21.28 at 100 MHz.
                            if ((freq_MHz > 250) | mNewAmpFilter)
                                _tmpClampPower = 25.0;
                            else
                                _tmpClampPower = 22.0 + 1.8 * Math.Log10(freq_MHz / 250);
                        }
                        break;
                    case "ALC POWER LIMIT ATTEN PROTECT":
                        // 27 dBm up to 500 MHz, 27.125 up to 6000 MHz, then falling 1 dB per 13500
                        // MHz. For example, 19500 MHz gives 26.125.
                        if (freq_MHz <= 500) _tmpClampPower = 27.0;
                        else
                            _tmpClampPower = (freq_MHz <= 6000) ?
                                27.125 : 27.125 - ((freq_MHz - 6000) / 13500);
                        break;
                    case "ALC POWER LIMIT LBF ON":
                        // Steps from 18.5 to 20 to 22 dBm, with a linear 1 dB per 100 MHz ramp
                        // between 1200 and 1400 MHz; 1300 MHz gives 21.0 + 0.1 = 21.1. Without the
                        // option the value is a flat 18 dBm.
                        if (option_521) //HBZ6 (550 - 750 MHz) < -20 dBm No Compression Cal) This needed for HBZ6.5 (Option 337) as well
                        {
                            if (freq_MHz <= 250)
                                _tmpClampPower = 18.5;
                            else if (freq_MHz < 1200)
                                _tmpClampPower = 20.0;
                            else if (freq_MHz < 1400)
                                _tmpClampPower = 20.0 + (freq_MHz - 1200) / 100;
                            else
                                _tmpClampPower = 22.0;
                            _tmpClampPower += 0.1;  // To make sure that compression hits at or before 1200 MHz with a worse case run and keeps HBZ6.5 (337) under -20 dBm
                        }
                        else
                        {
                            _tmpClampPower = 18.0;
                        }
                        break;
                    default:
                        throw new System.Exception("No case for " + arrayName + " in ClampPower sub");
                }

                // At or below 3200 MHz, option 540 takes precedence over 550 and 567. Old filters
                // subtract 1 or 2 dB, and new filters subtract 0.1 or 0.2 dB per GHz. The
                // quantizing below subtracts 0.499 steps before rounding, which in effect
                // truncates. For example, 21.1 at 1300 MHz with option 540 and the new filter
                // gives 20.97, then 209.7 - 0.499 rounds to 209, giving 20.9.
                if (arrayName != "ALC POWER LIMIT")
                {
                    //returning back amplitude only numbers.  To arrive at final pwr clamp value, add amplitude offset
                    if (freq_MHz <= 3200)
                    {
                        if (option_540)
                        {
                            if (mNewAmpFilter)_tmpClampPower -= 0.1*freq_MHz/1000;
                            else _tmpClampPower -= 1;
                        }
                        else if (option_550_567)
                        {
                            if (mNewAmpFilter) _tmpClampPower -= 0.2 * freq_MHz / 1000;
                            else   _tmpClampPower -= 2;
                        }
                    }

                    //quantize power to 0.1 dBm resolution
                    _tmpClampPower = (Math.Round(_tmpClampPower / filter_resolution - 0.499)) * filter_resolution;

                    // Any value below 6.66 dBm is raised to 6.66.
                    _tmpClampPower = Math.Max(_tmpClampPower, 6.66);   // Minimum power control amplitude

                }
                return _tmpClampPower;
            }


            /// <summary>
            /// Returns the peak-to-peak spread of 100 readings of the given abus node
            /// </summary>
            /// <param name="abusMeasObj"></param>
            /// <returns></returns>
            private double AbusNoise(AbusMeas abusMeasObj)
            {
                double currentAvg;
                string abusNode = abusMeasObj.MeasName;
                // The sentinels are replaced by the first reading, since every real reading lies
                // between them.
                double lowDetV = 999;
                double hiDetV = -999;

                abusMeasObj.MakeMeas(); //Take an initial measurement to settle out any transients on abus
                for (int i = 0; i < 100; i++)
                {
                    currentAvg = mDut.ReadAbus(abusNode, 1, 5, 1);
                    if (currentAvg < lowDetV) lowDetV = currentAvg;
                    if (currentAvg > hiDetV) hiDetV = currentAvg;
                }

                // Returns the peak-to-peak spread in the abus units. For example, readings between
                // 1.200 and 1.215 give 0.015, which passes the 0.02 check.
                return hiDetV - lowDetV;
            }


            /// <summary>
            /// This does a power search after a leveling loop
            /// </summary>
            /// <param name="amplitude_dBm"></param>
            /// <returns></returns>
            private bool DoLeveledPowerSearch(double amplitude_dBm)
            {
                double abusVal;
                double currentOutputPower = amplitude_dBm;
                bool abusOutOfTol = false;

                // The clamp is opened first, so a clamp left over from an earlier search cannot
                // hold the level down.
                mClampDacSetting.ApplySetting(255);  // Max clamping value (no clamping)
                mDut.AlcOpen = false;

                // Loop until properly leveled at desired power
                do
                {
                    // Steps down 1 dB while the integrator abus reads beyond ±9.5. Starting at 3
                    // dBm, if every step is out: 3, 2 and 1 are tried, then the loop exits at 0
                    // without measuring it, and the method fails.
                    mDut.Amplitude_dBm = currentOutputPower;
                    abusVal = mAlcIntAbusMeasObj.MakeMeas();
                    if (Math.Abs(abusVal) > 9.5)  // Abus level:10 V == over pwr :: -10 V == under pwr
                    {
                        currentOutputPower -= 1;
                        abusOutOfTol = true;
                    }
                    else
                    {
                        abusOutOfTol = false;
                    }
                } while (abusOutOfTol && (currentOutputPower > 0));
                mDut.AlcOpen = true;

                if (abusOutOfTol)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Instrument unable to level above 0 dBm.  Cal will fail.");
                    mPassStatus = false;
                    return false;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Power Search at " + currentOutputPower + " dBm");
                    // The return value only reflects levelling. A failed power search shows up
                    // only through mPassStatus.
                    mPassStatus = DoPowerSearchAtLevel() && mPassStatus;
                    return true;
                }
            }


            /// <summary>
            /// Runs the offset-minimizing iteration on the ALC modulation DAC. After each failure
            /// it lowers the amplitude by 0.2 dB and retries, up to 30 times, while the amplitude
            /// stays above the unhybrid max spec power. 30 retries can lower the amplitude by as
            /// much as 6 dB.
            /// </summary>
            private bool DoPowerSearchAtLevel()
            {
                int DSARepeatCount = 0;
                double calFreq_MHz = mDut.Frequency_MHz;
                mDut.AlcOpen = false;

                // At or below 3200 MHz the low-band output offset DAC is searched; above that, the
                // ALC bias DAC.
                String searchDac = (calFreq_MHz <= 3200) ? "LBOUT: ALC_MOD_OFFSET_DAC" : "ALC: ALCMOD_BIAS_DAC";
                mAlcIntAbusMeasObj.calAbus(0x80, 20);
                DacSetting alcOffsetDac = new DacSetting(mDut, searchDac, 0, 0, 0xFFF, 1);
                MinimizeOffsetIteration alcOffsetIteration =
                    new MinimizeOffsetIteration("Minimize Offset Iteration - " + searchDac, alcOffsetDac, mAlcIntAbusMeasObj, alcOffsetDac.ReadSetting(), 0, 0, 2e-3 * 2, 100, 25);

                int loopCount;
                int absCurVal;
                bool passFail;
                do
                {
                    passFail = IterationRoutines.minimizeOffset(alcOffsetIteration, out loopCount, out absCurVal);

                    if (!passFail)
                    {
                        LoggingUtils.logErrorMessage("DoPowerSearchAtLevel()", "Power Search failed.  Lower power 0.2 dB and try again");
                        DSARepeatCount++;
                        mDut.Amplitude_dBm = mDut.Amplitude_dBm - .2;
                        // The measured value is cleared and the setting is reloaded from the DAC,
                        // so the next attempt starts from where the failed one left off.
                        alcOffsetIteration.MeasValue = 0;
                        alcOffsetIteration.SettingValue = alcOffsetIteration.ReadSetting();
                        MiscUtils.sleep(500);
                    }
                } while (!(passFail) & (mDut.Amplitude_dBm > mDut.GetMaxSpecPower(calFreq_MHz, false)) & DSARepeatCount < 30);

                // A failure here leaves AlcOpen false, because the reset to true below is skipped.
                if (!(passFail))
                {
                    LoggingUtils.logErrorMessage("DoPowerSearchAtLevel()", "Unable to successfully do a power search at " + mDut.Amplitude_dBm + " dBm.");
                    return false;
                }

                //Check for negative amplitude value causing compressing point in a search that we want at positive Pwr
                if (mDut.Amplitude_dBm <= mDut.GetMaxSpecPower(calFreq_MHz, false))
                {
                    // Falling to or below the max spec power is only an error for the 1EA case;
                    // the other cases accept it.
                    if (mPowerClampCal == "ALC POWER LIMIT 1EA")
                    {
                        LoggingUtils.logErrorMessage("DoPowerSearchAtLevel()", "The current Power Level, " + mDut.Amplitude_dBm + " dBm, is unlevel at or below the max  specified power level.  Cal will fail.");
                        return false;
                    }
                }
                mDut.AlcOpen = true;
                return true;
            }


            /// <summary>
            /// Decrements the clamp DAC by the given step until the power clamps or the DAC reaches 0.
            /// </summary>
            /// <param name="clampDacIncrement"></param>
            private void DecrementToClamp(int clampDacIncrement)
            {
                // Checks PowerClamped before moving, so an already clamped DAC is left as it is.
                // Otherwise it steps down, with 0 as the floor. For example, from 255 in steps of
                // 20: 235, 215, … 15, then 0, where it stops even if still unclamped.
                double powerClampDac;
                powerClampDac = mClampDacSetting.ReadSetting();
                if (!PowerClamped())
                {
                    do
                    {
                        powerClampDac = Math.Max(powerClampDac - clampDacIncrement, 0);
                        mClampDacSetting.ApplySetting(powerClampDac);
                    } while (!(PowerClamped()) && (powerClampDac != 0));
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Clamped at " + mClampDacSetting.ReadSetting() + ". Step Size = " + clampDacIncrement);
            }

            /// <summary>
            /// Increments the clamp DAC by the given step until the power is no longer clamped.
            /// The last value (that doesn't clamp power) is the "unclamping" value - i.e. up a tad on the "edges"
            /// </summary>
            /// <param name="clampDacIncrement"></param>
            private void IncrementToUnclamp(int clampDacIncrement)
            {
                double powerClampDac = mClampDacSetting.ReadSetting();
                int count;

                // Steps up until PowerClamped reports false. There is no upper stop in this loop,
                // so the final value can pass 255 when power never unclamps.
                if (PowerClamped())
                {
                    count = 0;

                    do
                    {
                        count++;
                        powerClampDac = powerClampDac + clampDacIncrement;
                        mClampDacSetting.ApplySetting(powerClampDac);
                    } while (PowerClamped());
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Unclamped at " + mClampDacSetting.ReadSetting() + ". Step Size = " + clampDacIncrement);
            }


            /// <summary>
            /// Deterimes if the power is clamped according to the mDetLvlAbusMeasObj reading.
            /// Perturb power by 5 steps, if the det lvl voltage is 0.003 different, we consider you sitting right on the "edge" of the clamp.
            /// </summary>
            /// <returns></returns>
            private bool PowerClamped()
            {
                double powerClampDac;
                double refDetLvl; //Ref is a reference tp base reading on
                double clampThreshold;
                double pertDetLvl;

                // Each call changes the clamp DAC, measures twice and restores it. So every step
                // of the clamp searches costs two detector measurements with their settling delay.
                powerClampDac = mClampDacSetting.ReadSetting();
                refDetLvl = mDetLvlAbusMeasObj.MakeMeas();
                clampThreshold = 0.003;

                // Opening the clamp by 5 counts raises the detector only when the clamp is
                // limiting output. For example, a reference of 1.200 V and a perturbed 1.205 V
                // differ by 0.005 V and count as clamped; 1.202 V would not.
                mClampDacSetting.ApplySetting(powerClampDac + 5);
                pertDetLvl = mDetLvlAbusMeasObj.MakeMeas();

                mClampDacSetting.ApplySetting(powerClampDac);    // Return to non-perturbed setting

                if ((pertDetLvl - refDetLvl) > clampThreshold)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Bisects the level DAC for the point where the detector slope falls to half its
            /// linear-region slope, and leaves the level DAC at the setting found. It makes up to
            /// three search passes and clears mPassStatus if none converges.
            /// </summary>
            private void FindCompressionPtSlopeMethod()
            {
                int numOfSearchIter = 1;
                double lvlDacMaxSettings = mLvlDacSetting.ReadSetting();
                double SlopeRatio;

                const double compreessedLvlDacStep = 200;
                double correctLocationFlag;

                do
                {
                    // Check max lvl DAC setting in compression
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Checking to see if max lvl dac is out of compression");
                    
                    // Only the first slope check, at the maximum level DAC setting, uses a 500 ms
                    // delay. The original delay is restored right after.
                    int tempDetLvlAbusMeasObj_WaitTime = mDetLvlAbusMeasObj.MeasDelay_ms;
                    mDetLvlAbusMeasObj.MeasDelay_ms = 500;

                    SlopeRatio = FindSlope(lvlDacMaxSettings, compreessedLvlDacStep);

                    mDetLvlAbusMeasObj.MeasDelay_ms = tempDetLvlAbusMeasObj_WaitTime;
                    // Get a slope reading in the linear region of detector for the later look in routine
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Getting slope in linear region");

                    // The reference slope is measured 11700 counts below the maximum setting, over
                    // 2000 counts. Every ratio below divides by it.
                    double linearSlope_dV_Step = FindSlope(lvlDacMaxSettings - 11700, 2000);

                    SlopeRatio = SlopeRatio / linearSlope_dV_Step;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "SlopeRatio = " + SlopeRatio);

                    // Ratios are rounded to 0.1 before comparing, so 0.46 counts as 0.5. If even
                    // the maximum setting is this linear, the level DAC is put back to the maximum
                    // and the search ends.
                    if (Math.Round(SlopeRatio, 1) >= 0.5)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "No solution less than max lvl dac setting of " + lvlDacMaxSettings + " DAC counts");
                        mLvlDacSetting.ApplySetting(lvlDacMaxSettings);
                        break;
                    }

                    // Assumes 900 level DAC counts per dB. With the amplitude 2 dB above spec and
                    // a maximum of 40000, the guess is 38200, and the first midpoint is 38200 +
                    // 900 = 39100.
                    double maxCompLocationGuess = lvlDacMaxSettings - (((mDut.Amplitude_dBm - mMaxSpecPower) * 900));
                    var hiDacVal = Math.Round(maxCompLocationGuess);
                    double midlvlDacSetting = hiDacVal + Math.Round((lvlDacMaxSettings - hiDacVal) / 2);
                    
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Checking to see if max Spec'd power is in compression - Looking for slope Ratio of 0.5");
                    
                    SlopeRatio = FindSlope(hiDacVal, compreessedLvlDacStep);

                    SlopeRatio = SlopeRatio / linearSlope_dV_Step;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "SlopeRatio = " + SlopeRatio);
                    
                    // Already compressed at the guess: the search stops with the level DAC at the
                    // guess, where FindSlope left it.
                    if (Math.Round(SlopeRatio,1) <= 0.5)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Compressed ALC DAC level is " + mLvlDacSetting.ReadSetting());
                        break; 
                    }

                    // hiDacVal is the lower bound and lvlDacMaxSettings the upper. Ratios above
                    // 0.5 are still linear, so the lower bound moves up; otherwise the upper bound
                    // moves down. The loop ends when the bounds are at most 100 counts apart, or
                    // returns at once on an exact 0.5.
                    do
                    {

                        SlopeRatio = Math.Round(FindSlope(midlvlDacSetting, compreessedLvlDacStep) / linearSlope_dV_Step, 1);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "SlopeRatio = " + SlopeRatio + " for LvlDac settings of " + midlvlDacSetting + " and " + (midlvlDacSetting + compreessedLvlDacStep));

                        if (SlopeRatio == 0.5) return;

                        if (SlopeRatio > 0.5)
                            hiDacVal = midlvlDacSetting;
                        else
                            lvlDacMaxSettings = midlvlDacSetting;

                        midlvlDacSetting = hiDacVal + Math.Round((lvlDacMaxSettings - hiDacVal) / 2);

                    } while (!((lvlDacMaxSettings - hiDacVal) <= (compreessedLvlDacStep/2)));

                    // The midpoint is checked first, then the upper bound. Each FindSlope call
                    // leaves the level DAC at the point it tested, so the one that passes is the
                    // setting kept.
                    if (Math.Round(FindSlope(midlvlDacSetting, compreessedLvlDacStep) / linearSlope_dV_Step, 1) <= 0.5)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Compressed ALC DAC level is " + mLvlDacSetting.ReadSetting());
                        break;
                    }
                    else if (Math.Round(FindSlope(lvlDacMaxSettings, compreessedLvlDacStep) / linearSlope_dV_Step, 1) <= 0.5)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Compressed ALC DAC level is " + mLvlDacSetting.ReadSetting());
                        break;
                    }
                    else
                    {
                        numOfSearchIter++;

                        // On the fourth failed pass, mPassStatus is cleared and the loop exits.
                        if (numOfSearchIter == 4)
                        {
                            mPassStatus = false;
                            break;
                        }
                        else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Something went wrong in FindCompressionPtSlopeMethod routine.  Did not converge");
                            // These calls only move the level DAC, ending at 33294, before the
                            // next pass. That pass starts from the bounds narrowed so far.
                            correctLocationFlag = FindSlope(35594, compreessedLvlDacStep);
                            correctLocationFlag = FindSlope(33294, compreessedLvlDacStep);
                        }
                    }
                } while (numOfSearchIter < 4);    // Search loop

            }

            /// <summary>
            /// This calculates the slope of compression curve (i.e. the detector voltage w.r.t Lvl DAC Settings) over a -dV/stepSize (dac) range
            /// up that you specify at the first hiDacVal x-value.  We don't use the lowest DAC setting to find the slop due to noise.  This minimizes the noise.
            /// </summary>
            /// <param name="hiDacVal"></param>
            /// <param name="stepSize"></param>
            /// <returns></returns>
            private double FindSlope(double hiDacVal, double stepSize)
            {
                double lowDacVal;
                double lowDacLvl;
                double hiDacLvl;
                double slope;

                // Measures the detector at hiDacVal - stepSize and then at hiDacVal, leaving the
                // level DAC at hiDacVal. For example, 1.10 V then 1.30 V over 200 counts gives a
                // slope of 0.001 V per count.
                lowDacVal = hiDacVal - stepSize;
                mLvlDacSetting.ApplySetting(lowDacVal);
                lowDacLvl = mDetLvlAbusMeasObj.MakeMeas();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Lvl DAC value = " + lowDacVal + "; Detector Level = " + lowDacLvl + " V");

                mLvlDacSetting.ApplySetting(hiDacVal);
                hiDacLvl = mDetLvlAbusMeasObj.MakeMeas();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Lvl DAC value = " + hiDacVal + "; Detector Level = " + hiDacLvl + " V");

                slope = (hiDacLvl - lowDacLvl) / stepSize;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Slope = " + slope);

                return slope;
            }


            /// <summary>
            /// Creates a Graph and the curve to populate with cal points
            /// </summary>
            /// <param name="curveName"></param>
            /// <param name="calStartFreq_MHz"></param>
            /// <param name="calStopFreq_MHz"></param>
            /// <param name="graph"></param>
            /// <param name="curve"></param>
            private void CreateGraph(string curveName, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
            {
                // Builds one curve per case with the X axis spanning the case's sweep range in
                // MHz. CalPwrClamp adds a point for each stored frequency.
                graph = GraphingService.GetGraphProperties();
                curve = GraphingService.GetCurveProperties();
                curve.Color = Color.Green;
                curve.Label = curveName;
                curve.SymbolType = SymbolType.CrossedOval;
                graph.Title = "Power Clamp Dac Value for " + curveName;
                graph.Name = graph.Title;
                graph.YAxisLabel = "Pwr Clamp Dac Value";
                graph.XAxisLabel = "Frequency (MHz)";
                graph.XAxisMin = calStartFreq_MHz;
                graph.XAxisMax = calStopFreq_MHz;
                graph.CurveColorAutoMode = false;
                graph.SymbolTypeAutoMode = false;
                GraphingService.PlotCurveOnGraph(graph, curve);
            }
            #endregion
        }
    }
