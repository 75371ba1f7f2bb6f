using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Exceptions;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Impl;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Calibration for the LFOUT path of sources with option HL1. It measures output flatness with
    /// the LF_PAD power sensor and writes the errors into the named cal arrays.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(290, "Power Flatness Analog LFOUT H1L Cal")]
    public class PowerFlatnessAnalogLfoutHL1 : PsgAdjustmentBase
    {
        /// <summary>
        /// Defines a new test class that performs the Power Flatness Analog LFOUT H1L Calibration
        /// <param name="container">
        /// IContainer needed by TMACalibrationBase.
        /// </param>
        /// <remarks>This algorithm never needs to be manually invoked; the CalTest framework
        /// will discover it and will automatically generate an instance of the class
        /// at runtime when needed.</remarks>
        /// </summary>
        public PowerFlatnessAnalogLfoutHL1(IContainer container) : base(container) { }
        public PowerFlatnessAnalogLfoutHL1() { }

        // name of the test, we need to pass this to a number of utilities in order to create the graphs of our data, set the limits etc.
        private string mTestName = "Power Flatness Analog LFOUT HL1 Cal";

        /// <summary>
        /// Return the Power Sensor we will be using for the calibration.
        /// </summary>
        private IPowerSensor PowerSensor
        {
            // Looks up the sensor on first use, so callers get the same instance every time.
            get
            {
                GetPowerSensor();
                return mPowerSensor;
            }
        }

        [Resource(ResourceKind.PowerSensor, "LF_PAD", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.LowBand")]
        IPowerSensor mLFSensor;
        IPowerSensor mPowerSensor;
        private void GetPowerSensor()
        {
            if (mPowerSensor == null)
            {
                AdjustmentBandEnum unusedVal = AdjustmentBand; // this just primes the pump. It's supposed to look at the submodule config for you, but acts broken. If you look at it early on it starts to work.

                mLFSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor), true);
               
                mPowerSensor = mLFSensor;
            }
        }

        List<double> mFreqIndexArray; // who will hold our frequency array stuff for our interpolation later on

        private List<double> FreqIndexArray
        {
            get
            {
                // Read from the DUT once and then cached. The indexes used in
                // PerformFlatnessAdjustment point into this list.
                if (mFreqIndexArray == null)
                    mFreqIndexArray = GetCalArrayForRead("ANALOG LF AS RF FREQ");

                return mFreqIndexArray;
            }
        }

            

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // check to ensure this source has Option HL1 installed
            if (!mDut.OptionPresent("HL1"))
            {
                // UserAssemble stops before any setup or measurement when HL1 is missing.
                throw new Exception("This DUT should not RUN this Calibration " + mTestName);
            }

            // we need to set up the power sensor module.
            GetPowerSensor();

        }

        protected override void UserSetup()
        {
            // do any per-test pre-calibration setup here
            base.UserSetup();
            PowerSensor.Reset();
            PowerSensor.OperationComplete();
            PowerSensor.TriggerMode = "WithDelay";
            mDut.PowerOnPreset();
            mDut.WriteDevice(":OUTP:MOD OFF");  // turn off all modulation
            mDut.WriteDevice(":OUTPUT:SOURCE:LFOUT ON");  // turn our LFO signal path on
            // LFOUT gives no output unless the RF state is also on.
            mDut.RFState = true;  // you need to turn the RF signal path on as well.

        }

        public override PrimaryOutcome UserRun(Object[] vars)
        {
            bool ready = true;
            
            int mNumProgSteps = 1000;

            List<object[]> mArraysToRun = new List<object[]>();
            double freq_Max, freq_min;
            if (vars == null)  // we are running from UEUT
            {
                AdjustmentBandEnum unusedVal = AdjustmentBand;
                // freq_min is the lower of the DUT minimum and 9 kHz, and freq_Max is the lower of
                // the DUT maximum and 1 MHz, both in Hz. For a DUT starting at 0.1 MHz this gives
                // 9000 Hz to 1e6 Hz.
                freq_min = Math.Min(mDut.MinFrequency_MHz, 0.009) * 1e6;   //these two lines need to be where I can look at dut and SubmoduleAdjustmentBandRequirement
                freq_Max = Math.Min(mDut.MaxFrequency_MHz, 1) * 1e6;
                // The fields are array name, attenuation in dB, start frequency in Hz and stop
                // frequency in Hz.
                mArraysToRun.Add(new object[] { "ANALOG LF AS RF GAIN HIGH", 0, freq_min, freq_Max });
                mArraysToRun.Add(new object[] { "ANALOG LF AS RF GAIN LOW", 0, freq_min, freq_Max }); 
                
            }
            else
            {
                mArraysToRun.Add(vars);  // we were called from another module, vars will be an Object array (not a list) with type string, freq1, freq2. 
            }  

            SetProgressBarTotalSteps(mNumProgSteps);  // steps for updating the progress bar

            if (ready)
            {
                // loop through the pairs of ALC arrays
                foreach (object[] dataPt in mArraysToRun)
                {
                    PauseService.Check(this);
                    string mArrayName;
                    List<string> mArrayStr = MfgUtils.MiscUtils.DataPtString(dataPt);
                    if (mArrayStr.Count <= 0)
                        throw new Exception("Invalid driving data for " + mTestName);
                    else
                        mArrayName = mArrayStr[0];  // pull this string out and make it our mArrayName.

                     
                    List<double> mArrayDbl = MfgUtils.MiscUtils.DataPtValue(dataPt);
                    // There must be exactly three numbers, in the order attenuation, start
                    // frequency and stop frequency. Any other count throws before the hardware is
                    // touched.
                    if (mArrayDbl.Count != 3)  // should include val, freq1, freq2. We will store these in Arrays 0 - 3
                        throw new Exception("Invalid driving data for " + mTestName);
                    
                    
                    
                    mArrayName = mArrayName.ToUpper();

                    
                    // start flattn the LFOUT Path Error array
                    ready &= PerformFlatnessAdjustment(mArrayName, mArrayDbl[0], mArrayDbl[1], mArrayDbl[2], mNumProgSteps / mArraysToRun.Count);
                }
            }
            UpdateStatus(ready);
            
            return Status;

        }
        protected bool PerformFlatnessAdjustment(string arrayName, double atten_dB, double startFrequency, double stopFrequency, double numProgressSteps)
        {
            bool result = true;

            //Variables that our local functions need in order to know how well the test is performing
            bool second_try = false;

            //get the current array because we'll be adjusting it
            List<double> array = GetCalArrayForReadWrite(arrayName);

            // HIGH gain arrays are measured at +10 dBm and every other array at -10 dBm.
            double pwrLevel = -10; //where we'll do our measurements.
            if (arrayName.Contains("HIGH"))
            {
                pwrLevel = 10;
            }
            double mTempFreq;

            double setlevel, error;
            double maxPositiveError = 10;
            double maxNegativeError = -10;
            double worstcase = 0;
            
            int fineadj_span = -1;
            
            int mNoMeasDelay_ms = 100;  // how long to wait between meas calls
            int mWithMeasDelay_ms = 50;

            PowerMeterMeas pmeter = new PowerMeterMeas(PowerSensor, "Output Power Meas", 0, false, 1);
            pmeter.MeasDelay_ms = mNoMeasDelay_ms;
            pmeter.SettlingDelay_mS = mWithMeasDelay_ms;


            IXYGraphProperties graph;
            IXYCurveProperties curve;
            CreateGraph(arrayName, startFrequency / 1e6, stopFrequency / 1e6, out graph, out curve);

            mDut.AttenLevel_dB = atten_dB;

// these next two lines operate on indexes, the index is created during the LF_PAD Cal
            int stopIndex = MfgUtils.MiscUtils.findIndexLowerBound(FreqIndexArray, stopFrequency) + 1;
            int startIndex = MfgUtils.MiscUtils.findIndexLowerBound(FreqIndexArray, startFrequency);
            
            // Corrections in the span are zeroed and written to the DUT before measuring. This way
            // the first pass sees the uncorrected path.
            MfgUtils.MiscUtils.DefaultList(ref array, 0, startIndex, stopIndex);
            mDut.WriteCalArray(arrayName, array);
            
            fineadj_span = stopIndex - startIndex + 1;
            // Progress advances once every mNumAdjustments indexes. For example, 500 steps over a
            // span of 51 points gives 9.8, which rounds to 10.
            int mNumAdjustments = Convert.ToInt16((numProgressSteps / fineadj_span));

            mDut.Amplitude_dBm = pwrLevel;
            mDut.OperationComplete();

            // Runs at most twice. The second pass happens only when the first one set second_try.
            while (true)
            {
                PauseService.Check(this);

                for (int i = startIndex; i <= stopIndex; i++)
                {
                    mTempFreq = FreqIndexArray[i];

                    if (mTempFreq >= startFrequency && mTempFreq <= stopFrequency)
                    {
                        PowerSensor.Frequency_MHz = mTempFreq / 1e6;  
                        mDut.Frequency_MHz = mTempFreq / 1e6;

                        // This is the deviation of the measured power from the requested level. A
                        // reading of -9.5 dBm at a -10 dBm setting gives 0.5.
                        setlevel = pmeter.MakeMeas() - pwrLevel;                             
                        // The correction already in the array, minus the deviation, gives the new
                        // correction. If array[i] is 0 and the deviation is 0.5, the new value is
                        // -0.5.
                        error = array[i] - setlevel;
                        
                        // Once any point falls outside ±10 dB, the result stays false for the rest
                        // of the run.
                        result = result && MfgUtils.MiscUtils.CheckLimits(error, maxNegativeError, maxPositiveError);
                        UpdateFrequencyIndexedResult(arrayName, mTempFreq / 1e6, error, "dB", maxPositiveError, maxNegativeError);
                        GraphingService.AddPointToCurve(graph, curve, mTempFreq / 1e6, error, MfgUtils.MiscUtils.CheckLimits(error, maxNegativeError, maxPositiveError));

                        // update each string'th point in the power array

                        // correct the present flatness state by the new corrections = To get the updated flatness array
                        array[i] = error;



                        if (ReturnImmediatelyUponFailure && (result == false))
                        {
                            // Pushes i past stopIndex so the for loop ends. The while loop then
                            // exits too, because result is false.
                            i = stopIndex + 1; // force it to complete
                        }

                        // worstcase keeps the signed deviation with the largest magnitude, not the
                        // error.
                        if (Math.Abs(setlevel) > Math.Abs(worstcase))
                            worstcase = setlevel;

                        if (i % mNumAdjustments == 0)
                            IncrementProgress();
                    }
                }

                // A single fine pass runs only when every point has passed so far and some
                // deviation exceeds 6 dB. Writing the array first means the next measurement
                // already includes the first corrections, so the second pass refines them.
                if (!second_try && Math.Abs(worstcase) > 6 && result)
                {
                    second_try = true;
                    mDut.WriteCalArray(arrayName, array);  // update the array so we can do another run through, th eerror will be pulled from the source again and we can fine tune our updates.
                    // The fine pass is plotted as its own curve on the same graph.
                    curve = CreateCurve(string.Format("{0} Fine Adjust", arrayName));
                    GraphingService.PlotCurveOnGraph(graph, curve);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("Worst case error {0} was {1} dB.  Performing Fine Flatness...", arrayName, worstcase));
                }
                else
                {
                    second_try = false;
                    break;
                }

            }

            // The modified array and the pass or fail result are handed over together when the
            // array is committed.
            CommitModifiedArrayToDut(result, arrayName);

            return result;
        }
        protected override void UserCleanup()
        {
            // Leaves the sensor and the DUT in their reset and preset states whatever the outcome.
            PowerSensor.Reset();
            PowerSensor.OperationComplete();
            mDut.PowerOnPreset();
            base.UserCleanup();
        }

        private void CreateGraph(string arrayName, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = CreateCurve(arrayName);
            graph.Title = "Correction Factors for " + arrayName;
            graph.Name = graph.Title;
            graph.YAxisLabel = "Error (dB)";
            graph.XAxisLabel = "Frequency (MHz)";
            // The X axis uses the requested range in MHz, so off-grid points near the edges may
            // fall outside the plot.
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
        private IXYCurveProperties CreateCurve(string curveName)
        {
            IXYCurveProperties curve;
            curve = GraphingService.GetCurveProperties();
            curve.Color = System.Drawing.Color.Green;
            // Points reported outside limits by AddPointToCurve are drawn red and the others
            // green.
            curve.YDataLimitViolationColor = System.Drawing.Color.Red;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.Circle;
            return curve;
        }


    }
}
