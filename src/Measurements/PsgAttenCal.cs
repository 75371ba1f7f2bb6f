/*
 * Calibrates a PSG source's step attenuator. For each frequency in a stored index table, it sets a
 * reference attenuator state and measures output power with a spectrum analyzer, or with a power
 * sensor for the V-band adjustment. It then switches in each card not already covered by earlier
 * cal and records how far that card's loss departs from nominal. UserAssemble picks the meter,
 * UserSetup reads the table and fixes the index range, and UserRun chooses the card set from the
 * installed options, loads the step arrays, measures, and sums card errors into combined step
 * arrays. Card and step errors are lists keyed by strings such as "20 dB", and some lists are
 * shared between the two dictionaries. A failed instrument wait or a card error above 3 dB clears
 * a pass flag that ends both loops and sets the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Calibration algorithm driven through the UserAssemble, UserSetup and UserRun hooks. State
    /// passes between those calls in the fields below, so UserSetup must run before UserRun.
    /// </summary>
    [CalTestAlgorithmAttribute(300, "PSG Attenuator Cal")]
    [DesignerCategory("Code")]
    public class PsgAttenCal : PsgAdjustmentBase
    {
        /// <summary>
        /// Spectrum analyzer, used whenever the adjustment band is not V-band; fetched in
        /// UserAssemble.
        /// </summary>
        [Resource(ResourceKind.InstrumentDriver, "SA", true)]
        private ISpectrumAnalyzer mSpecAn;

        /// <summary>
        /// Power sensor, used only for the V-band adjustment; the attribute's condition string
        /// matches the branch in UserAssemble that fetches it.
        /// </summary>
        [Resource(ResourceKind.InstrumentDriver, "V-Band", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.VBand")]
        private IPowerSensor mVBSensor;
        
        /// <summary>
        /// Calibration frequencies in Hz. Every per-frequency list is indexed by position in this
        /// table, and values are divided by 1e6 before being sent to instruments.
        /// </summary>
        private List<double> mFreqIndexArray;
        /// <summary>
        /// Combined step errors keyed like "35 dB", one value per frequency position; which keys
        /// exist depends on mAttenStart, mAttenStepSize and mMaxAttenStep.
        /// </summary>
        private Dictionary<string, List<double>> mAttenCalArrays;
        /// <summary>
        /// Per-card errors keyed by the card's key string. Some entries are the same list objects
        /// as entries in mAttenCalArrays, so a write through either dictionary is seen by both.
        /// </summary>
        private Dictionary<string, List<double>> mCardCorrArrays;
        /// <summary>
        /// Three parallel lists, "Atten dB", "Latch Val" and "Key String", read at the same
        /// position to describe one card; the numbers are boxed ints and must be unboxed as int.
        /// </summary>
        private Dictionary<string, List<object>> mAttenCardLookup;

        /// <summary>
        /// Starts true and is only ever lowered, by a false OperationComplete or an out-of-limit
        /// card error; both measurement loops stop once it is false.
        /// </summary>
        private bool mPassStatus = true;

        private SpecAnalyzerMeas mSAMeasObj;
        private PowerMeterMeas mVbandMeasObj;

        /// <summary>
        /// Step sweep: arrays are loaded for mAttenStart, mAttenStart + mAttenStepSize, and so on
        /// up to mMaxAttenStep inclusive.
        /// </summary>
        private int mMaxAttenStep;
        private int mAttenStepSize;
        private int mAttenStart;
        /// <summary>
        /// Inclusive range of frequency-table positions measured in UserRun, set by
        /// CreateModuleMeasObject.
        /// </summary>
        private int mMaxCalIndex = 0;
        private int mMinCalIndex = 0;
        /// <summary>
        /// Steps at or below this dB value are opened read-only; higher steps are opened for
        /// writing because FillAttenCorrectionArrays recomputes them.
        /// </summary>
        private int mMaxAttenArrayFilledPMCal;
        /// <summary>
        /// Nominal loss of the reference card state and the source amplitude used with it;
        /// reference power is expected near mRefAlcLevel - mRefAtten.
        /// </summary>
        private double mRefAtten;
        private double mRefAlcLevel;
        /// <summary>
        /// Set in UserRun when option 567, 550 or 570 is present; it selects the card set, the
        /// sweep range and the reference state.
        /// </summary>
        private bool mVBandAtten = false;
        /// <summary>
        /// True when the power sensor rather than the analyzer is the meter.
        /// </summary>
        private bool mVbandMeas = false;


        public PsgAttenCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public PsgAttenCal()
        {
        }

        /// <summary>
        /// Fetches exactly one meter according to AdjustmentBand. The other field stays unset, so
        /// every later use of either meter is guarded by mVbandMeas.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Instantiate V-Band or SA meters.
            if (AdjustmentBand == AdjustmentBandEnum.VBand)
            {
                mVbandMeas =true;
                mVBSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "V-Band", typeof(Agilent.Etms.MeasurementDrivers.Interfaces.IPowerSensor), true);
            }
            else
            {
                mVbandMeas = false;
                mSpecAn = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer));
            }
        }

        /// <summary>
        /// Loads the frequency table first, because CreateModuleMeasObject derives the index range
        /// from it; then resets the DUT and turns RF on with the fine vernier.
        /// </summary>
        protected override void UserSetup()
        {
            // User code for set up goes here.
            base.UserSetup();

            // Gives the framework's pause check a chance before setup touches any instrument.
            PauseService.Check(this);

            mFreqIndexArray = GetCalArrayForRead("ATTEN FREQ INDEX");

            // Create and configure module measurement object
            CreateModuleMeasObject();

            // User code for set up goes here.
            mDut.Reset();
            mDut.RFState = true;
            mDut.SetVernier(VernierLevelEnum.Fine);

            // Turn on 1EU to make sure cal fails
            if (((mDut.ProductVintage == PsgProductVintageEnum.PSG3 || mDut.ProductVintage == PsgProductVintageEnum.PSG5)
                && !mDut.OptionPresent("1EU"))
                || (mDut.ProductVintage == PsgProductVintageEnum.PSG1 && !mDut.OptionPresent("1EA")))
            {
                // Applies to PSG3 and PSG5 units lacking option 1EU, and to PSG1 units lacking
                // option 1EA.
                PsgUtilities.EnableOption1EU(mDut);
            }

            mDut.ClearErrorQueue();
            
            // Analyzer setup for a zero-span, 30 Hz resolution bandwidth, averaging-detector power
            // reading with a 50 ms sweep, which UserRun lengthens only for the 60 dB card.
            if (!mVbandMeas)
            {
                //Set SA.
                mSpecAn.InputCouplingDCState = true;
                mSpecAn.AdcDitherState = true;
                mSpecAn.TraceDetector = "AVER";
                mSpecAn.Attenuation_dB = 10;
                mSpecAn.FrequencySpan_MHz = 0;
                mSpecAn.Align("OFF");
                mSpecAn.NumAverages = 0;
                mSpecAn.InternalReferenceOutState = true;
                mSpecAn.PreampOnState = false;
                mSpecAn.ResolutionBandwidth_MHz = 0.000030;
                mSpecAn.SweepTime_s = 0.050;
            }
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        /// <summary>
        /// Builds the measurement helper for the chosen meter and fixes mMinCalIndex and
        /// mMaxCalIndex; it needs mFreqIndexArray and the DUT's frequency limits.
        /// </summary>
        private void CreateModuleMeasObject()
        {
            if (mVbandMeas)
            {
                mVBSensor.Reset();
                mVbandMeasObj = new PowerMeterMeas(mVBSensor, "ATTEN CAL", 0, false, 50);
                // V-band measures only above 50 GHz. The range runs from one past the entry equal
                // to 50 GHz to the entry exactly equal to the DUT maximum. IndexOf finds exact
                // matches only and returns -1 otherwise.
                mMaxCalIndex = mFreqIndexArray.IndexOf(mDut.MaxFrequency_MHz * 1e6);
                mMinCalIndex = mFreqIndexArray.IndexOf(50000000000) + 1;
                mVbandMeasObj.SettlingTolerance_dB = 0.05;
                mVbandMeasObj.SettlingDelay_mS = 200;

            }
            else
            {
                int averaging = 500;
                int offset = 0;
                mSpecAn.InternalReferenceOutState = true;
                // The analyzer is reset here, so the settings UserSetup applies afterwards are the
                // ones in force.
                mSpecAn.Reset();
                mSAMeasObj = new SpecAnalyzerMeas(mSpecAn, "ATTEN CAL", 0, averaging, offset, false, "Band", "Normal");
     
                mVbandMeas = false;
                // The analyzer range starts at the entry exactly equal to the DUT minimum
                // frequency in Hz.
                mMinCalIndex = mFreqIndexArray.IndexOf(mDut.MinFrequency_MHz * 1e6);
                // Finds the last index at or below the DUT maximum, stopping at the end of the
                // table.
                for (int x = 0; x < mFreqIndexArray.Count && mFreqIndexArray[x] <= mDut.MaxFrequency_MHz * 1e6; x++)
                {
                    // For example, a table of 10e9, 20e9, 30e9 with a DUT maximum of 25000 MHz
                    // gives 1; an empty table leaves it at 0.
                    mMaxCalIndex = x;
                }
                // When 50 GHz sits beyond position 327 of the table, the analyzer range is capped
                // at 50 GHz. If 50 GHz is absent, IndexOf gives -1 and no cap applies.
                if(mFreqIndexArray.IndexOf(50000000000) > 327)
                {
                    mMaxCalIndex = Math.Min(mMaxCalIndex, mFreqIndexArray.IndexOf(50000000000));
                }
            }
        }

        /// <summary>
        /// Runs the attenuator cal when the command contains "CAL ATTEN". The command is the first
        /// element of vars, or "CAL ATTEN" when vars is null. Any other command skips measurement
        /// and reports the current pass flag.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // User code for running goes here
            List<object[]> commandList = new List<object[]>();
            double cardOutputLevel;
            double maxCalFreq_MHz = Math.Min(mDut.MaxFrequency_MHz, 50000);

            #region Check for atten options that clear output first.

            //DUTs that should use 30dB down, yield 40dBc.
            mVBandAtten = (mDut.OptionPresent("567") || mDut.OptionPresent("550")) || mDut.OptionPresent("570");

            #endregion

            // how far do we sweep the attenuator?
            mMaxAttenStep = 115;
            // Default card set: steps 5 to 115 dB. The reference is latch 8 (the 20 dB card)
            // driven at 5 dBm, so about -15 dBm is expected at the meter; steps up to 25 dB are
            // read-only.
            mAttenStepSize = 5;
            mAttenStart = 5;
            mRefAlcLevel = 5;
            mRefAtten = 20;
            mMaxAttenArrayFilledPMCal = 25;
            cardOutputLevel = 8;

            string refCard = "20 dB";
            // Option card set: steps 10 to 90 dB in 10 dB steps. The reference is latch 0 with no
            // nominal loss, and steps above 20 dB are written. The amplitude is 6 dBm with the
            // power sensor and 0 dBm with the analyzer.
            if (mVBandAtten)
            {
                // FIX END LEVEL FOR ATTEN TO -50dBm
                mAttenStart = 10;
                cardOutputLevel = 0;
                mRefAtten = 0;
                cardOutputLevel = 0;
                refCard = "0 dB";
                mMaxAttenStep = 90;
                mAttenStepSize = 10;
                if(mVbandMeas)
                    mRefAlcLevel = 6;
                else
                    mRefAlcLevel = 0;
                mMaxAttenArrayFilledPMCal = 20;
            }
            else if (!mDut.IsDigital)
            {
                // Non-digital DUTs without the options load only the odd steps 5, 15, ..., 115, so
                // their 10 and 20 dB card errors are later derived from differences.
                mAttenStepSize = 10;
            }

            if (mDut.ProductVintage == PsgProductVintageEnum.PSG1 && AdjustmentBand == 
                AdjustmentBandEnum.HighBand && mDut.OptionPresent("H18"))
            {
                // PSG1 high band with option H18 uses the DUT's current coarse vernier value as
                // the reference amplitude instead.
                mRefAlcLevel = mDut.GetVernier(VernierLevelEnum.Coarse);
            }

            // Initialize the arrays used in this part of cal
            InitializeAttenCorrArray();
            // Order matters. InitializeCardCorrArray reads lists that InitializeAttenCorrArray
            // loaded, and all three calls depend on mVBandAtten and the step settings chosen
            // above.
            BuildAttenCardLookup();
            InitializeCardCorrArray();
            string command;
            int freqIndex;
            double cardAtten_dB;
            double cardPower_dBm;
            int attenCardIndex;
            double cardLatchValue;
            double PMmeasurement;
            string keyString;
            // The list only ever holds one command.
            if (vars != null)
            {
                commandList.Add(vars);
            }
            else
            {
                commandList.Add(new object[] {"CAL ATTEN"});
            }
            foreach (object[] simpleCommand in commandList)
            {
                PauseService.Check(this);
                command = Convert.ToString(simpleCommand[0]);

                // Matched with Contains, so any command text that includes "CAL ATTEN" triggers
                // the cal.
                if (command.Contains("CAL ATTEN"))
                {
                    if (!mVbandMeas)
                    {
                        // Reference level is 5 dB above the expected reference power: 5 - 20 + 5 =
                        // -10 dBm for the default set, 0 - 0 + 5 = 5 dBm for the option set.
                        mSpecAn.ReferenceLevel_dBm = mRefAlcLevel - mRefAtten + 5;
                    }
                    mDut.Amplitude_dBm = mRefAlcLevel;

                    // Stops before the next frequency once mPassStatus is false; results for
                    // frequencies already done stay in the arrays.
                    for (freqIndex = mMinCalIndex; freqIndex <= mMaxCalIndex && mPassStatus; freqIndex++)
                    {
                        // Check if the cal has been paused
                        PauseService.Check(this);

                        // set frequency of PSG & SA
                        mDut.Frequency_MHz = mFreqIndexArray[freqIndex] / 1e6;
                        // Climb the latch and measure the power
                        mDut.WriteLatch("MID: ATTEN", cardOutputLevel);

                        if (!mVbandMeas)
                        {
                            mSpecAn.Frequency_MHz = mFreqIndexArray[freqIndex] / 1e6;

                            // Input attenuation is set from the current reading, rounded to an
                            // even number plus 12 dB. For example, -7.3 dBm gives round(-3.65) * 2
                            // + 12 = 4 dB.
                            if(mVBandAtten)
                            {
                                // SET SA TO HIGHER ATTENUATION THAN PSG LEVEL AND CORRECT LATER
                                mSpecAn.Attenuation_dB = (int)Math.Round(mSAMeasObj.MakeMeas() / 2) * 2 + 12;
                            }
                        }
                        
                        // Try to compensate for rolloff in SA cal.
                        double cardCorrection = mCardCorrArrays[refCard][freqIndex];
                        // The reference card's stored error is added to each measured card, so
                        // card errors are relative to nominal rather than to the reference state.
                        // The option set's reference is 0 dB and its correction is forced to zero.
                        if (mVBandAtten)
                        {
                            cardCorrection = 0;
                        }
                        // Reference reading. Each OperationComplete result is ANDed into
                        // mPassStatus before power is read, so a failed wait ends the loops
                        // without throwing.
                        if (mVbandMeas)
                        {
                            mPassStatus &= mVBSensor.OperationComplete(300); mPassStatus &= mDut.OperationComplete(300);
                            PMmeasurement = mVbandMeasObj.MakeMeas(mFreqIndexArray[freqIndex] / 1e6);
                        }
                        else
                        {
                            mPassStatus &= mSpecAn.OperationComplete(300); mPassStatus &= mDut.OperationComplete(300);
                            PMmeasurement = mSAMeasObj.MakeSettledMeas(0.01, 100);
                        }
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
                            "Power Measured at Reference Step at " + mFreqIndexArray[freqIndex] / 1e6 + " MHz = " + 
                                PMmeasurement + " dBm.");

                        // Walks the cards in lookup order. This matters for the option set,
                        // because "60 dB" comes last and its power-sensor value is built from the
                        // 20 dB 2, 3 and 4 values measured earlier at this frequency.
                        for (attenCardIndex = 0; attenCardIndex < mAttenCardLookup["Atten dB"].Count && mPassStatus; attenCardIndex++)
                        {
                            //read the latch number and key string for the card
                            cardAtten_dB = Convert.ToDouble(((int)mAttenCardLookup["Atten dB"][attenCardIndex]));
                            cardLatchValue = Convert.ToDouble(((int)mAttenCardLookup["Latch Val"][attenCardIndex]), System.Globalization.CultureInfo.InvariantCulture);
                            keyString = (string)mAttenCardLookup["Key String"][attenCardIndex];

                            // check to see if the gain stage is calibrated
                            if (!CardIsCalibrated(cardLatchValue))
                            {
                                // climb the latch and measure the power
                                mDut.WriteLatch("MID: ATTEN", cardLatchValue);

                                if (mVbandMeas)
                                {
                                    mPassStatus &= mVBSensor.OperationComplete(300); mPassStatus &= mDut.OperationComplete(300);
                                    cardPower_dBm = mVbandMeasObj.MakeMeas(mFreqIndexArray[freqIndex] / 1e6);
                                }
                                else
                                {
                                    // Only the option set's "60 dB" key contains "60". That low
                                    // level gets a 1.5 s sweep, a longer completion wait and a
                                    // single unsettled reading, then the 50 ms sweep is restored.
                                    if (keyString.Contains("60"))
                                    {
                                        mSpecAn.SweepTime_s = 1.5;
                                        mPassStatus &= mSpecAn.OperationComplete(1000); mPassStatus &= mDut.OperationComplete(300);
                                        cardPower_dBm = mSAMeasObj.MakeMeas();
                                        mSpecAn.SweepTime_s = 0.050;
                                    }
                                    else
                                    {
                                        mPassStatus &= mSpecAn.OperationComplete(300); mPassStatus &= mDut.OperationComplete(300);
                                        cardPower_dBm = mSAMeasObj.MakeSettledMeas(0.01, 100);
                                    }
                                }

                                // write the calculated card correction factor to the memory array
                                mCardCorrArrays[keyString][freqIndex] = Math.Round(PMmeasurement - cardPower_dBm
                                    + mRefAtten - cardAtten_dB + cardCorrection, 3);
                                // Card error = reference power - card power + reference nominal -
                                // card nominal + cardCorrection, to 3 decimals. For example, -15.0
                                // and -35.2 dBm with cardCorrection 0.1 give -15 + 35.2 + 20 - 40
                                // + 0.1 = 0.3 dB. Beyond 3 dB either way the cal fails, and both
                                // loops end after this card.
                                if (Math.Abs(mCardCorrArrays[keyString][freqIndex]) > 3)
                                {
                                    mPassStatus = false;
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
                                     string.Format("Too much error measured in \"" + keyString + "\" card.  Cal will fail."));
                                }
                            }
                            else if (mVbandMeas & (keyString == "60 dB"))
                            {
                                // HACK TO CORRECT ISSUE WITH MIDPOINT 60 DB THAT DOESN'T INCLUDE 2 20dB CARDS
                                mCardCorrArrays[keyString][freqIndex] =
                                    mCardCorrArrays["20 dB 2"][freqIndex] + mCardCorrArrays["20 dB 3"][freqIndex] +
                                    mCardCorrArrays["20 dB 4"][freqIndex];
                            }
                            // Logged for every card, including those CardIsCalibrated skipped,
                            // whose stored value is shown unchanged.
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
                                "Correction factor for " + keyString + " Card  = " + mCardCorrArrays[keyString][freqIndex]);
                        }

                        // save out the results of these measurements to the appropriate arrays
                        FillAttenCorrectionArrays(freqIndex);
                    }
                }
            }

            // UpdateStatus turns the pass flag into the outcome returned through Status.
            UpdateStatus(mPassStatus);

            return Status;
        }

        //***********************************************************************
        private void FillAttenCorrectionArrays(int freqIndex)
        {
            // Each combined step error is the sum of the errors of the cards switched in for it.
            // Every target step lies above mMaxAttenArrayFilledPMCal, so all are arrays opened for
            // writing. In the option set, 80 and 90 dB use the "60 dB" card: measured with the
            // analyzer, or the sum of 20 dB 2, 3 and 4 with the power sensor.
            if (mVBandAtten)
            {
                mAttenCalArrays["30 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["10 dB"][freqIndex];                      // 30dB

                mAttenCalArrays["40 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["20 dB 2"][freqIndex];                      // 40dB

                mAttenCalArrays["50 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["10 dB"][freqIndex]
                     + mCardCorrArrays["20 dB 2"][freqIndex];                      // 50dB

                mAttenCalArrays["60 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["20 dB 2"][freqIndex]
                     + mCardCorrArrays["20 dB 3"][freqIndex];                      // 60dB

                mAttenCalArrays["70 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["20 dB 2"][freqIndex]
                     + mCardCorrArrays["20 dB 3"][freqIndex]
                     + mCardCorrArrays["10 dB"][freqIndex];                      // 70dB

                mAttenCalArrays["80 dB"][freqIndex] = mCardCorrArrays["60 dB"][freqIndex]
                     + mCardCorrArrays["20 dB"][freqIndex];                      // 80dB
                
                mAttenCalArrays["90 dB"][freqIndex] = mCardCorrArrays["60 dB"][freqIndex]
                     + mCardCorrArrays["20 dB"][freqIndex]
                     + mCardCorrArrays["10 dB"][freqIndex];                      // 90dB
            }
            else
            {
                // Digital DUTs loaded the even steps, so they also get 30 to 110 dB; non-digital
                // DUTs have only odd steps.
                if (mDut.IsDigital)
                {
                    mAttenCalArrays["30 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                        + mCardCorrArrays["10 dB"][freqIndex];                      // 30dB
                    mAttenCalArrays["40 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex];
                    mAttenCalArrays["50 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["10 dB"][freqIndex];                      // 50dB
                    mAttenCalArrays["60 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["20 dB"][freqIndex];                      // 60dB
                    mAttenCalArrays["70 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["20 dB"][freqIndex]
                        + mCardCorrArrays["10 dB"][freqIndex];                      // 70dB
                    mAttenCalArrays["80 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["40 dB 2"][freqIndex];                    // 80dB
                    mAttenCalArrays["90 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["40 dB 2"][freqIndex]
                        + mCardCorrArrays["10 dB"][freqIndex];                      // 90dB
                    mAttenCalArrays["100 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["40 dB 2"][freqIndex]
                        + mCardCorrArrays["20 dB"][freqIndex];                      // 100dB
                    mAttenCalArrays["110 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                        + mCardCorrArrays["40 dB 2"][freqIndex]
                        + mCardCorrArrays["20 dB"][freqIndex]
                        + mCardCorrArrays["10 dB"][freqIndex];                      // 110dB
                }
                // Odd steps add the 5 dB card; for example, 75 dB = 40 + 20 + 10 + 5 dB card
                // errors.
                mAttenCalArrays["35 dB"][freqIndex] = mCardCorrArrays["20 dB"][freqIndex]
                    + mCardCorrArrays["10 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 35dB
                mAttenCalArrays["45 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 45dB
                mAttenCalArrays["55 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["10 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 55dB
                mAttenCalArrays["65 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["20 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 65dB
                mAttenCalArrays["75 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["20 dB"][freqIndex]
                    + mCardCorrArrays["10 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 75dB
                mAttenCalArrays["85 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["40 dB 2"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 85dB
                mAttenCalArrays["95 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["40 dB 2"][freqIndex]
                    + mCardCorrArrays["10 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 95dB
                mAttenCalArrays["105 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["40 dB 2"][freqIndex]
                    + mCardCorrArrays["20 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 105dB
                mAttenCalArrays["115 dB"][freqIndex] = mCardCorrArrays["40 dB"][freqIndex]
                    + mCardCorrArrays["40 dB 2"][freqIndex]
                    + mCardCorrArrays["20 dB"][freqIndex]
                    + mCardCorrArrays["10 dB"][freqIndex]
                    + mCardCorrArrays["5 dB"][freqIndex];                           // 115dB
            }

            // print out the errors for each of these card correction settings
            foreach (string key in mAttenCalArrays.Keys)
            {
                // Logs every loaded step at this frequency, read-only ones included.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "Error in " + key + " step = "
                    + Math.Round(mAttenCalArrays[key][freqIndex], 3) + " dB");
            }
        }


        /// <summary>
        /// Defines each card's nominal loss, DUT latch value and key string, one card per position
        /// across the three lists; it is rebuilt on every call according to mVBandAtten.
        /// </summary>
        private void BuildAttenCardLookup()
        {
            mAttenCardLookup = new Dictionary<string,List<object>>();
            if (mVBandAtten)
            {
                mAttenCardLookup["Atten dB"] = new List<object>(new object[]    { 20, 10, 20,       20,         20,         60  });
                mAttenCardLookup["Latch Val"]    = new List<object>(new object[]    { 1,  2,  4,        8,          16,         28  });
                mAttenCardLookup["Key String"] = new List<object>(new object[] { "20 dB", "10 dB", "20 dB 2", "20 dB 3", "20 dB 4", "60 dB" });
            }
            else
            {
                mAttenCardLookup["Atten dB"] = new List<object>(new object[]    { 5,        10,         40,         20,         40          });
                mAttenCardLookup["Latch Val"]    = new List<object>(new object[]    { 1,        2,          4,          8,          16          });
                mAttenCardLookup["Key String"]= new List<object>(new object[]   {"5 dB", "10 dB", "40 dB 2", "20 dB", "40 dB" });
            }
        }




        // Handle the creation and intialization of the individual attenuator card
        // correction arrays.  Most of these arrays are calculated in the PSG
        // cal so they are set to 0 dB.  But the 10 dB attenuator needs to be measured
        // separately from the 20 dB attenuator, and the 40 dB attenuator need to measured
        // separately from the 5 dB attenuator.  These cards will be measured last, using
        // the PSG cal as a fixed reference, and then this info will be combined with the
        // summed PSG measurements to get the overall correction.
        private void InitializeCardCorrArray()
        {
            mCardCorrArrays = new Dictionary<string, List<double>>();    // this has to be initialized here, even if its empty
            // Lists taken from mAttenCalArrays are shared, not copied. Each belongs to a card that
            // CardIsCalibrated reports as calibrated, so UserRun only reads them; measured cards
            // get fresh zero-filled lists.
            if (mVBandAtten)
            {
                // The "0 dB" entry is the option set's reference card; UserRun reads it but
                // replaces its value with 0.
                mCardCorrArrays.Add("0 dB", GetCalArrayForRead("ATTEN 0DB 1"));

                mCardCorrArrays.Add("10 dB", mAttenCalArrays["10 dB"]);
                mCardCorrArrays.Add("20 dB", mAttenCalArrays["20 dB"]);
                mCardCorrArrays.Add("20 dB 2", CreateDefaultArray(mFreqIndexArray.Count, 0d));
                mCardCorrArrays.Add("20 dB 3", CreateDefaultArray(mFreqIndexArray.Count, 0d));
                mCardCorrArrays.Add("20 dB 4", CreateDefaultArray(mFreqIndexArray.Count, 0d));
                mCardCorrArrays.Add("60 dB", CreateDefaultArray(mFreqIndexArray.Count, 0d));
            }
            else
            {
                mCardCorrArrays.Add("5 dB", mAttenCalArrays["5 dB"]);
                if (mDut.IsDigital)
                {
                    mCardCorrArrays.Add("10 dB", mAttenCalArrays["10 dB"]);
                    mCardCorrArrays.Add("20 dB", mAttenCalArrays["20 dB"]);
                }
                else
                {
                    // Without even steps, the 10 dB card error is derived as the 15 dB step minus
                    // the 5 dB step, and the 20 dB card as 25 dB minus 5 dB, via
                    // MiscUtils.MathOperation with '-'.
                    mCardCorrArrays.Add("10 dB", MiscUtils.MathOperation(mAttenCalArrays["15 dB"], mAttenCalArrays["5 dB"], '-'));
                    mCardCorrArrays.Add("20 dB", MiscUtils.MathOperation(mAttenCalArrays["25 dB"], mAttenCalArrays["5 dB"], '-'));
                }
                mCardCorrArrays.Add("40 dB", CreateDefaultArray(mFreqIndexArray.Count, 0d));
                mCardCorrArrays.Add("40 dB 2", CreateDefaultArray(mFreqIndexArray.Count, 0d));
            }
        }


        /// <summary>
        /// Loads one DUT array per step, named like "ATTEN 35DB" and keyed like "35 dB". Default
        /// digital gives 5 to 115 dB (23 arrays, 30 dB up writable); the option set gives 10 to 90
        /// dB (9 arrays, 30 dB up writable).
        /// </summary>
        private void InitializeAttenCorrArray()
        {
            mAttenCalArrays = new Dictionary<string, List<double>>();
            
            for (int cnt = 0; !(mAttenStart + (cnt * mAttenStepSize) > mMaxAttenStep); cnt++)
            {
                int attenVal = mAttenStart + (cnt * mAttenStepSize);
                string attenValArray = attenVal.ToString() + " dB";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
                    "Downloading \"ATTEN " + attenVal.ToString() + "\" DB array from DUT");
                if (attenVal > mMaxAttenArrayFilledPMCal)
                {
                    mAttenCalArrays.Add(attenValArray, GetCalArrayForReadWrite("ATTEN " + attenVal.ToString() + "DB"));
                }
                else
                {
                    mAttenCalArrays.Add(attenValArray, GetCalArrayForRead("ATTEN " + attenVal.ToString() + "DB"));
                }
            }
        }


        /// <summary>
        /// Measures the reference state at one frequency and returns measured minus expected power
        /// (mRefAlcLevel - mRefAtten). For example, expected -15 dBm and measured -15.4 gives -0.4
        /// dB. Throws when the reading is more than 5 dB below expected, and sets Status to Fail
        /// once mPassStatus is false.
        /// </summary>
        private double measureRefError(int freqIndex)
        {
            double refValue = mRefAlcLevel - mRefAtten;
            double refError;
            double freq_MHz = mFreqIndexArray[freqIndex] / 1e6;

            //Set range.  You don't want to be more than 10dB below the reference level.
            double measuredPower;
            if (mVbandMeas)
            {
                measuredPower = mVbandMeasObj.MakeMeas(freq_MHz);
            }
            else
            {
                mSpecAn.NumAverages = 0;
                mSpecAn.Attenuation_dB = 20;
                mSpecAn.PreampOnState = false;
                mSpecAn.ResolutionBandwidth_MHz = 0.000030;                

                // Reference level 5 dB above the expected power, so a correct reading sits near
                // the top of the display.
                mSpecAn.ReferenceLevel_dBm = refValue + 5;
                mSpecAn.Frequency_MHz = freq_MHz;
                mPassStatus &= mSpecAn.OperationComplete(300); mPassStatus &= mDut.OperationComplete(300);
                measuredPower = mSAMeasObj.MakeSettledMeas(0.01, 100);
            }

            if (measuredPower < refValue - 5)
            {
                throw new Exception(String.Format("SA measured power for HiXCal is {0}.  This unit has insufficient power!!!", measuredPower));
            }

            refError = measuredPower - refValue;
            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
                "Ref Power at " + freq_MHz + " MHz = " + measuredPower + ".");
            // Make sure output is settled
            MiscUtils.sleep(100);

            if (!mPassStatus)
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;

            return refError;
        }


        /// <summary>
        /// Decides from the latch value alone which cards UserRun skips. Option set: latches 1 and
        /// 2 always count as calibrated, plus latch 28 with the power sensor or 16 with the
        /// analyzer. So the sensor measures latches 4, 8 and 16, and the analyzer 4, 8 and 28.
        /// Default set: only latches 4 and 16, the two 40 dB cards, are measured.
        /// </summary>
        private bool CardIsCalibrated(double cardLatchValue)
        {
            if (mVBandAtten)
            {
                // the 0, 10, 20 latch values are calibrated in the PSG range 
                // cal along with the 60 dB PMAL value.
                if ((cardLatchValue <= 2)
                    || (mVbandMeas && cardLatchValue == 28)
                    || (!mVbandMeas && cardLatchValue == 16))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // the 5 dB latch value is always calibrated in the PSG range
                // cal, along with the 40 dB PMAL value.
                if (cardLatchValue == 4 || cardLatchValue == 16)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }


        // this method determines the number of averages to use in the SA
        // meas at this point
        private int NumAverages(double powerLevel_dB, double freq_MHz)
        {
            // the SA starts taking massive amounts of averages when settled down to the bottom
            // of the display.  2-5,000 averages....  No good, no good at all...
            if (powerLevel_dB > -85.0) return 0;

            // For example, -95 dB at 5000 MHz returns 5, -105 dB there returns 10, and -95 dB at
            // 2000 MHz returns 2.
            if (freq_MHz > 3000)   // noise floor is worse above 3 GHz (because of the splicing SW, I think)
            {
                if (powerLevel_dB < -100.0)
                    return 10;
                else
                    return 5;
            }
            else
            {
                return 2;         // need some minimal averaging to keep the cal steady
            }
        }

        /// <summary>
        /// Returns a new list of numElements copies of defaultValue, sized to the frequency table
        /// so every position is valid; zero elements gives an empty list.
        /// </summary>
        private List<double> CreateDefaultArray(int numElements, double defaultValue)
        {
            List<double> tempArray = new List<double>();
            for (int cnt = 0; cnt < numElements; cnt++)
            {
                tempArray.Add(defaultValue);
            }
            return tempArray;
        }
    }
}
