/*
 * Measures a 1/f figure for the source under test at a list of RF frequencies and spreads the
 * results over the source's frequency-indexed table. Setup presets the source and spectrum
 * analyzer and starts QPSK custom IQ modulation. UserRun then walks driving vectors: each "1/F
 * Cal" vector compares adjacent-channel ratios at two symbol rates and keeps the result in two
 * parallel lists. A later "Store 1/F" vector interpolates those lists onto every index entry, so
 * it depends on earlier cal steps in the same instance. Every helper moves the analyzer's markers,
 * span and averaging, so their call order matters.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// 1/f Cal
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(560, "1/f Cal",
     OperationTypeEnum.Singular, OperationRecoverTypeEnum.RepeatAllOperations)]
    public class OneOverEffCal : PsgAdjustmentBase
    {
        // Test name indicating this condition
        private const string mTestName = "1/f Corner Cal";

        // Table name and indexing array
        private string mCalArrayName;
        /// <summary>
        /// Names the table whose entries, as frequencies in Hz, drive the per-entry loop in
        /// StoreTargetIQ.
        /// </summary>
        private const string mIndexArrayName = "IQ PWR TGT INDEX";

        // Parameters used for the test
        private const double mSymbolRate_Hz = 1.0e6;
        /// <summary>
        /// Reapplied after every modulation change, because TurnOnCustomIQMod sets it after turning
        /// the modulation on.
        /// </summary>
        private const double mFilterAlpha = 0.5;
        /// <summary>
        /// Applied as the source's IQ attenuation before each pair of symbol-rate measurements.
        /// </summary>
        private const double mNoiseAttenuation = 40.0;
        private const double mSetFreq_MHz = 1000.0;
        

        // Variables needed from drivers
        private List<double> mCalArray = null;
        /// <summary>
        /// Filled from the source in StoreTargetIQ and walked in parallel with mCalArray, so both
        /// are expected to have the same length.
        /// </summary>
        private List<double> mFreqIndexArray = null;

        [ResourceAttribute(ResourceKind.DeviceDriver, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer = null;
        [ResourceAttribute(ResourceKind.DeviceDriver, "DigModAnalyzer", true)]
        private IDigitalModulationAnalyzer mDigitalAnalyzer = null;

        private bool mPassStatus;

        /// <summary>
        /// Parallel to OneOverEffCalFrequency: entry k holds the result measured at frequency k.
        /// Nothing in this class clears either list, so they grow with each cal step, and
        /// interpolation expects them in ascending frequency order.
        /// </summary>
        private List<double> OneOverEffMeasured = new List<double>();
        private List<double> OneOverEffCalFrequency = new List<double>();
        /// <summary>
        /// Order matters: PerformOneOverEffCal treats entry 0 as the reference rate and entry 1 as
        /// the comparison rate, and reads exactly two results.
        /// </summary>
        private List<double> SymbolRates = new List<double> { mSymbolRate_Hz, 10e3 };
        
        /// <summary>
        /// Initializes a new instance of the <see cref="OneOverEffCal"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        public OneOverEffCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public OneOverEffCal()
            : base()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Resolves both analyzer drivers by the same names their fields are tagged with.
            mSpectrumAnalyzer =
                (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);

            mDigitalAnalyzer =
                (IDigitalModulationAnalyzer)SubmoduleService.GetSubmodule(this, "DigModAnalyzer", typeof(IDigitalModulationAnalyzer), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            // Leaves the source at 1000 MHz with 1 Msym/s modulation and the analyzer swept once,
            // as the state the cal steps start from.
            InitializeDutAndEte();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }


        private void InitializeDutAndEte()
        {
            // The carrier may read up to this many dB below the ALC level before the check below
            // is met.
            int allowableDelta_dB = 5;

            mDut.PowerOnPreset();
            mDut.ClearErrorQueue();
            mDut.Frequency_MHz = mSetFreq_MHz;
            mDut.SetVernier(VernierLevelEnum.On);
            mDut.AttenHoldState = true;
            mDut.RFState = true;

            //setup spectrum analyzer
            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.SweepContinuousState = false;
            mSpectrumAnalyzer.Frequency_MHz = mSetFreq_MHz;
            // Puts the reference level at the source's ALC level so the unmodulated carrier sits
            // near the top of the screen.
            mSpectrumAnalyzer.ReferenceLevel_dBm = mDut.AlcLevel_dBm;
            // Five times the 1 Msym/s symbol rate, the same span PerformOneOverEffCal later
            // derives for that rate.
            mSpectrumAnalyzer.FrequencySpan_MHz = 5;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToCenter();

            // check the signal before proceeding
            double ch0FreqPower_dBm = mSpectrumAnalyzer.MarkerRead();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SPECIALDETAILED,
                "Carrier amplitude measured " + ch0FreqPower_dBm + " dBm.");
            if (ch0FreqPower_dBm < mDut.AlcLevel_dBm - allowableDelta_dB)
            {
            }

            // Modulation is turned on only after the carrier was read, so the reading above is of
            // the unmodulated CW signal.
            TurnOnCustomIQMod(mSymbolRate_Hz);

            mDut.IQAttenState = IQAttenEnum.Normal;
            mDut.SetVernier(VernierLevelEnum.On);
            mSpectrumAnalyzer.TakeSweep();

        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool stepStatus = true;

            // check for null driving array passed from the sequence.  if it is null,  we are running standalone
            List<object[]> drivingVectors = new List<object[]>();

            // A sequence hands in one driving vector per call; with no vector the run uses the
            // built-in list below.
            if (vars != null)
            {
                drivingVectors.Add(vars);
            }
            else
            {
                drivingVectors.Add(new object[] { "1/F Cal", 200 });
                // Pairs such as 3200 and 3200.000000001 put two cal points almost on one
                // frequency, so values interpolated across them change almost as a step. The
                // built-in list has no "Store 1/F" vector.
                drivingVectors.Add(new object[] { "1/F Cal", 250.000000001 });
                drivingVectors.Add(new object[] { "1/F Cal", 1000 });
                drivingVectors.Add(new object[] { "1/F Cal", 2000 });
                drivingVectors.Add(new object[] { "1/F Cal", 3200 });
                drivingVectors.Add(new object[] { "1/F Cal", 3200.000000001 });
                drivingVectors.Add(new object[] { "1/F Cal", 5000 });
                drivingVectors.Add(new object[] { "1/F Cal", 10000 });
                drivingVectors.Add(new object[] { "1/F Cal", 15000 });
                drivingVectors.Add(new object[] { "1/F Cal", 20000 });
            }

            // One progress step per vector; each step method calls IncrementProgress once.
            SetProgressBarTotalSteps(drivingVectors.Count);

            foreach (object[] taskParams in drivingVectors)
            {
                PauseService.Check(this);

                string testName = Convert.ToString(taskParams[0]);

                // Case-insensitive match on the vector name; any other name throws and ends the
                // run.
                switch (testName.ToUpper())
                {
                    case "1/F CAL":
                        double RF_frequency = Convert.ToDouble(taskParams[1]);
                        // Only this branch sets mCalArrayName, so a "Store 1/F" vector needs a cal
                        // vector earlier in the same instance.
                        mCalArrayName = "IQ PWR 1_F CORNER";
                        stepStatus = PerformOneOverEffCal(RF_frequency);
                        break;

                    case "STORE 1/F":
                        stepStatus = StoreTargetIQ();
                        break;

                    default:
                        throw new Exception("Invalid driving data for 1/f Corner Cal");
                }

                // Stops at the first step that reports failure, so the status passed to
                // UpdateStatus belongs to that step.
                if (!stepStatus)
                {
                    break;
                }
            }

            UpdateStatus(stepStatus);
            return Status;
        }

        private void TurnOnCustomIQMod(double symbolRate_Hz)
        {
            int singleSweepTimeOut_Sec = 10;

            // save the old PSG timeout and increase to allow enough time for the
            // modulation to load
            int dutTimeOut = mDut.TimeOut_ms;
            // Modulation loading can outlast the source's normal timeout, so it is raised to 10 s
            // and restored after the wait below.
            mDut.TimeOut_ms = singleSweepTimeOut_Sec * 1000;

            // set the source to real-time custom IQ modulation

            mDut.TurnOnRealTimeCustomIQMod(CustomIQModDataSequenceEnum.PN9, CustomIQModFilterTypeEnum.Nyquist,
                CustomIQModulationType.QPSK, symbolRate_Hz);
            
            mDut.OperationComplete();

            // restore the old PSG timeout
            mDut.TimeOut_ms = dutTimeOut;

            // reapply the custom filter alpha
            mDut.CustomIQModFilterAlpha = mFilterAlpha;
            // Filter settings are applied after the modulation is on, followed by a second
            // completion wait.
            mDut.CustomIQModFilterEvmOptimize = false;
            mDut.OperationComplete();
        }

        private bool PerformOneOverEffCal(double CalFreqMHz)
        {
            bool stepStatus = true;
            int resRounding = 2;
            List<double> acprValues = new List<double>();
            // Frequencies here are in MHz; the helpers below take Hz, obtained by multiplying by
            // mSymbolRate_Hz (1e6), which also serves as the MHz-to-Hz factor.
            mDut.Frequency_MHz = mSpectrumAnalyzer.Frequency_MHz = CalFreqMHz;
            mDut.IQAtten = mNoiseAttenuation;
            mDut.OperationComplete();

            foreach (double symbolRate in SymbolRates)
            {
                PauseService.Check(this);
                TurnOnCustomIQMod(symbolRate);

                // Span scales with the rate: 1 Msym/s gives 5 MHz and 10 ksym/s gives 0.05 MHz.
                // Either way the span still holds the adjacent band, which ends 1.75 symbol rates
                // from the carrier.
                mSpectrumAnalyzer.FrequencySpan_MHz = 5.0 * symbolRate / mSymbolRate_Hz;
                
                // Read after the span change, since the bandwidth the analyzer picks can follow
                // the span.
                double resBw = mSpectrumAnalyzer.ResolutionBandwidth_MHz;

                mSpectrumAnalyzer.ReferenceLevel_dBm = 0;
                mSpectrumAnalyzer.MarkerFunction = "Off";
                mSpectrumAnalyzer.NumAverages = 1;
                mSpectrumAnalyzer.TakeSweep();
                mSpectrumAnalyzer.MarkerToPeak();
                // A single unaveraged sweep finds the peak, and the reference level is set 5 dB
                // above it before the averaged ACPR sweep.
                mSpectrumAnalyzer.ReferenceLevel_dBm = mSpectrumAnalyzer.MarkerRead() + 5;

                // MeasureAcpr returns adjacent-minus-carrier power in dB, rounded to two decimals.
                double noise = Math.Round(MeasureAcpr(CalFreqMHz * mSymbolRate_Hz, symbolRate),resRounding);
                double feedThru = RfFeedthroughCheck(CalFreqMHz * mSymbolRate_Hz, symbolRate);
                if (feedThru > 10)
                {
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SPECIALDETAILED, "Noise dBc = " + noise);

                double signal = 0;

                // Subtracts 10·log10 of the resolution bandwidth in Hz, scaling the ratio to a 1
                // Hz bandwidth. For example, a 0.01 MHz bandwidth gives 10·log10(1e4) = 40 dB.
                double ACPR_dBm = noise - (10 * Math.Log10(resBw * mSymbolRate_Hz));
                if (symbolRate == mSymbolRate_Hz)
                {
                    signal = ACPR_dBm;
                   
                }
                acprValues.Add(Math.Round(ACPR_dBm, resRounding));

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, "Symbol Rate = " + symbolRate);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, "Nosie sideband = " + ACPR_dBm);
            }

            // acprValues[0] is the 1 Msym/s result and acprValues[1] the 10 ksym/s result, each
            // converted from dB to a linear ratio.
            double ACPR1 = Math.Pow(10, acprValues[0] / 10);
            double ACPR2 = Math.Pow(10, acprValues[1] / 10);
            double deltaACPR = ACPR2 - ACPR1;
            // Relative rise of the slow-rate noise, in hundredths of a percent. For example, -140
            // and -137 dB give 1.0e-14 and about 2.0e-14, so the result is about 9953. A fall or a
            // rise under 10 % is clamped up to 1000 on the next line.
            double OneOverEffPercent = ((deltaACPR / ACPR1) * 10000);
            OneOverEffPercent = Math.Max(OneOverEffPercent, 1000);
            
            OneOverEffMeasured.Add(OneOverEffPercent);
            OneOverEffCalFrequency.Add(CalFreqMHz);

            // Writes the result into the cal table entry for this frequency, tagged with the unit
            // "sps".
            UpdateFrequencyIndexedResult(mCalArrayName, CalFreqMHz, OneOverEffPercent, "sps");

            TestCondition = new Common.CommonTypes.ConditionResult("1/F Cal;" + CalFreqMHz,
                OneOverEffPercent / 1000, 0.999, 1000, false);

            IncrementProgress();
            return stepStatus;
        }

        private bool StoreTargetIQ()
        {
            bool stepStatus = true;

            mFreqIndexArray = mDut.GetCalArray(mIndexArrayName);
            // Uses the table name set by the latest cal vector; the returned list is edited in
            // place entry by entry.
            mCalArray = GetCalArrayForReadWrite(mCalArrayName);
            int nyquistRate;
            double indexFreq_Hz;
            int lbFreqIndex, ubFreqIndex;
            double RFSymbolBoundary;

            for(int x = 0; x<mFreqIndexArray.Count;x++)
            {
                indexFreq_Hz = mFreqIndexArray[x];
                // A divisor for the index frequency: 1 up to 20 GHz, 3 up to 28.5 GHz and 5 above.
                if (indexFreq_Hz <= 20e9)
                    nyquistRate = 1;
                else if (indexFreq_Hz <= 28.5e9)
                    nyquistRate = 3;
                else
                    nyquistRate = 5;

                // Entries at or below 250 MHz take the first measured result; entries above the
                // source's maximum frequency (MHz × 1e6 = Hz) get 0.
                if (indexFreq_Hz <= 2.5e8)
                    mCalArray[x] = OneOverEffMeasured[0];
                else if (indexFreq_Hz > mDut.MaxFrequency_MHz * mSymbolRate_Hz)
                    mCalArray[x] = 0;
                else
                {
                    // Converts the entry to MHz divided by the divisor and finds the cal point
                    // below it. It needs at least two cal points, because the lower index is
                    // pulled back by one when it lands on the last point.
                    lbFreqIndex = MiscUtils.findIndexLowerBound(OneOverEffCalFrequency, mFreqIndexArray[x] / (nyquistRate * mSymbolRate_Hz));
                    if (lbFreqIndex == (OneOverEffCalFrequency.Count - 1)) --lbFreqIndex;
                    ubFreqIndex = lbFreqIndex + 1;

                    // First maps the frequency to a fractional position between the two cal point
                    // indexes. For example, with 1000 and 2000 MHz at indexes 2 and 3, 1500 MHz
                    // gives 2.5.
                    RFSymbolBoundary = MiscUtils.linearInterpolate(mFreqIndexArray[x] / (nyquistRate * mSymbolRate_Hz), OneOverEffCalFrequency[lbFreqIndex], (double)lbFreqIndex,
                                 OneOverEffCalFrequency[ubFreqIndex], (double)ubFreqIndex);

                    // Then maps that fractional index onto the two measured results, giving the
                    // midpoint of results 2 and 3 in the example above.
                    mCalArray[x] = MiscUtils.linearInterpolate(RFSymbolBoundary, (double)lbFreqIndex, OneOverEffMeasured[lbFreqIndex],
                                 (double)ubFreqIndex, OneOverEffMeasured[ubFreqIndex]);

                    // Entries above 20 GHz end up as -7 whatever the interpolation gave.
                    if (mFreqIndexArray[x] > 2e10)
                    {
                        mCalArray[x] = -7;
                    }
                }
            }
            for (int i = 0; i < mCalArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SPECIALDETAILED, "Cal element " + i + " : " + mCalArray[i]);
            }


            TestCondition = new Common.CommonTypes.ConditionResult("Store 1/F",
                           stepStatus ? 1.0 : 0, 0.5, 2.0, false);
            IncrementProgress();
            return stepStatus;
        }

        private double MeasureAcpr(double freq, double symbolRate)
        {
            // Ten averages smooth the trace before both band readings are taken from the same
            // sweep.
            mSpectrumAnalyzer.NumAverages = 10;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerFunction = "Band";
            // The carrier band covers the carrier ±symbolRate/4; at 1 Msym/s that is ±250 kHz.
            mSpectrumAnalyzer.MarkerSetBand(freq - symbolRate / 4, freq + symbolRate / 4);
            double carrierPower = mSpectrumAnalyzer.MarkerRead();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, string.Format("Carrier power is {0:f2} dBm", carrierPower));
            // The adjacent band is centred 1.5 symbol rates above the carrier with the same width;
            // at 1 Msym/s it spans 1.25 to 1.75 MHz above.
            mSpectrumAnalyzer.MarkerSetBand(freq + symbolRate * 1.5 - symbolRate / 4, freq + symbolRate * 1.5 + symbolRate / 4);
            double adjacentPower = mSpectrumAnalyzer.MarkerRead();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, string.Format("Adjacent power is {0:f2} dBm", adjacentPower));
            // Both readings are in dBm, so the difference is the adjacent-to-carrier ratio in dB.
            return adjacentPower - carrierPower;
        }

        /// <summary>
        /// Compares the level at the carrier frequency with the mean, in dB, of the levels a
        /// quarter symbol rate to either side.
        /// </summary>
        private double RfFeedthroughCheck(double freq, double symbolRate)
        {
            mSpectrumAnalyzer.MarkerFunction = "Off";
            mSpectrumAnalyzer.MarkerToXPosition(freq);
            double carrierPower = mSpectrumAnalyzer.MarkerRead();
            mSpectrumAnalyzer.MarkerToXPosition(freq - symbolRate / 4.0);
            double leftLevel = mSpectrumAnalyzer.MarkerRead();
            mSpectrumAnalyzer.MarkerToXPosition(freq + symbolRate / 4.0);
            double rightLevel = mSpectrumAnalyzer.MarkerRead();
            
            return carrierPower - (leftLevel + rightLevel) / 2;
        }
               
        /// <summary>
        /// Reads nine single-point markers starting a quarter symbol rate below freq and spaced 2/9
        /// of that quarter apart. At 1 Msym/s, the markers run from -250 kHz to about +194 kHz.
        /// </summary>
        private double MeasureLevel(double freq, double symbolRate)
        {
            //doing measurement using a series of markers to catch the suck outs
            double totalSpan = symbolRate / 4;
            double markerSpacing = totalSpan * 2 / 9;

            // allocate the marker readings
            double[] markerReadings = new double[9];

            mSpectrumAnalyzer.MarkerFunction = "Off";
            for (int i = 0; i < 9; i++)
            {
                mSpectrumAnalyzer.MarkerToXPosition(freq - totalSpan + (markerSpacing * i));
                markerReadings[i] = mSpectrumAnalyzer.MarkerRead();
            }
            return CalculateLevel(markerReadings);
        }

        /// <summary>
        /// Overwrites the caller's array with linear values, so it cannot be passed in twice. It
        /// needs at least one element.
        /// </summary>
        private double CalculateLevel(double[] readings)
        {
            double returnRead = 0.0;

            for (int i = 0; i < readings.Length; i++)
                readings[i] = Math.Pow(10, readings[i] / 10); // convert to milliwatts

            // remove half power at first and last marker to accelerate integration
            readings[0] /= 2;
            // Halving both end points gives trapezoid weights. For nine readings of -30 dBm the
            // sum is 7×0.001 + 2×0.0005 = 0.008 mW, or about -20.97 dBm, and it is not scaled by
            // marker spacing.
            readings[readings.Length - 1] /= 2;

            // add up all the readings to get the total power over the frequency span
            for (int i = 0; i < readings.Length; i++)
                returnRead += readings[i];

            return 10 * Math.Log10(returnRead); // return result in dBm
        }
    }
}
