/*
 * Calibrates the AM offset settings of the instrument under test (mDut) by adjusting DAC latches
 * until a measured power or analog-bus voltage matches a reference taken with AM off. UserRun
 * builds a list of modes, or takes a single mode from its arguments, and sends each to
 * AlcAmOffsetAdjust or AmgAmOffsetAdjust. Both adjusters call FindInitialDacValue for a two-point
 * slope estimate and then FineTuneDacValue to step that estimate one count at a time. Results go
 * into calibration arrays fetched in UserSetup. The shared flag mPassStatus is set once per run,
 * cleared by any failing step, and reported at the end.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Registers the class as calibration algorithm 445 with no operation or recovery type.
    /// </summary>
    [CalTestAlgorithmAttribute(445, "MG_AmOffset Calibration", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class MG_AmOffsetCalMeas : PsgAdjustmentBase
    {
       private const string mTestName = "MG_AmOFfset Calibration";
        private double mSetFreq_MHz;
        private double mDacSetting;

        // Set resource for meas.
        [ResourceAttribute(ResourceKind.Measurement, "E9304A")]
        private IPowerSensor mPowerSensor;

        // Set function generator to connect to AM input of2 ESG 
        // for un-scaled AM input calcuation
        [ResourceAttribute(ResourceKind.Measurement, "FuncGen", true)]
        private IFunctionGenerator mFuncGen;

        /// <summary>
        /// Optional resource, like the function generator; its DC-volts reading is the analog-bus
        /// measurement used by FindInitialDacValue and FineTuneDacValue.
        /// </summary>
        [ResourceAttribute(ResourceKind.Measurement, "DMM", true)]
        private IDigitalMultiMeter mDmm;

        /// <summary>
        /// Read-write ALC array, indexed 0 to 3 for LIN, LOG, INV LIN and INV LOG; each entry is
        /// the LVL_DAC count added to the AM-off baseline.
        /// </summary>
        private List<double> mAlcAmModOfsCalArray;
        /// <summary>
        /// Path 1 results, indexed 0 to 5 in the order INT1, INT2, EXT1 AC, EXT1 DC, EXT2 AC, EXT2
        /// DC; the path 2 array below uses the same order.
        /// </summary>
        private List<double> mAnalogAmPath1OffsetCalArray;
		private List<double> mAnalogAmPath2OffsetCalArray;
        /// <summary>
        /// Element 0 is overwritten and committed by the ALC path and then subtracted by the MOD
        /// MUX path, so ALC modes must run before MOD MUX modes in one run.
        /// </summary>
        private List<double> mAnalogAmNonScaledOffsetCalArray;
        private double mMaxFreq_MHz = 11000.0; /*  11  GHz  */
        private double mGain = 1.0;
        private double mOffset = 0.0;
        private double mTolerance = 0.001;
        /// <summary>
        /// Output power and frequency applied before every reference measurement in both adjusters.
        /// </summary>
        private double mPower_dBm = 10.0;
        private double mFreq_MHz = 5000.0;
        /// <summary>
        /// These three are copied into mPowerSensorMeasObj in UserSetup, so changing them after
        /// setup has no effect on measurements.
        /// </summary>
        private int mMeasDelay_ms = 250;
        private int mMeasPeriod_ms = 150;
        private int mMeasNumAvg = 16;
        /// <summary>
        /// Shared pass flag: set true at the start of UserRun and cleared by AlcAmOffsetAdjust or
        /// FineTuneDacValue; it is never set back to true within a run.
        /// </summary>
        private bool mPassStatus = false;
        /// <summary>
        /// DMM voltage at the CPU ACOM_ABUS node, written by FindInitialDacValue and passed by
        /// AlcAmOffsetAdjust as the fine-tune target.
        /// </summary>
        private double mAbusOffset = 0.0;
        /// <summary>
        /// Last DAC value returned by FineTuneDacValue.
        /// </summary>
        private double mAmOffsetValue = 0.0;
        /// <summary>
        /// Power meter wrapper built in UserSetup; every power reading in this class goes through
        /// it.
        /// </summary>
        private PowerMeterMeas mPowerSensorMeasObj;
        public MG_AmOffsetCalMeas(IContainer container)
            : base(container)
        {
        }

        public MG_AmOffsetCalMeas()
        {
        }

        /// <summary>
        /// Resolves the three instrument submodules; the names passed here must match the
        /// ResourceAttribute names on the fields.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)(base.SubmoduleService.GetSubmodule(this, "E9304A", typeof(IPowerSensor)));
            mFuncGen = (IFunctionGenerator)base.SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mDmm = (IDigitalMultiMeter)base.SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
        }

        /// <summary>
        /// Fetches the calibration arrays first, then initializes the instruments, and only then
        /// builds the power meter wrapper around the resolved sensor.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            mAlcAmModOfsCalArray = this.GetCalArrayForReadWrite("ALC AM MOD OFS");
            mAnalogAmPath1OffsetCalArray = this.GetCalArrayForReadWrite("ANALOG AM PATH 1 OFFSET");
            mAnalogAmPath2OffsetCalArray = this.GetCalArrayForReadWrite("ANALOG AM PATH 2 OFFSET");
            // Fetched through the read-only accessor, yet AlcAmOffsetAdjust writes element 0 and
            // commits it by name.
            mAnalogAmNonScaledOffsetCalArray = this.GetCalArrayForRead("ANALOG AM NON SCALED OFFSET");
            InitializeDutAndEte();
            mPowerSensorMeasObj = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false);
            mPowerSensorMeasObj.MeasDelay_ms = mMeasDelay_ms;
            mPowerSensorMeasObj.SettlingDelay_mS = mMeasPeriod_ms;
            mPowerSensorMeasObj.MeasNumAverages = mMeasNumAvg;
        }

        /// <summary>
        /// User Target Cleanup
        /// </summary>
        protected override void UserCleanup()
        {

            // Resets the instrument and function generator before base cleanup, so calibration
            // states left on the latches do not carry over.
            mDut.Reset();
            mFuncGen.Reset();
            base.UserCleanup();
        }

        /// <summary>
        /// Leaves the function generator at 0 V DC offset and the DMM in DC volts, then presets the
        /// instrument, sets it to 0 dBm with RF on, and clears its error queue.
        /// </summary>
        private void InitializeDutAndEte()
        {
            mFuncGen.Reset();
            mFuncGen.DcOffset_Volts = 0;
            mDmm.DmmMeasureMode = "DCV";
            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0;
            mDut.RFState = true;
            mDut.ClearErrorQueue();
        }


        /// <summary>
        /// User Run
        /// </summary>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(params object[] vars)
        {
            bool runStatus = true;
            string functionPath = "NotSpeficied";
            double amPathA = 999;
            List<object[]> varlist = new List<object[]>();
            // With no arguments, the default list is built: each entry holds a method name and a
            // mode name, and MOD MUX entries also hold a path; ALC entries come first because of
            // the shared non-scaled offset.
            if (vars == null)
            {
                // "method: mode name"
                varlist.Add(new object[] { "ALC", "LIN AM OFFSET" });
                varlist.Add(new object[] { "ALC", "LOG AM OFFSET" });
                // The inverted ALC modes are added only when option H43 is reported.
                if (mDut.OptionPresent("H43"))
                {
                    varlist.Add(new object[] { "ALC", "INV LIN AM OFFSET" });
                    varlist.Add(new object[] { "ALC", "INV LOG AM OFFSET" });
                }
                varlist.Add(new object[] { "MOD MUX", "INT1 OFFSET", "PATH_1" });
                varlist.Add(new object[] { "MOD MUX", "INT2 OFFSET", "PATH_1" });
                varlist.Add(new object[] { "MOD MUX", "EXT1 AC OFFSET", "PATH_1" });
                varlist.Add(new object[] { "MOD MUX", "EXT1 DC OFFSET", "PATH_1" });
                varlist.Add(new object[] { "MOD MUX", "EXT2 AC OFFSET", "PATH_1" });
                varlist.Add(new object[] { "MOD MUX", "EXT2 DC OFFSET", "PATH_1" });

                varlist.Add(new object[] { "MOD MUX", "INT1 OFFSET", "PATH_2" });
                varlist.Add(new object[] { "MOD MUX", "INT2 OFFSET", "PATH_2" });
                varlist.Add(new object[] { "MOD MUX", "EXT1 AC OFFSET", "PATH_2" });
                varlist.Add(new object[] { "MOD MUX", "EXT1 DC OFFSET", "PATH_2" });
                varlist.Add(new object[] { "MOD MUX", "EXT2 AC OFFSET", "PATH_2" });
                varlist.Add(new object[] { "MOD MUX", "EXT2 DC OFFSET", "PATH_2" });
            }
            else
            {
                // The arguments form one entry, so UserRun("MOD MUX", "EXT1 DC OFFSET", "PATH_2")
                // calibrates only that mode.
                varlist.Add(vars);
            }

            // Reset once per run; a failing mode clears it, but the remaining modes are still
            // attempted.
            mPassStatus = true;
            if (mPassStatus)
            {
                foreach (object[] strArr in varlist)
                {
                    // Gives the framework a chance to pause or stop between modes.
                    PauseService.Check(this);

                    // Converts the entry to strings; an empty result throws rather than skipping
                    // the entry.
                    List<string> activeBandFunction = MiscUtils.DataPtString(strArr);

                    if (activeBandFunction.Count <= 0)
                        throw new Exception("Invalid driving data for MG_AmOFfset Calibration");

                    // Only the method name is upper-cased, so it matches regardless of case, while
                    // mode names and paths are compared later exactly as given.
                    string s1 = activeBandFunction[0].ToUpper();

                    switch (s1)
                    {

                        case "ALC":
                            // ALC entries need at least two strings and MOD MUX entries three;
                            // fewer makes the index access throw.
                            runStatus &= AlcAmOffsetAdjust(activeBandFunction[1]);
                            break;
						case "MOD MUX":
							runStatus &= AmgAmOffsetAdjust(activeBandFunction[1], activeBandFunction[2]);
							break;
						default:
							throw new Exception("Invalid driving data for MG_AmOFfset Calibration");					
                    }
                }
            }
            // Reports the shared flag, so one failed mode fails the whole run.
            UpdateStatus(mPassStatus);
            return Status;
        }

        /// <summary>
        /// Takes the AM-off power and LVL_DAC as a baseline, calibrates the AM offset DAC against
        /// the ACOM bus voltage, and stores and commits it as the non-scaled offset. It then
        /// selects the ALC AM mode and moves LVL_DAC until the modulated power matches the baseline
        /// within 0.002.
        /// </summary>
        bool AlcAmOffsetAdjust(string offsetToBeCalibrated)
        {
            int offsetArrayIndex = 0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format("Adjustment at: {0} now", offsetToBeCalibrated));
            mDut.ClearErrorQueue();
            // The bus node is zeroed and the output is set before the reference is taken, so later
            // readings compare against the same setup.
            mDut.ZeroAbusNode();
            mDut.Amplitude_dBm = mPower_dBm;
            mDut.Frequency_MHz = mFreq_MHz;
            if (mDut.OptionPresent("H43")) mDut.WriteDevice("AM:POL NORM");
            // LVL_DAC read with AM off is the baseline that the stored correction is added to.
            double lvlDacAmOff = mDut.ReadLatch("ALC: LVL_DAC");
            mDut.OperationComplete();
            double amOffValue = mPowerSensorMeasObj.MakeMeas();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format(" MOD OFF Power = {0}, lvlDacAmOff = {1} now", amOffValue, lvlDacAmOff));

            // With option H43, L_AM_INV is held at 1 here and cleared to 0 only for INV modes.
            if (mDut.OptionPresent("H43"))
                mDut.WriteLatch("ALC: L_AM_INV", 1);

            //Modify the Offset excercise to be an interative one then based on measured calibration results, 
            //we should be able to to backward calculate the delta offset data that the new offset will be.
            if (offsetToBeCalibrated.Contains("LIN"))
                mDut.WriteDevice("SOUR:AM1:TYPE LIN");
            else
                mDut.WriteDevice("SOUR:AM1:TYPE EXP");

            mDut.WriteDevice("SOUR:AM1:STAT ON");

            if (offsetToBeCalibrated.Contains("INV"))
                mDut.WriteLatch("ALC: L_AM_INV", 0);

            // The offset DAC and both AM DACs start at 0, so FindInitialDacValue sees its first
            // point at DAC 0 and its second at 500.
            mDut.WriteLatch("AMG: AM_OFFSET_DAC", 0);
            // Mux is still set to "intonly" at this point
            mDut.WriteLatch("AMG: AM1_DAC", 0);
            mDut.WriteLatch("AMG: AM2_DAC", 0);

            // FindInitialDacValue sets mAbusOffset, which the next call then receives as its
            // target; the mode names all contain LIN or LOG, so the fine-tune compares DMM voltage
            // with tolerance 0.001.
            double amOffsetValue = FindInitialDacValue(offsetToBeCalibrated, amOffValue);
            amOffsetValue = FineTuneDacValue(offsetToBeCalibrated, amOffsetValue, mAbusOffset);

            if (mDut.OptionPresent("H43"))
                mDut.WriteLatch("ALC: L_AM_INV", 1);

            if (mPassStatus)
            {
                // The result is committed immediately, because the MOD MUX modes later subtract
                // this value.
                mAnalogAmNonScaledOffsetCalArray[0] = amOffsetValue;
                CommitModifiedArrayToDut(mPassStatus, "ANALOG AM NON SCALED OFFSET");
            }

            if (mDut.OptionPresent("H43"))
                mDut.WriteLatch("ALC: L_AM_INV", 1);

            // Maps the mode to the expression latches and array slot: LIN gives 0, LOG 1, INV LIN
            // 2 and INV LOG 3; a name with neither LIN nor LOG leaves slot 0 and the latches
            // unchanged.
            if (offsetToBeCalibrated.Contains("LIN") && !offsetToBeCalibrated.Contains("INV"))
            {
				mDut.WriteLatch("ALC: H_EXP_AM", 0);
				mDut.WriteLatch("ALC: H_LIN_AM", 1);
				offsetArrayIndex = 0;
			}
            else if (offsetToBeCalibrated.Contains("LOG") && !offsetToBeCalibrated.Contains("INV"))
            {
				mDut.WriteLatch("ALC: H_EXP_AM", 1);
				mDut.WriteLatch("ALC: H_LIN_AM", 0);
				offsetArrayIndex = 1;
			}
            else if (offsetToBeCalibrated.Contains("LIN") && offsetToBeCalibrated.Contains("INV"))
            {
				mDut.WriteLatch("ALC: H_EXP_AM", 0);
				mDut.WriteLatch("ALC: H_LIN_AM", 1);
				offsetArrayIndex = 2;
                mDut.WriteLatch("ALC: L_AM_INV", 0);
			}
            else if (offsetToBeCalibrated.Contains("LOG") && offsetToBeCalibrated.Contains("INV"))
            {
				mDut.WriteLatch("ALC: H_EXP_AM", 1);
				mDut.WriteLatch("ALC: H_LIN_AM", 0);
				offsetArrayIndex = 3;
                mDut.WriteLatch("ALC: L_AM_INV", 0);
			}
            mDut.OperationComplete();

            // Power with AM on in the chosen mode, before any LVL_DAC correction.
            double offsetValue = mPowerSensorMeasObj.MakeMeas();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" OffsetToBeCalibrated = {0}, amValue = {1} now", offsetToBeCalibrated, offsetValue));
            // LSB = 0.00111111111/0.001
            double deltaValue = Math.Round((amOffValue - offsetValue) * 900, 0);

            // The delta is added to the value already stored, so the previous calibration is the
            // starting point.
            mAlcAmModOfsCalArray[offsetArrayIndex] = mAlcAmModOfsCalArray[offsetArrayIndex] + deltaValue;

            // For example, a baseline of 2000 plus a stored 18 writes 2018.
            double lvlDacAmOn = lvlDacAmOff + mAlcAmModOfsCalArray[offsetArrayIndex];

            mDut.WriteLatch("ALC: LVL_DAC", lvlDacAmOn);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" DeltaValue = {0}, offsetPowerValue = {1}, ArrayValue = {2} LvlDacAmOn before Fine Tuning = {3} now", deltaValue, offsetValue - amOffValue, mAlcAmModOfsCalArray[offsetArrayIndex], lvlDacAmOn));
            offsetValue = mPowerSensorMeasObj.MakeMeas();

            double counter = 0;
            double fineTuneTol = 0.002;
            // Fine Tune the CAL process, to make sure the modded amplitude reach the same level of
            // the non-modded output
            if (mPassStatus)
            {
                // Up to 50 proportional steps that are not rounded; an error of 0.004 adds 3.6
                // counts. The loop stops once the readings agree within 0.002.
                while (((counter < 50)) && (Math.Abs(amOffValue - offsetValue) >fineTuneTol))
                {
                    counter++;
                    lvlDacAmOn = lvlDacAmOn + (amOffValue - offsetValue) * 900;
                    mDut.WriteLatch("ALC: LVL_DAC", lvlDacAmOn);
                    mDut.OperationComplete();
                    offsetValue = mPowerSensorMeasObj.MakeMeas();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" LvlDacAmOn after fine tuning = {0}, Mod On Power = {1}, Offset Pwr = {2} ArrayValue = {3} now", lvlDacAmOn, offsetValue, offsetValue - amOffValue, lvlDacAmOn - lvlDacAmOff));
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format(" Calibration Complete, the result = {0} now", lvlDacAmOn - lvlDacAmOff));
                
                // A residual error beyond tolerance after the loop marks the run failed, but the
                // value is still stored.
                if (Math.Abs(amOffValue - offsetValue) > fineTuneTol)
                {
                    mPassStatus = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format("Adjustment failed at: {0}", offsetToBeCalibrated));
                }

                // Overwrites the slot with the final LVL_DAC minus the baseline, for example 2018
                // − 2000 = 18.
                mAlcAmModOfsCalArray[offsetArrayIndex] = lvlDacAmOn - lvlDacAmOff;
            }
            return mPassStatus;
        }

        /// <summary>
        /// Enables one AM source on path 1 or 2 and measures the power with that path's AM off as
        /// the reference. It then turns AM on as linear, drives that path's DAC to 4095 and the
        /// other to 0, and tunes the offset DAC until the power returns to the reference. It stores
        /// the DAC minus the non-scaled offset.
        /// </summary>
        bool AmgAmOffsetAdjust(string offsetToBeCalibrated, string amPath)
        {
			int offsetArrayIndex1 = 0;
            int offsetArrayIndex2 = 0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format("Adjustment at: {0} now", offsetToBeCalibrated));
            // CPU: ABUS_OUT is set to 1 before any bus or power reading in this mode.
            mDut.WriteLatch("CPU: ABUS_OUT", 1);

            // Selects the source, coupling and array slot; names and paths must match exactly,
            // otherwise no source is enabled and both slots stay 0.
            if (offsetToBeCalibrated == "INT1 OFFSET" && amPath == "PATH_1") 
            { 
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.Internal);
				offsetArrayIndex1 = 0; 
			}
            else if (offsetToBeCalibrated == "INT2 OFFSET" && amPath == "PATH_1")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.Auxiliary);
				offsetArrayIndex1 = 1; 
			}
            else if (offsetToBeCalibrated == "EXT1 AC OFFSET" && amPath == "PATH_1")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.External1);
                mDut.ExtInCoupling = "AC";
				offsetArrayIndex1 = 2; 
			}
            else if (offsetToBeCalibrated == "EXT1 DC OFFSET" && amPath == "PATH_1")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.External1);
                mDut.ExtInCoupling = "DC";
				offsetArrayIndex1 = 3; 
			}
            else if (offsetToBeCalibrated == "EXT2 AC OFFSET" && amPath == "PATH_1")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.External2);
                mDut.ExtInCoupling = "AC";
				offsetArrayIndex1 = 4;
			}
            else if (offsetToBeCalibrated == "EXT2 DC OFFSET" && amPath == "PATH_1")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM, PsgAnalogModulationSourceEnum.External2);
                mDut.ExtInCoupling = "DC";
				offsetArrayIndex1 = 5; 
			}
            else if (offsetToBeCalibrated == "INT1 OFFSET" && amPath == "PATH_2") 
            { 
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2,PsgAnalogModulationSourceEnum.Internal);
				offsetArrayIndex2 = 0; 
			}
            else if (offsetToBeCalibrated == "INT2 OFFSET" && amPath == "PATH_2") 
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2, PsgAnalogModulationSourceEnum.Auxiliary);
				offsetArrayIndex2 = 1; 
			}
            else if (offsetToBeCalibrated == "EXT1 AC OFFSET" && amPath == "PATH_2") 
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2, PsgAnalogModulationSourceEnum.External1);
                mDut.ExtInCoupling = "AC";
				offsetArrayIndex2 = 2;
			}
            else if (offsetToBeCalibrated == "EXT1 DC OFFSET" && amPath == "PATH_2")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2, PsgAnalogModulationSourceEnum.External1);
                mDut.ExtInCoupling = "DC";
				offsetArrayIndex2 = 3;
			}
            else if (offsetToBeCalibrated == "EXT2 AC OFFSET" && amPath == "PATH_2")
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2, PsgAnalogModulationSourceEnum.External2);
                mDut.ExtInCoupling = "AC";
				offsetArrayIndex2 = 4;
			}
            else if (offsetToBeCalibrated == "EXT2 DC OFFSET" && amPath == "PATH_2") 
            {
				mDut.TurnOnAnalogModulation(PsgAnalogModulationPathEnum.AM2, PsgAnalogModulationSourceEnum.External2);
                mDut.ExtInCoupling = "DC";
				offsetArrayIndex2 = 5; 
			}

            // The output is reset to the same power and frequency as the ALC path before the
            // reference is taken.
            mDut.ClearErrorQueue();
            mDut.ZeroAbusNode();
            mDut.Amplitude_dBm = mPower_dBm;
            mDut.Frequency_MHz = mFreq_MHz;
            mDut.RFState = true;

            // Any path string containing "2" targets AM2; all others target AM1.
            string amDestString = "AM1";
            if (amPath.Contains("2"))
            {
                amDestString = "AM2";
            }
            mDut.WriteDevice(amDestString + ":STAT OFF");
            mDut.OperationComplete();
            // The reference power, taken with the selected AM path off.
            double amOffValue = mPowerSensorMeasObj.MakeMeas();

			mDut.AMType=PsgAnalogModulationAMTypeEnum.Linear;
            mDut.WriteDevice(amDestString + ":STAT ON");
            if (mDut.OptionPresent("H43"))
                mDut.WriteDevice("AM: POL NORM");
            mDut.OperationComplete();

            // The offset DAC is cleared and only the selected path's AM DAC is driven, so the
            // other path does not add its own offset.
            mDut.WriteLatch("AMG: AM_OFFSET_DAC", 0);
            if (amPath == "PATH_1")
            {
                mDut.WriteLatch("AMG: AM1_DAC", 4095);
                mDut.WriteLatch("AMG: AM2_DAC", 0);
            }
            else
            {
                mDut.WriteLatch("AMG: AM2_DAC", 4095);
                mDut.WriteLatch("AMG: AM1_DAC", 0);
            }
            // Internal sources also set both mux latches to 7 before the DAC search.
            if (offsetToBeCalibrated.Contains("INT"))
            {
                mDut.WriteLatch("AMG: AM_MUX1", 7);
                mDut.WriteLatch("AMG: AM_MUX2", 7);
            }
            // Mode names here contain neither LIN nor LOG, so FineTuneDacValue compares power with
            // the AM-off reading at tolerance 0.002; FindInitialDacValue still overwrites
            // mAbusOffset.
            double amOffsetValue = FindInitialDacValue(offsetToBeCalibrated, amOffValue);
            amOffsetValue = FineTuneDacValue(offsetToBeCalibrated, amOffsetValue, amOffValue);

            // Stored relative to the non-scaled offset, for example a tuned 512 with a non-scaled
            // 480 stores 32.
            double dacValue = amOffsetValue - mAnalogAmNonScaledOffsetCalArray[0];
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format(" dacValue = {0}, mNonScaledDacValue = {1} , scaledDacValue = {2} now", amOffsetValue, mAnalogAmNonScaledOffsetCalArray[0], dacValue));

            //Attention: The array will record in the offset reading out from the scaled dac reading. As you record
            //it in DAC format, there could be a difference, especially for path_1 and path_2 but that's what we
            //not need. We do not need to record the Offset power but rather in dac format instead,

            if (amPath.Contains("1"))
                mAnalogAmPath1OffsetCalArray[offsetArrayIndex1] = dacValue;
            else
                mAnalogAmPath2OffsetCalArray[offsetArrayIndex2] = dacValue;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format("Adjustment finished at: {0} now", offsetToBeCalibrated));
            // Returns the shared flag, which also reflects earlier modes in this run.
            return mPassStatus;
        }

        /// <summary>
        /// Estimates the offset DAC from two AM-bus voltages taken at DAC 0 and 500, both
        /// referenced to the ACOM bus voltage. It then solves the straight line for zero. The
        /// callers must have written 0 to AM_OFFSET_DAC beforehand.
        /// </summary>
        private double FindInitialDacValue(string offsetToBeCalibrated, double noAmValue)
        {
            int numberAverage = 100;
            int settlingTime = 50;

            int numberofSteps = 1024;

            // The AbusMeas wrappers route a node with 100 averages, 50 settling and 1024 steps;
            // the DMM reading taken afterwards is the value used.
            AbusMeas abusMeasBef = new AbusMeas(mDut, "CPU: ACOM_ABUS", 0, numberAverage, settlingTime, numberofSteps);

            double abusBefValue = abusMeasBef.MakeMeas();
            mDut.OperationComplete();
            mDmm.DmmMeasureMode = "DCV";
            // The ACOM reading becomes mAbusOffset and the zero reference for both AM-bus
            // readings.
            double abusBefAnalog = mDmm.MeasureInput;

            // Measure the Analog Output Offset with the Abus node by calibration
            mAbusOffset = abusBefAnalog;
            AbusMeas amAbusMeasBef = new AbusMeas(mDut, "AMG: AM_ABUS", 0, numberAverage, settlingTime, numberofSteps);
            double amAbusBefValue = amAbusMeasBef.MakeMeas();
            mDut.OperationComplete();
            double amAbusBefAnalog = mDmm.MeasureInput;
            
            // Second point of the line; the first point was taken at whatever the caller left in
            // the latch.
            mDut.WriteLatch("AMG: AM_OFFSET_DAC", 500);
            mDut.OperationComplete();
            double amAbusAftAnalog = mDmm.MeasureInput;
            //Take Off the Abus offset for better calibration results
            amAbusBefAnalog = amAbusBefAnalog - abusBefAnalog;
            amAbusAftAnalog = amAbusAftAnalog - abusBefAnalog;

            // Slope per count; for example, 0.10 V and −0.40 V give m = −0.001 and round(−0.10 /
            // −0.001) = 100. Equal readings make m zero, and the division then gives an infinite
            // or NaN value.
            double m = (amAbusAftAnalog - amAbusBefAnalog) / 500;
            double dacValue = Math.Round(-amAbusBefAnalog / m, 0); 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format(" OffsetToBeCalibrated = {0}\n offsetA = {1}, offsetB = {2} , \n slopeM = {3}, InitialdacValue = {4} now", offsetToBeCalibrated, amAbusBefAnalog, amAbusAftAnalog, m, dacValue));
            return dacValue;
        }

        /// <summary>
        /// Steps the offset DAC one count at a time for up to 50 steps. For LIN or LOG modes it
        /// drives the DMM voltage toward noAmValue within 0.001; otherwise it drives the power
        /// reading toward noAmValue within 0.002.
        /// </summary>
        private double FineTuneDacValue(string offsetToBeCalibrated, double dacValue, double noAmValue)
        {
            double counter = 0;
            double constraint = 0.002;
            // diff starts large, so at least one step is always taken even if the start value is
            // already within tolerance.
            double diff = 999;
            double abusOffset = noAmValue;
            // Writes the starting value and takes both readings so the first step has a direction.
            mDut.WriteLatch("AMG: AM_OFFSET_DAC", dacValue);
            double offsetValue = mPowerSensorMeasObj.MakeMeas();
            double modValue = mDmm.MeasureInput;
            if (offsetToBeCalibrated.Contains("LIN")|| offsetToBeCalibrated.Contains("LOG"))
                constraint = 0.001;
            while (counter < 50 && diff > constraint)
            {
                counter++;

                if (offsetToBeCalibrated.Contains("LIN") || offsetToBeCalibrated.Contains("LOG"))
                {
                    // Voltage below the target raises the DAC by one; otherwise it is lowered by
                    // one.
                    if (modValue < abusOffset)
                        dacValue++;
                    else
                        dacValue--;
                }
                else
                {
                    // Power below the reference lowers the DAC by one; otherwise it is raised by
                    // one.
                    if (noAmValue > offsetValue)
                        dacValue--;
                    else
                        dacValue++;
                }
                
                mDut.WriteLatch("AMG: AM_OFFSET_DAC", dacValue);
                mDut.OperationComplete();
                offsetValue = mPowerSensorMeasObj.MakeMeas();
                modValue = mDmm.MeasureInput;

                if (offsetToBeCalibrated.Contains("LIN") || offsetToBeCalibrated.Contains("LOG"))
                {
                    // For example, with a target of 0.0500 and a reading of 0.0508, the difference
                    // 0.0008 is within 0.001 and stops the loop.
                    diff = Math.Abs(modValue - abusOffset);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" abusOffset = {0}, offsetValue = {1} , amDifference = {2}, NumberofTries = {3} now", abusOffset, modValue, diff, counter));
                }
                else
                {
                    diff = Math.Abs(noAmValue - offsetValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" noAmValue = {0}, amValue = {1} , amDifference = {2}, NumberofTries = {3} now", noAmValue, offsetValue, diff, counter));
                }
            }
            // Failure clears the shared flag, but the last DAC is still returned and used by the
            // caller.
            if (counter >= 50 || diff > constraint)
            {
                mPassStatus = false;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugInfo, String.Format("Adjustment failed at: {0}", offsetToBeCalibrated));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DebugExtra, String.Format(" OffsetToBeCalibrated = {0}, dacValue = {1} now", offsetToBeCalibrated, dacValue));
            // Kept in a field as well as returned; the callers use only the return value.
            mAmOffsetValue = dacValue;
            return dacValue;
        }
    }
}
