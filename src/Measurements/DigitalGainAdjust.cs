/*
 * Calibrates a signal source's gain-adjust DAC tables, one frequency at a time. At each frequency
 * a bias DAC is stepped while the code watches either an internal ALC bus reading or an external
 * power sensor, and the chosen counts are stored in cal arrays. The framework calls UserAssemble
 * (detects the wideband IQ options and acquires the instruments), then UserSetup (presets the DUT
 * and loads the arrays), then UserRun (runs the requested cals), then UserCleanup. Cal 1 fills
 * OUTPUT GAIN ADJUST 2 and 3, and fills 6 inside a middle band, using a leveling search followed
 * by a delta-dB search; Cal 6 fills OUTPUT GAIN ADJUST 6 below and above that band by iterating
 * toward a target power. Shared fields carry state between the steps: mPassStatus makes the
 * helpers skip their work once it is false, and the step attenuation read during leveling feeds
 * the delta-dB target.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Collections;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.PsgUtils;
using System.Threading;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Registers the class as a calibration algorithm at Administrator level with recovery off; the
    /// framework reads the outcome from UserRun, which comes from mPassStatus.
    /// </summary>
    [CalTestAlgorithm(150, "Digital Gain Adjust Calibration",
         OperationTypeEnum.Administrator,
         OperationRecoverTypeEnum.Off)]
    [DesignerCategory("Code")]
    public class DigitalGainAdjust : PsgAdjustmentBase
    {
        #region Construction
        /// <summary>
        /// This constructor is required for designer support
        /// </summary>
        /// <param name="container"></param>
        public DigitalGainAdjust(System.ComponentModel.IContainer container)
           : base(container)
        {
            ///
            /// Required by the Windows.Forms Class Composition Designer
            ///
        }

        /// <summary>
        /// This constructor is required by the CalTest algorithm.
        /// </summary>
        public DigitalGainAdjust()
        {
            ///
            /// Required by the Windows.Forms Class Composition Designer
            ///
        }
        #endregion

        #region Resources
        /// <summary>
        /// Measures DUT output power in both cals through PowerMeterMeas objects. It is acquired in
        /// every configuration and reset in UserSetup before any measurement.
        /// </summary>
        [Resource(ResourceKind.Instrument, "LF_PAD")]
        private IPowerSensor mPowerSensor;

        /// <summary>
        /// Assigned only when mWbIqOption is true. Cal 6 drives it as a DC source and UserCleanup
        /// resets it, and both of those sit behind the same option check or the default run list,
        /// so it must not be touched without the option.
        /// </summary>
        [Resource(ResourceKind.Instrument, "FuncGen", false)]
        private IFunctionGenerator mModSource;
        #endregion

        #region AgMFG Constants
        /// <summary>
        /// Frequencies in Hz, read from the DUT. Index i of every other cal array here refers to
        /// the frequency at mFreqIndexArray[i]. The per-frequency loops stop only when an entry
        /// exceeds mMaxCalFreq_Hz, so the array must hold such an entry.
        /// </summary>
        private List<double> mFreqIndexArray;

        /// <summary>
        /// Read-only. Cal 1 writes entry i into the PRE_LEVEL_REF_DAC latch before leveling at
        /// frequency i.
        /// </summary>
        private List<double> mPrelevelArray;

        /// <summary>
        /// Outputs of Cal 1. Array 3 receives a copy of each accepted array 2 value, so the two
        /// stay equal at every frequency Cal 1 finishes.
        /// </summary>
        private List<double> mOutputGainAdjust2Array;
        private List<double> mOutputGainAdjust3Array;
        /// <summary>
        /// Loaded only with a wideband option, so it stays null otherwise. Cal 1 copies into it
        /// inside the middle band and Cal 6 computes it outside that band.
        /// </summary>
        private List<double> mOutputGainAdjust6Array;

        private List<double> mIqBBAttenFreqCutoffArray;

        /// <summary>
        /// Loaded lazily inside UpdateLbPmaxArray, and only when mUpdateLbPmax is true.
        /// </summary>
        private List<double> mLbPmaxArray;
        /// <summary>
        /// Set once in UserAssemble. It decides whether the function generator and array 6 are
        /// loaded, whether Cal 6 is in the default run, and whether the power-limit latches are
        /// written.
        /// </summary>
        private bool mWbIqOption = false;
        #endregion

        #region AgMFG Methods
        /// <summary>
        /// Decides mWbIqOption before acquiring instruments, because that flag decides whether the
        /// function generator is requested.
        /// </summary>
        protected override void UserAssemble()
        {
            // Always call the base method when overriding.
            base.UserAssemble();

            // The wideband IQ options decide whether digital gain adjust cal 6 is run
            if (mDut.OptionPresent("016") || mDut.OptionPresent("H16") || mDut.OptionPresent("HBR") || mDut.OptionPresent("HBQ"))
            {
                mWbIqOption = true;
            }

            // The trailing true is passed for the power sensor in every configuration, unlike the
            // function generator, which is requested only under the option.
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
            if (mWbIqOption)
            {
                //If FuncGen not installed, bypass digital gain adjust cal 6
                    mModSource = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen" , typeof(IFunctionGenerator), true);
            }
        }

        /// <summary>
        /// These names select DUT cal arrays in GetCalArrayForRead/ReadWrite,
        /// CommitModifiedArrayToDut and UpdateFrequencyIndexedResult, so they must match the array
        /// labels exactly.
        /// </summary>
        private string mPrelevelArrayName = "OUTPUT PRELEVEL 3";
        private string mFreqIndexArrayName = "RF CHAIN INDEX";
        private string mOutputGainAdjust2ArrayName = "OUTPUT GAIN ADJUST 2";
        private string mOutputGainAdjust3ArrayName = "OUTPUT GAIN ADJUST 3";
        private string mOutputGainAdjust6ArrayName = "OUTPUT GAIN ADJUST 6";
        private string mIqBBAttenFreqCutoffArrayName = "IQ BB ATTEN FREQ CUTOFF";
        private string mLbPmaxArrayName = "LB PMAX";

        /// <summary>
        /// Gates UpdateLbPmaxArray. While this is false, LB PMAX is neither read nor written.
        /// </summary>
        private bool mUpdateLbPmax = false;

        //value to control sensor and measurement speed
        private Int32 measDelay_ms = 350;
        /// <summary>
        /// Applied to every power measurement before each MakeMeas. Cal 6 overrides the delay and
        /// settling on the same object per band, so it restores these defaults at the top of each
        /// frequency.
        /// </summary>
        private Int32 measPeriod_ms = 250;
        /// <summary>
        /// Number of sensor readings averaged per power measurement, used together with the
        /// settling tolerance of 0.1 dB set at each call site.
        /// </summary>
        private Int32 measNumAvg = 32;

        
        /// <summary>
        /// The order matters here. The DUT is preset and reconfigured first, then the sensor is
        /// reset, then the arrays are pulled from the DUT, so the arrays reflect what the DUT held
        /// before this run.
        /// </summary>
        protected override void UserSetup()
        {
            // Always call the base method when overriding.
            base.UserSetup();
            
            // Passing "IQ" also turns digital modulation on with the baseband mono-tone source,
            // which Cal 1 measures through.
            InitializeDut("IQ");
            // With option 544 the first band's stop moves from 250 MHz up to 1 GHz, equal to
            // mGain6SecondStartFrequency. Cal 1's middle-band copy into array 6 then matches no
            // frequency, and Cal 6's low band covers above 1 MHz up to 1 GHz.
            if (mDut.OptionPresent("544"))
            {
                mGain6FirstStopFrequency = 1.00e9;
            }

            // Resetting the power sensor, in case it is stuck in cal mode.
            ((IInstrument)mPowerSensor).Reset();

            // Initialize Arrays
            mFreqIndexArray = GetCalArrayForRead(mFreqIndexArrayName);
            // Read-only arrays are only consulted. The read-write arrays are changed in memory and
            // published per frequency through UpdateFrequencyIndexedResult.
            mPrelevelArray = GetCalArrayForRead(mPrelevelArrayName);
            mIqBBAttenFreqCutoffArray = GetCalArrayForRead(mIqBBAttenFreqCutoffArrayName);
            mOutputGainAdjust2Array = GetCalArrayForReadWrite(mOutputGainAdjust2ArrayName);
            mOutputGainAdjust3Array = GetCalArrayForReadWrite(mOutputGainAdjust3ArrayName);
            // Array 6 is requested only when the option is present, mirroring the condition on
            // every write to it in Cal 1.
            if (mWbIqOption)
            {
                mOutputGainAdjust6Array = GetCalArrayForReadWrite(mOutputGainAdjust6ArrayName);
            }
        }

        /// <summary>
        /// Builds a run list, then runs the cals in order. The result depends only on mPassStatus
        /// after the last cal, so a later cal that resets the flag to true can override an earlier
        /// failure.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            
            // Print test header
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Digital Gain Adjust Calibration");

            string cal;
            // Get the run options
            List<object[]> varsList = new List<object[]>();
            // Explicit vars form a single run, and only vars[0] is read as the cal name, so one
            // call runs one cal. For example, vars {"GAIN ADJUST CAL 6"} runs only Cal 6.
            if (vars != null)
            {
                varsList.Add(vars);
            }
            else
            {
                // If calList is empty, set default calibration
                varsList.Add(new object[] { "GAIN ADJUST CAL 1" });
                // With no vars the default is Cal 1, followed by Cal 6 when a wideband option is
                // present, so array 6 is first seeded by Cal 1 and then overwritten by Cal 6
                // outside the middle band.
                if (mWbIqOption)
                {
                    varsList.Add(new object[] { "GAIN ADJUST CAL 6" });
                }
            }

            
            // Run the calibrations
            foreach (object[] calRun in varsList)
            {
                // The matches below are exact, case-sensitive string comparisons, so any other
                // text runs nothing and leaves the status unchanged.
                cal = Convert.ToString(calRun[0]);
                
                if (cal == "GAIN ADJUST CAL 1")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "OUTPUT GAIN ADJUST 2 and 3");
                    DigitalGainAdjustCal1();
                }
                // Cal 2 and Cal 3 only log their names and change no DUT setting or array.
                if (cal == "GAIN ADJUST CAL 2")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Digital GAIN ADJUST CAL 2");
                }
                if (cal == "GAIN ADJUST CAL 3")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Digital GAIN ADJUST CAL 3");
                }
                if (cal == "GAIN ADJUST CAL 6")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "OUTPUT GAIN ADJUST 6");
                    // Prepares Cal 6: the function generator outputs a 0.2 V DC level, the DUT
                    // takes its modulation from the external wideband IQ input, the LB filter is
                    // turned off and AlcOpen is set false before the per-frequency loop runs.
                    mModSource.WaveformType = "DC";
                    mModSource.DcOffset_Volts = 0.2;
                    mDut.DigModSource = DigModSourceEnum.ExtWBIQ;
                    mDut.LBFilterOn = false;
                    mDut.AlcOpen = false;
                    DigitalGainAdjustCal6();
                }
                
            }

            
            // Stored in Status as well as returned.
            Status = UpdateStatus();
            return Status;
        }

        /// <summary>
        /// Straight-line interpolation rounded up with Math.Ceiling. For example, x=175 between 100
        /// MHz (910) and 249 MHz (950) gives 910 + 75·40/149 ≈ 930.13, returned as 931.
        /// </summary>
        double LinearInterpolate(double x, double freq1, double freq2, double val1, double val2)
        {
            double outputDacCount;
            try
            {
                outputDacCount = Math.Ceiling(val1 + (x - freq1) * (val2 - val1) / (freq2 - freq1));   // Ceiling is used here to move the output slightly higher instead of truncating it
            }
            catch (Exception e)
            {
                // The original exception's message is logged and then replaced by a generic
                // exception carrying the fixed text "Divide by 0".
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse , e.Message);
                throw new Exception("Divide by 0");
            }
            return outputDacCount;
        }

        /// <summary>
        /// Adds a frequency-dependent offset to the knee DAC value. The offset is interpolated from
        /// the table that UpdateDacHashtable builds, with the frequency taken from mFreqIndexArray
        /// in MHz. For example, at 750 MHz with dacValue 600, the 500 MHz (1210) and 1000 MHz (650)
        /// entries give 1210 − 250·560/500 = 930, so the result is 1530.
        /// </summary>
        double UpdateOutputGainAdjustArray(double dacValue, int FreqIndex, Hashtable dacHashtable)
        {
            // Kept only if no band branch matches. For finite frequencies the branches cover the
            // whole line.
            double dac2Value = -999;
            double freqInMhz;
            freqInMhz= mFreqIndexArray[FreqIndex] / 1.0e6;

            if (freqInMhz <= 100)
            {
                // Hashtable keys were added as boxed ints, so these lookups must also use int
                // literals; a double key such as 100.0 would not match them.
                dac2Value = dacValue + Convert.ToDouble(dacHashtable[100], CultureInfo.InvariantCulture);
                // At or below 100 MHz, indices 0–2 are capped at 2300. Higher indices in that
                // range are left uncapped.
                if (FreqIndex <= 2 && dac2Value >= 2300)
                {
                    dac2Value = 2300;
                }
            }
            else if (freqInMhz >= 3200)
            {
                dac2Value = dacValue + Convert.ToDouble(dacHashtable[3200], CultureInfo.InvariantCulture);
            }
            else if ((freqInMhz > 100) && (freqInMhz <= 249))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 100.0, 249.0, Convert.ToDouble(dacHashtable[100], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[249], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 249) && (freqInMhz <= 251))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 249.0, 251.0, Convert.ToDouble(dacHashtable[249], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[251], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 251) && (freqInMhz <= 395))
            {
                // From 251 to 500 MHz every sub-band interpolates between the 251 and 500 entries
                // but over its own x-range, so at 395.5 MHz the value restarts near the 251 entry.
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 251.0, 395.0, Convert.ToDouble(dacHashtable[251], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[500], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 395) && (freqInMhz <= 396))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 395.0, 396.0, Convert.ToDouble(dacHashtable[251], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[500], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 396) && (freqInMhz <= 500))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 396.0, 500.0, Convert.ToDouble(dacHashtable[251], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[500], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 500) && (freqInMhz <= 1000))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 500.0, 1000.0, Convert.ToDouble(dacHashtable[500], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[1000], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 1000) && (freqInMhz <= 1500))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 1000.0, 1500.0, Convert.ToDouble(dacHashtable[1000], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[1500], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 1500) && (freqInMhz <= 2000))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 1500.0, 2000.0, Convert.ToDouble(dacHashtable[1500], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[2000], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 2000) && (freqInMhz <= 2200))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 2000.0, 2200.0, Convert.ToDouble(dacHashtable[2000], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[2200], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 2200) && (freqInMhz <= 2500))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 2200.0, 2500.0, Convert.ToDouble(dacHashtable[2200], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[2500], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 2500) && (freqInMhz <= 3000))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 2500.0, 3000.0, Convert.ToDouble(dacHashtable[2500], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[3000], CultureInfo.InvariantCulture));
            }
            else if ((freqInMhz > 3000) && (freqInMhz < 3200))
            {
                dac2Value = dacValue + LinearInterpolate(freqInMhz, 3000.0, 3200.0, Convert.ToDouble(dacHashtable[3000], CultureInfo.InvariantCulture), Convert.ToDouble(dacHashtable[3200], CultureInfo.InvariantCulture));
            }

            // every loop a string is created and displayed to make the progress easier to view

            string freqString = Convert.ToString(mFreqIndexArray[FreqIndex]);
            string dacString = Convert.ToString(dacValue);
            string outputString = dacString + "," + Convert.ToSingle(dac2Value);

            // Logs the frequency in MHz, the knee value and the resulting table entry for each
            // frequency.
            string debugString = "Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1.0e6) + "MHZ, The Gain Dac Knee = " + dacString + ",OUTPUT GAIN ADJUST 2 [" + Convert.ToString(FreqIndex) + "] = " + Convert.ToString(dac2Value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, debugString);

            return dac2Value;
        }   


        /// <summary>
        /// Runs the closed-loop part of Cal 1. It measures output power, raises the ALC mod gain
        /// DAC until the power is not below −30 dBm, derives a target power from the excess gain,
        /// then searches the gain DAC in four passes of shrinking step size and returns the final
        /// count.
        /// </summary>
        double UpdateOutputGainAdjustArrayForDeltaDB(PowerMeterMeas powerSensorMeasObj, DacSetting gainDacSettingObj, DacSetting alcModGainDacSettingObj, double excessGaindB, double dacValue, string adjustDacName, int FreqIndex)
        {
            string dacString = Convert.ToString(dacValue);

            //default values
            double coarseStep = 500.0;
            double mediumStep = 200.0;
            double smallStep = 50.0;
            double fineStep = 10.0;
            bool flag = true;

            bool reducePowerInBurst = false;
            // The sensor settings are reapplied here because Cal 6 changes these fields on its own
            // measurement object. This object is created fresh in Cal 1, so the values here set
            // its timing.
            powerSensorMeasObj.MeasDelay_ms = measDelay_ms;
            powerSensorMeasObj.SettlingTolerance_dB = 0.1;
            powerSensorMeasObj.SettlingDelay_mS = measPeriod_ms;
            powerSensorMeasObj.MeasNumAverages = measNumAvg;
            powerSensorMeasObj.MakeMeas();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Open Loop iteration to find right count of LBOUT: GAIN_ADJ_MOD_BIAS_DAC based on the predefined excess Gain");
            while (powerSensorMeasObj.MeasValue < -30.0 || reducePowerInBurst)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "ALC OFF, power dropped below -30, increase the alcModGainDacSetting");
                // Each pass raises the DAC by 50 counts from its current SettingValue, applies it
                // and remeasures. The loop repeats while the power reads below −30 dBm.
                double tempVal = alcModGainDacSettingObj.SettingValue + 50;
                alcModGainDacSettingObj.SettingValue = tempVal;
                alcModGainDacSettingObj.ApplySetting(tempVal);
                powerSensorMeasObj.MakeMeas();

                // A raised value below 400 counts marks the calibration failed, which makes the
                // four search passes below bypass and return −999.
                if (tempVal < 400.0)
                {
                    reducePowerInBurst = true;
                    mPassStatus = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "CALIBRATION FAILED AT iterationRoutine");
                }
            }

            // The target is the measured power plus the excess gain, minus the step attenuation
            // read during leveling. For example, a −10 dBm reading, 25 dB excess and 5 dB
            // attenuation give a target of 10 dBm.
            double deltaPowerLeveldB = excessGaindB + powerSensorMeasObj.MeasValue - mLbfStepAtten;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "deltadBOld = " + Convert.ToString(deltaPowerLeveldB - powerSensorMeasObj.MeasValue));
            //Keep the delta power level at least at the minimum delta above the measured level
            if (deltaPowerLeveldB - powerSensorMeasObj.MeasValue < mMinimumDeltaPowerLeveldB)
            {
                // Keeps the target at least mMinimumDeltaPowerLeveldB (8 dB) above the reading.
                // With 5 dB excess in the example above, the target would be −10 dBm, so it is
                // raised to −2 dBm.
                deltaPowerLeveldB = mMinimumDeltaPowerLeveldB + powerSensorMeasObj.MeasValue;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "deltadB = " + Convert.ToString(deltaPowerLeveldB - powerSensorMeasObj.MeasValue));

            // The passes use steps of 500, 200, 50 and 10. Each pass starts from the count the
            // previous pass left, and the first three back off one step after reaching the target,
            // so the next finer pass approaches it again from below. flag is passed by value, so
            // every pass starts looping.
            dacValue = iterationRoutineForDeltaDB("Coarse",flag, coarseStep, dacValue, gainDacSettingObj, powerSensorMeasObj, alcModGainDacSettingObj, deltaPowerLeveldB);
            dacValue = iterationRoutineForDeltaDB("MediumStep", flag, mediumStep, dacValue, gainDacSettingObj, powerSensorMeasObj, alcModGainDacSettingObj, deltaPowerLeveldB);
            dacValue = iterationRoutineForDeltaDB("SmallStep", flag, smallStep, dacValue, gainDacSettingObj, powerSensorMeasObj, alcModGainDacSettingObj, deltaPowerLeveldB);
            dacValue = iterationRoutineForDeltaDB("FineStep", flag, fineStep, dacValue, gainDacSettingObj, powerSensorMeasObj, alcModGainDacSettingObj, deltaPowerLeveldB);

            // every loop a string is created and displayed to make the progress easier to view
            string freqString = Convert.ToString(mFreqIndexArray[FreqIndex]);
            string outputString = dacString + "," + Convert.ToSingle(dacValue);
            outputString = outputString + "," + Convert.ToString(mLbfStepAtten);

            // The label reads OUTPUT GAIN ADJUST 2, but the value logged is this search's result
            // before Cal 1 applies its range and neighbour checks.
            string debugString = "Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1.0e6) + "MHZ, The Gain Dac Knee = " + dacString + ",OUTPUT GAIN ADJUST 2 [" + Convert.ToString(FreqIndex) + "] = " + Convert.ToString(dacValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, debugString);

            return dacValue;

        }

        /// <summary>
        /// Runs one pass of the power search. It applies the DAC, measures, and steps up while the
        /// power is below the threshold. Once the threshold is met, a "Coarse", "MediumStep" or
        /// "SmallStep" pass returns one step lower, and any other step type returns the value it
        /// reached.
        /// </summary>
        double iterationRoutineForDeltaDB(string stepType, bool flag, double step, double dacValue, DacSetting gainDacSettingObj, PowerMeterMeas powerSensorMeasObj, DacSetting alcModOffsetDacSettingObj, double deltaPowerLeveldBThreshHold)
        {
            //If there is a pass status,continue with the rest of the iteration, if not then bypass it
            if (mPassStatus)
            {
                do
                {

                    gainDacSettingObj.SettingValue = dacValue;
                    gainDacSettingObj.ApplySetting(dacValue);
                    powerSensorMeasObj.MeasDelay_ms = measDelay_ms;
                    powerSensorMeasObj.SettlingTolerance_dB = 0.1;
                    powerSensorMeasObj.SettlingDelay_mS = measPeriod_ms;
                    powerSensorMeasObj.MeasNumAverages = measNumAvg;

                    powerSensorMeasObj.MakeMeas();

                    //Determine whether the measured power is still below the threshold
                    if (powerSensorMeasObj.MeasValue < deltaPowerLeveldBThreshHold)
                    {
                        // Keep stepping up until the threshold is reached
                        dacValue = dacValue + step;
                        // The test uses the value that was just measured. From 3400 with a step of
                        // 500, it measures 3400, moves to 3900 and measures that; on the next step
                        // it sees 3900 ≥ 3500, returns 3500 and ends the loop.
                        if (dacValue - step >= 3500)
                        {
                            dacValue = 3500;
                            flag = false;
                        }

                    }
                    else
                    {
                        /************************************************
                        //in the last step size, we drop out of the while loop by setting the flag = false
                        *************************************************/
                        if (stepType == "Coarse" || stepType == "MediumStep" || stepType == "SmallStep")
                        {
                            flag = false;
                            dacValue = dacValue - step;

                            // Backing off can go to zero or below from a small start, so the value
                            // is reset to 100 counts.
                            if (dacValue <= 0)
                            {
                                dacValue = 100;
                            }
                        }
                        else
                        {
                            //if the DAC value is above the max of 3500 then fixed its value at 3500
                            if (dacValue >= 3500)
                            {
                                dacValue = 3500;
                            }
                            flag = false;
                        }
                    }
                } while (flag);
            }
            else   //The rest of the iteration is bypassed
            {
                // When a failure is already recorded, no hardware is touched. −999 is returned,
                // and each later pass also bypasses.
                dacValue = -999;
                mPassStatus = false;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "The current LBOUT: GAIN_ADJ_MOD_BIAS_DAC = " + Convert.ToString(dacValue));
            return dacValue;
        }

        /// <summary>
        /// Runs one pass of the leveling search on the ALC bus. While the reading's magnitude is
        /// above the threshold (9 in Cal 1), the DAC steps up. For example, with coarse steps from
        /// 600, a reading of 20 moves it to 1100; if 1100 reads 5, the pass returns 600 for the
        /// medium pass to approach from below.
        /// </summary>
        double iterationRoutineForLeveling(string stepType, bool flag, double step, double dacValue, DacSetting dacSettingObj, AbusMeas abusMeasObj, double desiredThreshHold)
        {
            //If there is a pass status,continue with the rest of the iteration, if not then bypass it
            if (mPassStatus)
            {
                do
                {
                    dacSettingObj.SettingValue = dacValue;
                    dacSettingObj.ApplySetting(dacValue);
                    abusMeasObj.MeasDelay_ms = measDelay_ms;
                    abusMeasObj.MakeMeas();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "The current LBOUT: GAIN_ADJ_MOD_BIAS_DAC = " + Convert.ToString(dacValue));
                    if (Math.Abs(abusMeasObj.MeasValue) > desiredThreshHold)
                    {
                        dacValue = dacValue + step;
                        // Reaching 3000 ends the search and records a failure. That stops the
                        // remaining passes and this frequency's delta-dB search in Cal 1.
                        if (dacValue >= 3000)
                        {
                            dacValue = 3000;
                            flag = false;
                            mPassStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Iteration: LBOUT: GAIN_ADJ_MOD_BIAS_DAC, the Count 3000 is too high at leveling");
                        }
                    }
                    else
                    {
                        /***********************************************
                        //in the last step size, we drop out of the while loop by setting the flag = false
                        *************************************************/
                        if (stepType == "Coarse" || stepType == "MediumStep" || stepType == "SmallStep")
                        {
                            flag = false;
                            dacValue = dacValue - step;
                        }
                        else
                        {
                            //if the DAC value is above the max of 3000 then fixed its value at 3000
                            if (dacValue >= 3000)
                            {
                                dacValue = 3000;
                                mPassStatus = false;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Iteration: LBOUT: GAIN_ADJ_MOD_BIAS_DAC, the Count 3000 is too high at leveling");
                            }
                            flag = false;
                        }
                    }
                } while (flag);
            }
            else  //The rest of the iteration is bypassed
            {
                dacValue = -999;
                mPassStatus = false;

            }
            return dacValue;
        }

        /// <summary>
        /// Chains the leveling passes with steps of 500, 100, 20 and 5 from initialDacValue. It
        /// then reads the step attenuator, and the delta-dB target depends on that value, so this
        /// must run before UpdateOutputGainAdjustArrayForDeltaDB at each frequency.
        /// </summary>
        double Gain_Adj_Mod_Bias_DAC_LevelingIteration(DacSetting dacSettingObj, AbusMeas abusMeasObj, double desiredThreshHold, double initialDacValue, string adjustDacName, int FreqIndex)
        {

            //how much to increment each loop by
            double coarseStep = 500.0;
            double mediumStep = 100.0;
            double smallStep = 20.0;
            double fineStep = 5.0;
            bool flag = true;
            double dacValue = initialDacValue;

            //If there is a pass status,continue with the rest of the iteration, if not then bypass it
            if (mPassStatus)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Iteration to find the right count of LBOUT: GAIN_ADJ_MOD_BIAS_DAC for leveling");
                dacValue = iterationRoutineForLeveling("Coarse", flag, coarseStep, dacValue, dacSettingObj, abusMeasObj, desiredThreshHold);
                if (dacValue < 3500)
                {
                    dacValue = iterationRoutineForLeveling("MediumStep", flag, mediumStep, dacValue, dacSettingObj, abusMeasObj, desiredThreshHold);
                    dacValue = iterationRoutineForLeveling("SmallStep", flag, smallStep, dacValue, dacSettingObj, abusMeasObj, desiredThreshHold);
                }
                dacValue = iterationRoutineForLeveling("Fine", flag, fineStep, dacValue, dacSettingObj, abusMeasObj, desiredThreshHold);

                // Stored in mLbfStepAtten, which the next delta-dB calculation subtracts from the
                // target power.
                mLbfStepAtten = ((ISourceAdjustment)mDut).ReadLatch("LBF: STEP_ATTEN");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "The current LBF: STEP_ATTEN = " + Convert.ToString(mLbfStepAtten));

                // Reports the frequency where leveling failed. Cal 1 then skips storing any value
                // for it.
                if (!mPassStatus)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, adjustDacName + " - Iteration failed at Freq = " + Convert.ToString(mFreqIndexArray[FreqIndex] / 1.0e6) + "MHZ");

                }
            }

            return dacValue;
        }

        /// <summary>
        /// Rewrites LB PMAX for every index whose frequency is at or below maxCalFreq_Hz, then
        /// commits the array to the DUT with the current pass status. Indices 0–8 get 10000 and
        /// higher indices get 25000.
        /// </summary>
        private void UpdateLbPmaxArray(double maxCalFreq_Hz)
        {
            if (mUpdateLbPmax)
            {
                // Read LB_PMAX, update it and write it to the DUT
                mLbPmaxArray = GetCalArrayForReadWrite(mLbPmaxArrayName);

                // Only the frequencies up to the max cal frequency are modified
                for (int arrayCounter = 0; mFreqIndexArray[arrayCounter] <= maxCalFreq_Hz; arrayCounter++)
                {
                    // Different maximum power limit for highband and lowband
                    // lowband is the first nine elements of the index (0 - 8)
                    if (arrayCounter > 8)
                    {
                        mLbPmaxArray[arrayCounter] = 25000;
                    }
                    else
                    {
                        mLbPmaxArray[arrayCounter] = 10000; //10dBm
                    }
                }
                CommitModifiedArrayToDut(mPassStatus, mLbPmaxArrayName);
            }
        }

        /// <summary>
        /// Maps a frequency in MHz to a power level. For example, 300 MHz gives 25 and 2000 MHz
        /// gives 23, and frequencies above 3200 MHz keep the default of 25. Both branches set the
        /// same flags, so the delta-dB path stays selected.
        /// </summary>
        double UpdateCalConditions(double freqMHz)
        {
            double originalPower = 25;
            if (freqMHz < 10)
            {
                mDeltaGainDacCount = false;
                mDeltaGainDacdB = true;
            }
            else
            {
                mDeltaGainDacCount = false;
                mDeltaGainDacdB = true;
            }

            if (freqMHz < 10)
            { originalPower = 16; }
            else if (freqMHz <= 250 && freqMHz >= 10)
            { originalPower = 20; }
            else if (freqMHz > 250 && freqMHz < 1980)
            { originalPower = 25; }
            else if (freqMHz >= 1980 && freqMHz < 2400)
            { originalPower = 23; }
            else if (freqMHz >= 2400 && freqMHz <= 3200)
            { originalPower = 26; }

            return originalPower;
        }

        /// <summary>
        /// Returns the excess gain as band power minus calPowerLevel. For example, narrowband at
        /// 2200 MHz with Cal 1's −3 dBm gives 20 − (−3) = 23 dB. Setting the flags here selects Cal
        /// 1's delta-dB branch on every frequency that calls it.
        /// </summary>
        double UpdateCalConditions(double freqMHz, double calPowerLevel, string IQPath)
        {
            double originalPower = 25;
            double excessGaindB = 25;
            mDeltaGainDacCount = false;
            mDeltaGainDacdB = true;
            //Different maximum power for NB and WB
            if (IQPath != "WB")
            {
                if (freqMHz < 10)
                { originalPower = 13; }
                else if (freqMHz <= 250 && freqMHz >= 10)
                { originalPower = 17; }
                else if (freqMHz > 250 && freqMHz < 1980)
                { originalPower = 22; }
                else if (freqMHz >= 1980 && freqMHz < 2400)
                { originalPower = 20; }
                else if (freqMHz >= 2400 && freqMHz <= 3200)
                { originalPower = 24; }
            }
            else   // (IQPath == "WB")
            {
                // The wideband path uses one level for all frequencies: 24, or 23 when option 532
                // or 544 is present.
                originalPower = 24;
                //Max output is 1 dB lower for options 532 and 544
                if (mDut.OptionPresent("532") || mDut.OptionPresent("544"))
                {
                    originalPower--;
                }
            }

            excessGaindB = originalPower - calPowerLevel;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Excess Gain dB = " + Convert.ToString(excessGaindB));
            return excessGaindB;

        }

        Hashtable UpdateDacHashtable()
        {
            Hashtable dacHashtable = new Hashtable();
            dacHashtable.Add(100, 910);
            dacHashtable.Add(249, 950);
            dacHashtable.Add(251, 1580);
            dacHashtable.Add(395, 1140);
            dacHashtable.Add(396, 880);
            dacHashtable.Add(500, 1210);
            dacHashtable.Add(1000, 650);
            dacHashtable.Add(1500, 950);
            dacHashtable.Add(2000, 1360);
            dacHashtable.Add(2200, 1469);
            dacHashtable.Add(2500, 1750);
            dacHashtable.Add(3000, 1400);
            dacHashtable.Add(3200, 1400);

            return dacHashtable;
        }

        /// <summary>
        /// Calibrates OUTPUT GAIN ADJUST 2 and 3 per frequency. The DUT is set to −3 dBm, the gain
        /// DAC is leveled against the ALC bus, then it is searched against the power sensor for the
        /// excess gain. Results below 650 fail, a spike relative to the previous frequency is
        /// smoothed, and the middle band is copied into array 6.
        /// </summary>
        void DigitalGainAdjustCal1()
        {

            /************** variables and arrays ***************/
            const int initIterationValue = 28000; //initial value for iteration,same as original c++ code.
            // The starting count for the gain DAC at each frequency, used both to preset the DAC
            // and to seed the leveling search.
            const int GainAdjModBiasDacInitValue = 600;
            const int alcModOffsetDacInitValue = 2048;
            //DAC upper limit is 4095
            const int scpiMinLimit = 0;
            const int scpiMaxLimit = 4095;
            const int scpiDacStep = 1;
            // The ALC bus reading magnitude that counts as leveled, and −3 dBm used both as the
            // set amplitude and as the level for the excess-gain calculation.
            double desiredThreshHold = 9;
            double excessGaindB = 20;
            double deltaPowerLeveldB = -3;

            double icmtMinFreq_MHz = mDut.MinFrequency_MHz;
            double icmtMaxFreq_MHz = mMaxCalFreq_Hz / 1.0e6;

            //changed from a populated array list to a hashtable with direct indexing.
            Hashtable dacHashtable = UpdateDacHashtable();
            /************** variables and arrays ***************/

            /************** "Set beginning SCPI commands" ***************/
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: H_BYPASS", 0);

            //Initialize LB burst dac to the max before having to determine the level needed
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);
            /************** "Set beginning SCPI commands" ***************/

            /************** get the components and then apply the setting ***************/
            //passes the DUT to the measurement, "ALC: INT_OUT_ABUS" is the latch label, 0 is desired result,
            //measDelay is the variable for delay, period is the variable for period, and 20 is the number of readings to take
            AbusMeas AbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "ALC: INT_OUT_ABUS", 0, measDelay_ms, measPeriod_ms, 20);
            // One sensor measurement object and two DAC setters are shared by all frequencies.
            // Settings changed on them persist from one frequency to the next.
            PowerMeterMeas powerSensorMeasObj = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false, 1);
            // Both DACs accept 0–4095 in steps of 1 on the DUT side. The searches use their own
            // lower ceilings of 3000 and 3500 inside that range.
            DacSetting gainAdjModBiasDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "LBOUT: GAIN_ADJ_MOD_BIAS_DAC", GainAdjModBiasDacInitValue, scpiMinLimit, scpiMaxLimit, scpiDacStep);
            DacSetting alcModOffsetDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "LBOUT: ALC_MOD_DRIVER_BIAS/GAIN_DAC", alcModOffsetDacInitValue, scpiMinLimit, scpiMaxLimit, scpiDacStep);
            /************** get the components and then apply the setting ***************/

            /************** define the constraints for this algorithm ***************/
            //Compare the limits and keep the smallest frequency range for calibration
            mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz * 1.0e6, 3.2e9);
            // The lowest calibrated frequency is the higher of the DUT minimum and the first array
            // entry, so entries below the DUT range are skipped, not rejected.
            mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz * 1.0e6, mFreqIndexArray[0]);
            //Assign values for LB_PMAX ranges
            UpdateLbPmaxArray(mMaxCalFreq_Hz);
            /************** define the constraints for this algorithm ***************/

            //Loop to determine the level needed, starting at count = 0
            for (int frequencyCounter = 0; mFreqIndexArray[frequencyCounter] <= mMaxCalFreq_Hz; frequencyCounter++)
            {
                // Setup a default value
                double dacValue = -999;
                
                // Computed for every frequency, including those skipped below mMinCalFreq_Hz. It
                // sets the flags that make the delta-dB branch below the one taken.
                excessGaindB = UpdateCalConditions(mFreqIndexArray[frequencyCounter] / 1.0e6, deltaPowerLeveldB, "NB");

                // Frequencies outside the range leave their array entries as loaded from the DUT.
                if (mFreqIndexArray[frequencyCounter] >= mMinCalFreq_Hz && mFreqIndexArray[frequencyCounter] <= mMaxCalFreq_Hz)

                {
                    // Lets an operator pause between frequencies.
                    this.PauseService.Check(this);

                    /************** apply the settings from above to the signal gen, alc, and power meter ***************/
                    //this sets the frequency value to the current value at which the signal generator is iterating at
                    ((ISourceAdjustment)mDut).Frequency_MHz = mFreqIndexArray[frequencyCounter] / 1.0e6;

                    ((ISourceAdjustment)mDut).Amplitude_dBm = deltaPowerLeveldB;
                    mPowerSensor.Frequency_MHz = mFreqIndexArray[frequencyCounter] / 1.0e6;


                    ((ISourceAdjustment)mDut).WriteLatch("LBOUT: PRE_LEVEL_REF_DAC", mPrelevelArray[frequencyCounter]);
                    ((ISourceAdjustment)mDut).WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
                    // Starts the ALC mod DAC at 1800. The −30 dBm check in the delta-dB step
                    // raises it from there in steps of 50 if the output is too low.
                    alcModOffsetDacSettingObj.ApplySetting(1800);

                    //default value
                    ((ISourceAdjustment)mDut).WriteLatch("LBOUT: ALC_MOD_OFFSET_DAC", 1500);
                    //Open-Loop ALC
                    mDut.AlcOpen = false;

                    ((ISourceAdjustment)mDut).WriteLatch("ALC: LVL_DAC", initIterationValue);
                    ((ISourceAdjustment)mDut).WriteLatch("ALC: L_DETLVLX25", 1);
                    //apply the initial DAC value setting
                    gainAdjModBiasDacSettingObj.ApplySetting(GainAdjModBiasDacInitValue);

                    /************** apply the settings from above to the signal gen, alc, and power meter ***************/

                    dacValue = Gain_Adj_Mod_Bias_DAC_LevelingIteration(gainAdjModBiasDacSettingObj, AbusMeasObj, desiredThreshHold, GainAdjModBiasDacInitValue, "LBOUT: GAIN_ADJ_MOD_BIAS_DAC", frequencyCounter);
                    ((IInstrument)mDut).OperationComplete();
                    // A fixed 3-second wait after leveling lets the output settle before the loop
                    // switches to the power sensor.
                    System.Threading.Thread.Sleep(3000);
                    // With UpdateCalConditions setting the count flag false, this branch is
                    // skipped and the delta-dB branch runs.
                    if (mDeltaGainDacCount)
                    {
                        if (mPassStatus)
                        {
                            mOutputGainAdjust2Array[frequencyCounter] = UpdateOutputGainAdjustArray(dacValue, frequencyCounter, dacHashtable);

                            mOutputGainAdjust3Array[frequencyCounter] = mOutputGainAdjust2Array[frequencyCounter];

                            if (mWbIqOption)
                            {
                                if ((mFreqIndexArray[frequencyCounter] < mGain6SecondStartFrequency) &&
                                    (mFreqIndexArray[frequencyCounter] > mGain6FirstStopFrequency))
                                {
                                    mOutputGainAdjust6Array[frequencyCounter] = mOutputGainAdjust3Array[frequencyCounter];
                                }
                            }
                        }
                    }
                    //Using DeltaPower to calibrate for Gain at each frequency band
                    else if (mDeltaGainDacdB)
                    {
                        if (mPassStatus) //bypass failed test status
                        {
                            // Sets AlcOpen true for the power-sensor search and waits for the DUT
                            // to finish before measuring.
                            mDut.AlcOpen = true;
                            ((IInstrument)mDut).OperationComplete();
                            double dac2Value = UpdateOutputGainAdjustArrayForDeltaDB(powerSensorMeasObj, gainAdjModBiasDacSettingObj, alcModOffsetDacSettingObj, excessGaindB, dacValue, "LBOUT: GAIN_ADJ_MOD_BIAS_DAC", frequencyCounter);

                            //the RF chain safe gain range has a lower limit of 650
                            double outputGainAdjust2LowerBound = 650;

                            // Values below 650 fail the cal. Because mPassStatus then gates both
                            // searches and this block, every later frequency keeps its loaded
                            // value.
                            if (dac2Value < outputGainAdjust2LowerBound)
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "OUTPUT GAIN ADJUST 2=" + dac2Value + "; The lower limit is" + outputGainAdjust2LowerBound + "The RF chain has more excess gain at " + mFreqIndexArray[frequencyCounter] / 1.0e6 + "MHZ");
                                mPassStatus = false;
                            }
                            else
                            {

                                //Comparing with the value at the previous frequency to catch a smashed frequency
                                if (frequencyCounter > 0 && frequencyCounter < 69   ) {

                                    //if the value is more than 500 above the previous frequency, use the average of the neighbours
                                    if ((dac2Value >= (mOutputGainAdjust2Array[frequencyCounter - 1] + 500)))
                                    {
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "OUTPUT GAIN ADJUST 2=" + dac2Value + "; Short of Gain at" + mFreqIndexArray[frequencyCounter] / 1.0e6 + "MHZ");
                                        mOutputGainAdjust2Array[frequencyCounter] = ((mOutputGainAdjust2Array[frequencyCounter - 1] + mOutputGainAdjust2Array[frequencyCounter + 1]) / 2.0);
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Use Average OUTPUT GAIN ADJUST 2=" + mOutputGainAdjust2Array[frequencyCounter] + "; Since it is short of Gain at" + mFreqIndexArray[frequencyCounter] / 1.0e6 + "MHZ");
                                    }
                                    else
                                        mOutputGainAdjust2Array[frequencyCounter] = dac2Value;
                                }
                                else
                                    mOutputGainAdjust2Array[frequencyCounter] = dac2Value;

                                // Array 3 always takes array 2's final value, including the
                                // averaged one.
                                mOutputGainAdjust3Array[frequencyCounter] = mOutputGainAdjust2Array[frequencyCounter];

                                if (mWbIqOption)
                                {
                                    // Copies into array 6 only strictly between the first stop
                                    // (250 MHz by default) and 1 GHz, which is the band Cal 6 does
                                    // not calibrate.
                                    if ((mFreqIndexArray[frequencyCounter] < mGain6SecondStartFrequency) &&
                                        (mFreqIndexArray[frequencyCounter] > mGain6FirstStopFrequency))
                                    {
                                        mOutputGainAdjust6Array[frequencyCounter] = mOutputGainAdjust3Array[frequencyCounter];
                                        UpdateFrequencyIndexedResult(mOutputGainAdjust6ArrayName, mFreqIndexArray[frequencyCounter] / 1.0e6, mOutputGainAdjust6Array[frequencyCounter]);
                                    }
                                }
                                // Publishes the accepted values per frequency in MHz. Failed or
                                // skipped frequencies are not reported.
                                UpdateFrequencyIndexedResult(mOutputGainAdjust2ArrayName, mFreqIndexArray[frequencyCounter] / 1.0e6, mOutputGainAdjust2Array[frequencyCounter]);
                                UpdateFrequencyIndexedResult(mOutputGainAdjust3ArrayName, mFreqIndexArray[frequencyCounter] / 1.0e6, mOutputGainAdjust3Array[frequencyCounter]);
                            }
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Calibrates OUTPUT GAIN ADJUST 6 in the low band (above 1 MHz up to
        /// mGain6FirstStopFrequency) and the high band (1 GHz to the max frequency). At each
        /// frequency a minimize-offset iteration drives the gain DAC toward a target set from the
        /// maximum spec power, and the target is lowered in 0.5 dB steps until it converges or
        /// drops below the spec.
        /// </summary>
        void DigitalGainAdjustCal6()
        {

            //denoting variables as const int for values that won't change.
            const int initIterationValue = 1400;      //initial value for iteration,same as original c++ code.
            int scpiMaxLimit = 4095;
            int scpiMinLimit = 0;
            int scpiDacStep = 1;

            double amplitudeValue = 22;
            double initialOutputValue = 0;
            //value used for tolerance
            double powerTolerance = 0.1;
            int iterationLimit = 20;
            int tmpIterationSetting, tmpIterationCounter;
            // Because this is true, indices 0–3 of array 6 are overwritten with the four fixed
            // values below on every run, before the loop.
            bool setSUFTToFactoryDefaultForPsgCost = true;

            double[] suftfreqRange = new double[4] { 3150, 2060, 1800, 1670 };//SUFT_FREQ_RANGE
            Hashtable dacHashtable = UpdateDacHashtable();

            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: H_BYPASS", 0);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);

            PowerMeterMeas powerSensorMeasObj = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false, 1);

            DacSetting gainAdjModBiasDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "LBOUT: GAIN_ADJ_MOD_BIAS_DAC", initIterationValue, scpiMinLimit, scpiMaxLimit, scpiDacStep);

            //initialize the AgMFG MinimizeOffsetIteration class.
            MinimizeOffsetIteration GainAdjIterationObj = new MinimizeOffsetIteration("Minimize Offset Iteration - GainAdjust",
            gainAdjModBiasDacSettingObj, powerSensorMeasObj, initIterationValue,
            initialOutputValue, amplitudeValue, powerTolerance, 1.0, iterationLimit);


            //Compare the limits and keep the smallest frequency
            mMaxCalFreq_Hz = Math.Min(mDut.MaxFrequency_MHz * 1.0e6, 3.2e9);
            
            if (setSUFTToFactoryDefaultForPsgCost)
            {
                for (int i = 0; i < suftfreqRange.Length; i++)
                {
                    mOutputGainAdjust6Array[i] = suftfreqRange[i];
                }
            }

            //Loop to determine the level needed, starting at count = 0
            for (int frequencyCounter = 0; mFreqIndexArray[frequencyCounter] <= mMaxCalFreq_Hz; frequencyCounter++)
            {

                // Resets the sensor timing each frequency, because the band branches below
                // lengthen it and the object is shared.
                powerSensorMeasObj.MeasDelay_ms = measDelay_ms;
                powerSensorMeasObj.SettlingTolerance_dB = 0.1;
                powerSensorMeasObj.SettlingDelay_mS = measPeriod_ms;
                powerSensorMeasObj.MeasNumAverages = measNumAvg;

                // With the default fields the high band is 1 GHz–3.2 GHz and the low band is above
                // 1 MHz up to 250 MHz. Other indices are left as Cal 1 or the DUT left them.
                if ((mFreqIndexArray[frequencyCounter] >= mGain6SecondStartFrequency && mFreqIndexArray[frequencyCounter] <= mMaxCalFreq_Hz) ||
                    (mFreqIndexArray[frequencyCounter] <= mGain6FirstStopFrequency && mFreqIndexArray[frequencyCounter] > mGain6FirstStartFrequency))
                {
                    this.PauseService.Check(this);
                    /************** apply the settings from above to the signal gen, alc, and power meter ***************/
                    //this sets the frequency value to the current value at which the signal generator is iterating at
                    ((ISourceAdjustment)mDut).Frequency_MHz = mFreqIndexArray[frequencyCounter] / 1.0e6;
                    ((ISourceAdjustment)mDut).Amplitude_dBm = amplitudeValue;
                    mPowerSensor.Frequency_MHz = mFreqIndexArray[frequencyCounter] / 1.0e6;
                    //max the alc power limiter
                    ((ISourceAdjustment)mDut).WriteLatch("ALC: PWR_LIMIT_DAC", 255);

                    //Open-Loop ALC
                    mDut.AlcOpen = false;
                    bool status = ((IInstrument)mDut).OperationComplete();

                    //set the ALC source to diode
                    ((ISourceAdjustment)mDut).WriteDevice("POW:ALC:SOUR DIOD");

                    //apply the initial DAC value setting
                    GainAdjIterationObj.ApplySetting(initIterationValue);

                    //initialize the DesiredMeas
                    amplitudeValue = mDut.GetMaxSpecPower(mFreqIndexArray[frequencyCounter] / 1.0e6, true);

                    //sets the maximum ouput power based on different ranges of frequency.
                    if (mFreqIndexArray[frequencyCounter] / 1.0e6 < 250)
                    {
                        amplitudeValue = Math.Max(amplitudeValue + 3.5, 17);
                    }
                    else if ((mFreqIndexArray[frequencyCounter] / 1.0e6 <= 3200) && (mFreqIndexArray[frequencyCounter] / 1.0e6 >= 2000))
                    {
                        amplitudeValue = Math.Min(amplitudeValue + 2.5, 25);
                    }
                    else
                    {
                        amplitudeValue = Math.Min(amplitudeValue + 3.5, 25);
                    }


                    GainAdjIterationObj.DesiredMeas = amplitudeValue;

                    //If there is a pass status,continue with the rest of the iteration, if not then bypass it
                    if (mPassStatus)
                    {

                    if (mWbIqOption)
                        {
                            ((ISourceAdjustment)mDut).WriteLatch("ALC: L_HB_PWRLIM_ON", 1);
                            ((ISourceAdjustment)mDut).WriteLatch("ALC: L_LB_PWRLIM_ON", 1);
                        }

                        ((IInstrument)mDut).OperationComplete();


                        //tolerance and measurement timing depend on the frequency range
                        if (mFreqIndexArray[frequencyCounter] == 1.0e9)
                        { GainAdjIterationObj.Tolerance = 0.25; }
                        else if ((mFreqIndexArray[frequencyCounter] < 1.3e9) && (mFreqIndexArray[frequencyCounter] > 1.0e9))
                        {
                            GainAdjIterationObj.Tolerance = 0.1;
                            powerSensorMeasObj.MeasDelay_ms = 10000;
                            powerSensorMeasObj.SettlingDelay_mS = 5000;
                        }
                        else if (mFreqIndexArray[frequencyCounter] < 1.4e9 && mFreqIndexArray[frequencyCounter] >= 1.3e9)
                        {
                            GainAdjIterationObj.Tolerance = 0.25;
                            powerSensorMeasObj.MeasDelay_ms = 1000;
                            powerSensorMeasObj.SettlingDelay_mS = 500;
                        }
                        else if (mFreqIndexArray[frequencyCounter] < 2.0e9 && mFreqIndexArray[frequencyCounter] >= 1.4e9)
                        {
                            GainAdjIterationObj.Tolerance = 0.25;
                            powerSensorMeasObj.MeasDelay_ms = 1000;
                            powerSensorMeasObj.SettlingDelay_mS = 500;
                        }
                        else if (mFreqIndexArray[frequencyCounter] < 3.1e9 && mFreqIndexArray[frequencyCounter] >= 2.0e9)
                        {
                            GainAdjIterationObj.Tolerance = 0.25;
                            powerSensorMeasObj.MeasDelay_ms = 1000;
                            powerSensorMeasObj.SettlingDelay_mS = 500;
                        }
                        else if (mFreqIndexArray[frequencyCounter] <= 3.2e9 && mFreqIndexArray[frequencyCounter] >= 3.1e9)
                        {
                            GainAdjIterationObj.Tolerance = 0.35;
                            powerSensorMeasObj.MeasDelay_ms = 1000;
                            powerSensorMeasObj.SettlingDelay_mS = 500;
                        }
                        else if (mFreqIndexArray[frequencyCounter] <= 3.3e7)
                        {
                            GainAdjIterationObj.Tolerance = 0.35;
                        }
                        else if (mFreqIndexArray[frequencyCounter] > 3.3e7 && mFreqIndexArray[frequencyCounter] <= 4.6e7)
                        {
                            GainAdjIterationObj.Tolerance = 0.35;
                            powerSensorMeasObj.MeasDelay_ms = 2000;
                            powerSensorMeasObj.SettlingDelay_mS = 1000;
                        }
                        else if (mFreqIndexArray[frequencyCounter] > 5.5e7 && mFreqIndexArray[frequencyCounter] <= 2.5e8)
                        {
                            GainAdjIterationObj.Tolerance = 0.35;
                        }
                        else

                            GainAdjIterationObj.Tolerance = 0.25;// the tight limit means long wait...

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Frequency = " + mDut.Frequency_MHz + "; Target Max Pwr = " + GainAdjIterationObj.DesiredMeas);

                        // After a 1 s wait the DAC is set to 1000 and the output is measured. A
                        // reading below −18 dBm means no drive is reaching the output, so this
                        // frequency fails before any iteration.
                        System.Threading.Thread.Sleep(1000);
                        gainAdjModBiasDacSettingObj.ApplySetting(1000); //set this to be the minimum level at each frequency
                        powerSensorMeasObj.MakeMeas();
                        bool ifcontinue = true;
                        if (powerSensorMeasObj.MeasValue < -18)
                        {
                            mPassStatus = false;
                            ifcontinue = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Check the test station Func Gen output = 0.2Vrms??\n And the WideBand I cable needs to be hooked up to WideBand I INPUT\n");
                        }

                        //after everything has gotten set, this loop starts up
                        while (ifcontinue)
                        {

                            //Performs the iteration for gain and max power adjustment
                            ifcontinue = IterationRoutines.minimizeOffset(GainAdjIterationObj, out tmpIterationSetting, out tmpIterationCounter);
                            if (ifcontinue == false)
                            {
                                if (powerSensorMeasObj.MeasValue >= GainAdjIterationObj.DesiredMeas + GainAdjIterationObj.Tolerance)
                                {
                                    ifcontinue = false;
                                    // This sets mPassStatus true and can clear a failure recorded
                                    // at an earlier frequency in this cal.
                                    mPassStatus = true;


                                }
                                else
                                {
                                    double maxAchieveablePower = mDut.GetMaxSpecPower(mFreqIndexArray[frequencyCounter] / 1.0e6, true);
                                    if (GainAdjIterationObj.DesiredMeas < Math.Max(mDut.GetMaxSpecPower(mFreqIndexArray[frequencyCounter] / 1.0e6, true), 8))
                                    {
                                        // ifcontinue is false here, so this records a failure and
                                        // ends the loop.
                                        mPassStatus = ifcontinue;
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Check the test station Func Gen output = 0.2Vrms??\nIf FuncGen is working, Please Call hardware engineer!!\n");
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "The power can't coverge at MaxPwr(CW), MaxPwr(WB) will be out of Spec!");
                                    }
                                    else
                                    {



                                        GainAdjIterationObj.DesiredMeas = GainAdjIterationObj.DesiredMeas - 0.5;

                                        // retry at a lower target power
                                        ifcontinue = true;
                                    }
                                }

                                tmpIterationSetting = 0;
                                tmpIterationCounter = 0;
                            }
                            else
                            {
                                mPassStatus = ifcontinue;
                                ifcontinue = false;
                            }

                        }
                        // Clips the final DAC reading: above 2800 below 3200 MHz becomes 2800,
                        // above 3500 at exactly 3200 MHz becomes 3500, and below 1100 becomes
                        // 1100. For example, a reading of 3000 becomes 2800 at 2 GHz but is stored
                        // as 3000 at 3200 MHz.
                        if (mPassStatus)
                        {
                            if (gainAdjModBiasDacSettingObj.ReadSetting() > 2800 && mFreqIndexArray[frequencyCounter] / 1.0e6 < 3200 ) 
                                mOutputGainAdjust6Array[frequencyCounter] = 2800;
                            else if (gainAdjModBiasDacSettingObj.ReadSetting() > 3500 && mFreqIndexArray[frequencyCounter] / 1.0e6 == 3200)
                                mOutputGainAdjust6Array[frequencyCounter] = 3500;
                            else if (gainAdjModBiasDacSettingObj.ReadSetting() < 1100) // clip it to the lower end
                                mOutputGainAdjust6Array[frequencyCounter] = 1100;
                            else
                                mOutputGainAdjust6Array[frequencyCounter] = gainAdjModBiasDacSettingObj.ReadSetting();

                            UpdateFrequencyIndexedResult(mOutputGainAdjust6ArrayName, mFreqIndexArray[frequencyCounter] / 1.0e6, mOutputGainAdjust6Array[frequencyCounter]);
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Maps the shared pass flag to the framework outcome. It reflects only the flag's last
        /// value.
        /// </summary>
        PrimaryOutcome UpdateStatus()
        {
            if (mPassStatus)
                return PrimaryOutcome.Pass;
            else
                return PrimaryOutcome.Fail;
        }

        /// <summary>
        /// This function sets SCPI perameters only not avialable through Algo functions for a Digital Gain Adjust cal
        /// </summary>
        void InitializeDut(string mode)
        {

            // Call PauseService.Check on a regular basis. This is necessary to
            // allow pausing in the middle of a test.
            this.PauseService.Check(this);

            //this presets the instrument to the mfg scpi preset that sets certain parameters and not
            //others. you must manually set method and user settings
            mDut.PowerOnPreset();

            ((ISourceAdjustment)mDut).Frequency_MHz = 100.0;

            // The H18 down-converter is turned off only when that option is present.
            if (((ISourceAdjustment)mDut).OptionPresent("H18"))
            {
                mDut.H18DownConvOn = false;
            }

            // Sets AlcOpen true and turns RF on after the preset, before the latches below set the
            // output chain to its starting state.
            mDut.AlcOpen = true;
            ((ISourceAdjustment)mDut).RFState = true;

            // Only the exact mode "IQ" turns digital modulation on. Any other string leaves
            // modulation as the preset left it.
            if (mode == "IQ")
            {
                mDut.DigModState = true;
                mDut.DigModSource = DigModSourceEnum.BBIQMonoTone;
            }

            ((ISourceAdjustment)mDut).WriteLatch("LBF: STEP_ATTEN", 5.0); //set the step attenuator to 5

            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: ALC_BURST_MOD_EN", 1);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: ALC_MOD_GAIN_ADJ_EN", 0);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: H_BYPASS", 0);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: GAIN_ADJ_MOD_OFFSET_DAC", 3500);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: BURST_MOD_OFFSET_DAC", 0);
            ((ISourceAdjustment)mDut).WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);


            // Wideband units also get both power-limit enables and a 30 dBm power limit, written
            // between the two POW:LIM:ADJ commands.
            if (mWbIqOption)
            {
                ((ISourceAdjustment)mDut).WriteLatch("ALC: L_HB_PWRLIM_ON", 1);
                ((ISourceAdjustment)mDut).WriteLatch("ALC: L_LB_PWRLIM_ON", 1);
                ((ISourceAdjustment)mDut).WriteDevice("POW:LIM:ADJ 1");
                //power limit scpi only works when cal mode is on
                ((ISourceAdjustment)mDut).WriteDevice("POW:LIM:MAX 30");
                ((ISourceAdjustment)mDut).WriteDevice("POW:LIM:ADJ 0");
            }

            //if something was last left in an error, clear the error queue
            ((IInstrument)mDut).OperationComplete();
            ((IInstrument)mDut).ClearErrorQueue();
        }


        /// <summary>
        /// This function reverts the instrument back to normal operation following the calibration
        /// </summary>
        protected override void UserCleanup()
        {
            //Restore factory defaults.
            //:CAL:IQ:DEF
            ((ISourceAdjustment)mDut).WriteDevice(":CAL:IQ:DEF");
            ((IInstrument)mDut).OperationComplete();
            //:CAL:WBIQ:DEF
            if (mWbIqOption)
            {
                ((ISourceAdjustment)mDut).WriteDevice(":CAL:WBIQ:DEF");
                ((IInstrument)mDut).OperationComplete();

                // The function generator is reset only under the same option that caused it to be
                // acquired.
                mModSource.Reset();
                mModSource.OperationComplete();
            }

            //tell the base class to cleanup
            base.UserCleanup();
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Builds the file name by plain concatenation, so calArrayDir must end with a separator.
        /// For example, "arrays/" and "LB PMAX" give "arrays/LB PMAX.csv".
        /// </summary>
        private void downloadCsvCalArrayToDut(string calArrayName, string calArrayDir)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Downloading " + calArrayName + " Array to DUT.");
            string fileName = calArrayDir + calArrayName + ".csv";
            PsgUtilities.DownloadDefaultArray(mDut, fileName, calArrayName);

        }

        /// <summary>
        /// Reads the named array from the DUT and writes it to a csv file whose name is built the
        /// same way as in downloadCsvCalArrayToDut.
        /// </summary>
        private void writeCalArrayToCsv(string calArrayName, string calArrayDir)
        {
            List<double> calArray = new List<double>();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Writing " + calArrayName + " Array to csv file.");
            string fileName = calArrayDir + calArrayName + ".csv";
            calArray = ((ISourceAdjustment)mDut).GetCalArray(calArrayName);
            PsgUtilities.WriteCalArrayToFile(mDut, fileName, calArray);
        }

        /// <summary>
        /// Appends one "index,content" line, creating the file if it does not exist, and closes
        /// both the writer and the stream.
        /// </summary>
        private void localWriteToFile(string toDirectory, string toFileName, string index, string savedContent)
        {
            //defines the location of the output file                   
            string outputFile = toDirectory + toFileName;

            FileStream fs = new FileStream(outputFile, FileMode.Append, FileAccess.Write);
            StreamWriter m_streamWriter = new StreamWriter(fs);
            string writeToFile = index + "," + savedContent + "\n";
            m_streamWriter.Write(writeToFile);

            m_streamWriter.Close();
            fs.Close();
        }

        #endregion

        #region Graph Methods
        /// <summary>
        /// Chooses the curve style from the array name. "3" is checked first, so "OUTPUT GAIN
        /// ADJUST 3" gives yellow solid, "OUTPUT GAIN ADJUST 6" gives green dash, and any other
        /// name gives red dotted. string.Format treats the name as a format string, so braces in it
        /// would be read as format items.
        /// </summary>
        private IXYCurveProperties CreateCurve(string arrayName, IXYGraphProperties graph)
        {
            IXYCurveProperties curve = GraphingService.GetCurveProperties();

            // Specify the color
            if (arrayName.Contains("3"))
            {
                curve.Color = System.Drawing.Color.Yellow;
                curve.LineType = LineType.Solid;
            }
            else if (arrayName.Contains("6"))
            {
                curve.Color = System.Drawing.Color.Green;
                curve.LineType = LineType.Dash;
            }
            else
            {
                curve.Color = System.Drawing.Color.Red;
                curve.LineType = LineType.Dot;
            }

            // Set the label
            curve.Label = string.Format(arrayName);

            // Plot the curve
            GraphingService.PlotCurveOnGraph(graph, curve);

            // Return curve properties as reference for modifying points and other properties
            return curve;
        }

        /// <summary>
        /// Turns off automatic colours and symbols so the styles set in CreateCurve take effect.
        /// The x-axis limits come straight from the caller.
        /// </summary>
        private IXYGraphProperties CreateGraph(double xMin, double xMax, string graphTitle, string xLabel, string yLabel)
        {
            // Creates the graph
            IXYGraphProperties graph = GraphingService.GetGraphProperties();

            // Sets the graph title
            graph.Title = graphTitle;

            // Sets the plot window name
            graph.Name = graph.Title;

            // Sets the y axis label
            graph.YAxisLabel = yLabel;

            // Sets the x axis label
            graph.XAxisLabel = xLabel;

            // Sets the lower limit of the x axis
            graph.XAxisMin = xMin;

            // Sets the upper limit of the x axis
            graph.XAxisMax = xMax;

            // Specify that the color for each curve should be set manually
            graph.CurveColorAutoMode = false;

            // Specify that the symbol type for each curve should be set manually
            graph.SymbolTypeAutoMode = false;

            // Returns graph properties
            return graph;
        }
        #endregion

        /// <summary>
        /// Band edges in Hz. Cal 6 calibrates up to the first stop and from the second start
        /// upward, and Cal 1 fills array 6 strictly between them. Option 544 moves the first stop
        /// to 1 GHz.
        /// </summary>
        private double mGain6SecondStartFrequency = 1.0e9;
        private double mGain6FirstStopFrequency = 250.0e6;
        /// <summary>
        /// Exclusive lower edge of Cal 6's low band, so an entry at exactly 1 MHz is skipped.
        /// </summary>
        private double mGain6FirstStartFrequency = 1.0e6;

        /// <summary>
        /// Stay at −999 until a cal sets them. Cal 1 sets both limits, and Cal 6 sets only the
        /// maximum.
        /// </summary>
        private double mMaxCalFreq_Hz = -999;
        private double mMinCalFreq_Hz = -999;

        /// <summary>
        /// Written only by the leveling search, and subtracted from the target power by the
        /// delta-dB search at the same frequency.
        /// </summary>
        private double mLbfStepAtten = 0.0;
        /// <summary>
        /// Starts true. Any search or range failure sets it false, which makes the later searches
        /// bypass, and Cal 6 can set it back to true.
        /// </summary>
        private bool mPassStatus = true;
        private bool mDeltaGainDacCount = false;
        /// <summary>
        /// Chooses between the table-offset path and the delta-dB path in Cal 1.
        /// UpdateCalConditions sets these to false and true on each frequency.
        /// </summary>
        private bool mDeltaGainDacdB = true;
        /// <summary>
        /// The least margin in dB that the delta-dB target keeps above the measured power.
        /// </summary>
        private double mMinimumDeltaPowerLeveldB = 8;
    }
}
