using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Agilent.CalTest.Common.CalDriversEnum;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Calibration;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Internal.TMAFramework.ComponentModel;
using Agilent.Internal.TMAFramework.Utilities;
using Agilent.TMDeveloper.ServiceAssembly.TestModuleDetails;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Common;
using Agilent.TMFramework.Graphing.Common;
using Agilent.TMFramework.Graphing.Services;
using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.TestClasses.Services;
using Agilent.TMFramework.TestClasses;
using Agilent.TMFramework.Utilities;
using Agilent.TMFramework.Persistence.Services;
using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(899, "Spur Search", operationType: OperationTypeEnum.AdjustmentFirmware, operationRecoverType: OperationRecoverTypeEnum.None)]
    public class PsgSpurSearch : PsgAdjustmentBase
    {
        //Initialized Parameters
        bool        mFindSpurOrder = false;
        bool        mSpurFreqDelta = true;

        //Paramaeters of measurement
        double      mDutFreqScaling = 1.0;
        double      mStartFreqMhz = 500.0;
        double      mStopFreqMhz = 6000.0;
        double      mFreqStepMhz = 500.0;
        double      mImpDeltaStartFreqMhz = -10;        //Delta Offset from carrier
        double      mImpDeltaStopFreqMhz = 10.0;
        double      mImpAbsoluteStartFreqMhz = 10;      //Absolute Offset frequency
        double      mImpAbsoluteStopFreqMhz = 3000.0;

        double      mImpurityThreshold = -80;
        double      mDutPower = 0.0;
        double      mResBW_KHz = 10.0;
        double      mSaAtten = 10.0;
        string      mRunName = "";
        string      mFilename = "C:\\PSG\\Corretto\\Measurements\\PsgSpurs.csv";


        //Global Varabiles
        double      mResBw80dbmThreshold;
        double      mCarrierPower;
        double      mFreqMHz;
        double      mSASpan_MHz;
        double      mSACenterFreq_MHz;

        /// <summary>
        /// Amplitude_dBc is relative to the carrier just measured. order stays 0 unless SpurOrder
        /// resolves it.
        /// </summary>
        public struct spur
        {
            public double Freq_Mhz;
            public double Offset_MHz;
            public double Amplitude_dBc; //dBc
            public int order;
        }
        List<spur> mSpurlist = new List<spur>();


        [Resource(ResourceKind.SubModule, "SA")]
        XsaSpectrumAnalyzer mSA = null;
        SpecAnalyzerMeas mSAMeas;

        #region Public Properties

        [Category("Misc Settings")]
        [Browsable(true)]
        public double DutFreqScaling
        {
            get { return mDutFreqScaling; }
            set { mDutFreqScaling = value; }
        }

        [Category("Frequency Settings")]
        [Browsable(true)]
        public double StartFreqMhz
        {
            get { return mStartFreqMhz; }
            set { mStartFreqMhz = value; }
        }

        [Category("Frequency Settings")]
        [Browsable(true)]
        public double StopFreqMhz
        {
            get { return mStopFreqMhz; }
            set { mStopFreqMhz = value; }
        }

        [Category("Frequency Settings")]
        [Browsable(true)]
        public double FreqStepMhz
        {
            get { return mFreqStepMhz; }
            set { mFreqStepMhz = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        [Description("Offset Freq from Carrier to start looking for spurs")]
        public double ImpDeltaStartFreqMhz
        {
            get { return mImpDeltaStartFreqMhz; }
            set { mImpDeltaStartFreqMhz = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        [Description("Offset Freq from Carrier to stop looking for spurs")]
        public double ImpDeltaStopFreqMhz
        {
            get { return mImpDeltaStopFreqMhz; }
            set { mImpDeltaStopFreqMhz = value; }
        }
        [Category("Impurity Settings")]
        [Browsable(true)]
        [Description("Absolute Freq to start looking for spurs")]
        public double ImpAbsoluteStartFreqMhz
        {
            get { return mImpAbsoluteStartFreqMhz; }
            set { mImpAbsoluteStartFreqMhz = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        [Description("Absolute Freq to stop looking for spurs")]
        public double ImpAbsoluteStopFreqMhz
        {
            get { return mImpAbsoluteStopFreqMhz; }
            set { mImpAbsoluteStopFreqMhz = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        public bool FindSpurOrder
        {
            get { return mFindSpurOrder; }
            set { mFindSpurOrder = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        [Description("If true: Offset Freq range from Carrier to stop looking for spurs; else: use Absolure freq range")]
        public bool SpurFreqDelta
        {
            get { return mSpurFreqDelta; }
            set { mSpurFreqDelta = value; }
        }

        [Category("Impurity Settings")]
        [Browsable(true)]
        public double ImpurityThreshold
        {
            get { return mImpurityThreshold; }
            set { mImpurityThreshold = value; }
        }

        [Category("Frequency Settings")]
        [Browsable(true)]
        public double DutPower
        {
            get { return mDutPower; }
            set { mDutPower = value; }
        }

        [Category("File Name")]
        [Browsable(true)]
        [Description("Unique file name specifier i.e. Sparks_Modded_TBird")]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }

        
        #endregion //Public Properties



        public PsgSpurSearch(IContainer container)
            : base(container)
        {
        }

        public PsgSpurSearch()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mSA = (XsaSpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(XsaSpectrumAnalyzer));
        }
        protected override void UserSetup()
        {
            base.UserSetup();
            mSA.Preset();
            mSA.SweepTime_s = -1;

            //Setup Power Meas
            mSAMeas = new SpecAnalyzerMeas(mSA, "Linearity Cal", 0.0, 0, 0, true, "Off", "Normal");
            mSA.Attenuation_dB = 40;
            mSA.FrequencySpan_MHz = 1.0;
            // 40001 points keep the bin width small enough for the peak list to resolve the
            // close-in 1 Hz RBW sweeps.
            mSA.SweepNumPoints = 40001;
            mSA.SweepContinuousState = false;
            mSA.NumAverages = 0;
            mSA.ResolutionBandwidth_MHz = 1E-3;
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";
            mSA.ReferenceLevel_dBm = 30;
            mSA.Align("OFF");
            // Turn source remote data transfer and RF on
            mDut.RFState = true;
        }
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Only the delta range is checked. The absolute range is used as given.
            if (ImpDeltaStartFreqMhz >= ImpDeltaStopFreqMhz)
                throw new Exception("ImpDeltaStop must be greater than ImpDeltaStart");
            // Set SA attenuation initially for full power out 
            mSaAtten = Math.Max(10 + DutPower, 0);

            // The source is put in firmware diagnostic mode before the sweep. This matches the
            // AdjustmentFirmware operation type.
            mDut.WriteDevice("DIAG:INST:MODE FIRM");
            mSA.Attenuation_dB = Convert.ToInt32(mSaAtten);
            mDut.Amplitude_dBm = DutPower;
            mDut.RFState = true;

            // The stop frequency is included when the step lands on it exactly. A zero or negative
            // FreqStepMhz never ends the loop.
            for (mFreqMHz = StartFreqMhz; mFreqMHz <= StopFreqMhz; mFreqMHz += FreqStepMhz)
            {
                //Find Spur Start & Stop Freq cal plane
                double ImpFreqStart;
                double ImpFreqStop;

                if (SpurFreqDelta) //Using Delta Offset from Carrier
                {
                    // The delta range is clamped at 0 MHz so a low carrier cannot give a negative
                    // start. The half span is added so that the first SA window's lower edge, not
                    // its centre, sits on the range start.
                    ImpFreqStart = Math.Max(0, mFreqMHz + ImpDeltaStartFreqMhz) + (mSASpan_MHz / 2.0);
                    // mSASpan_MHz is only set to 1.0 further down in the first pass. On the first
                    // carrier these edges are therefore not pulled in by half a span, and on later
                    // carriers they are pulled in by 0.5 MHz.
                    ImpFreqStop = mFreqMHz + ImpDeltaStopFreqMhz - (mSASpan_MHz / 2.0);
                }
                else //Use Absolute frequency offset
                {
                    ImpFreqStart = ImpAbsoluteStartFreqMhz + (mSASpan_MHz / 2.0);
                    ImpFreqStop = ImpAbsoluteStopFreqMhz - (mSASpan_MHz / 2.0);
                }

                mResBW_KHz = findResBW();

                mDut.Frequency_MHz = mFreqMHz*DutFreqScaling;
                mSASpan_MHz = 1.0;

                mSA.FrequencySpan_MHz = .050;
                mSA.ResolutionBandwidth_MHz = mResBW_KHz / 1000.0;
                mSA.ReferenceLevel_dBm = DutPower;

                //Adjust SA Atten to measure Carrier power to +-15dBm
                MeasureCarrierPower();
                // Attenuation is re-set from the measured carrier, because the sweep below looks
                // for spurs far below the carrier. This keeps the SA input near the level it was
                // set for.
                mSaAtten = Math.Max(10 + mCarrierPower, 0);
                mSA.Attenuation_dB = Convert.ToInt32(mSaAtten);

                mSA.FrequencySpan_MHz = mSASpan_MHz;



                IXYGraphProperties graph;
                CreateGraph(out graph, ImpFreqStart, ImpFreqStop);
                // The spur list holds only the current carrier. StoreSpurs and SpurOrder run
                // before the next clear.
                mSpurlist.Clear();

                mSA.ReferenceLevel_dBm = -20;

                IXYCurveProperties curve = GraphingService.GetCurveProperties();
                curve.Label = string.Format("Impurities for Carrier = {0} MHz", mFreqMHz);
                GraphingService.PlotCurveOnGraph(graph, curve);
                curve.SymbolType = SymbolType.X;

                //Incremment meas1 center frequency

                for (mSACenterFreq_MHz = ImpFreqStart; mSACenterFreq_MHz < ImpFreqStop; mSACenterFreq_MHz += mSASpan_MHz)
                {
                    // Cells whose centre lies more than half a span plus 0.5 MHz from the carrier
                    // get one normal sweep. With the 1 MHz span this means centres more than 1 MHz
                    // away. Nearer cells take the fine-resolution branch below.
                    if (Math.Abs(mSACenterFreq_MHz - mFreqMHz) > ((mSASpan_MHz  / 2.0 ) + 0.5))
                    {
                        mSA.Frequency_MHz = mSACenterFreq_MHz;
                        GetSpurs(curve, graph, mSASpan_MHz, mResBW_KHz / 1000.0);
                    }
                    else //Measure Delta Freq at higher resolution near carrier
                    {
                        mSA.ResolutionBandwidth_MHz = 1E-6;
                        mSA.FrequencySpan_MHz = mSASpan_MHz/5.0;

                        
                        // The fine sweep runs until the centre passes the carrier plus half a span
                        // plus 0.5 MHz. That is the first point where the normal sweep applies
                        // again.
                        double startPoint = mFreqMHz + (mSASpan_MHz / 2.0) + 0.5;
                        // Stepping back 0.4 span puts the first fifth-span window's lower edge at
                        // the left edge of the normal cell. With a 1 MHz span, centre X gives
                        // windows starting at and stepping 0.2 MHz.
                        mSACenterFreq_MHz = mSACenterFreq_MHz - (mSASpan_MHz * 0.4);
                        for(; mSACenterFreq_MHz <= startPoint; mSACenterFreq_MHz += (mSASpan_MHz/5.0))
                        {
                            mSA.Frequency_MHz = mSACenterFreq_MHz;
                            GetSpurs(curve, graph, mSASpan_MHz/5.0, 1E-6);
                        }
                        mSA.FrequencySpan_MHz = mSASpan_MHz;
                        mSA.ResolutionBandwidth_MHz = mResBW_KHz / 1000.0;
                        // The centre is now one fine step past the last window. Pulling it back
                        // 0.6 span lets the outer loop's += span put the next normal cell's lower
                        // edge on the last fine window's upper edge, so no strip is skipped.
                        mSACenterFreq_MHz = mSACenterFreq_MHz - (mSASpan_MHz * 0.6);
                    }
                }

                if(FindSpurOrder)
                {
                    SpurOrder();
                }

                StoreSpurs();
            }
            Status = PrimaryOutcome.Passed;
            return Status;
        }

        private void MeasureCarrierPower()
        {
            mSA.Frequency_MHz = mFreqMHz;
            mSA.OperationComplete();
            mCarrierPower = mSAMeas.MakeMeas();
            // The first reading is discarded. The second is taken 3 s later so the source and SA
            // can settle after the frequency change.
            MiscUtils.sleep(3000);

            mCarrierPower = mSAMeas.MakeMeas();
            // A carrier more than 25 dB from DutPower in either direction stops the whole run.
            if (Math.Abs(DutPower - mCarrierPower) > 25)
            {
                throw new Exception(String.Format("Carrier Power too low!! {0} dBm", mCarrierPower));
            }
        }
        private void StoreSpurs()
        {
            string prefix = "Spur Freq (MHz), Offset Freq (MHz), Spur Level (dBc)";
            if (FindSpurOrder)
                prefix += ",Spur Order";

            // There is one file per carrier in the C: root. The RunName prefix keeps runs apart,
            // and a repeated run overwrites the earlier file.
            String filename = "C://" + RunName + "Spurs" + mFreqMHz.ToString() + "MHz.csv";
            StreamWriter myFile = new StreamWriter(filename);
            myFile.WriteLine(prefix);
            for (int i = 0; i < mSpurlist.Count; i++)
            {
                // Each spur is written as three rows: threshold-10 at ±1 Hz around a peak row.
                // This draws a narrow spike when the CSV is plotted, matching PlotSpur.
                string line = mSpurlist[i].Freq_Mhz - 1e-6 + "," + (mSpurlist[i].Offset_MHz - 1e-6) + "," + (mImpurityThreshold - 10);
                myFile.WriteLine(line);

                line = mSpurlist[i].Freq_Mhz + "," + mSpurlist[i].Offset_MHz + "," + mSpurlist[i].Amplitude_dBc;
                if (FindSpurOrder)
                    line += string.Format(",{0}", mSpurlist[i].order);
                myFile.WriteLine(line);

                line = mSpurlist[i].Freq_Mhz + 1e-6 + "," + (mSpurlist[i].Offset_MHz + 1e-6) + "," + (mImpurityThreshold - 10);
                myFile.WriteLine(line);
            }
            myFile.Close();
        }
        private void SpurOrder()
        {
            mSA.FrequencySpan_MHz = .010;
            mSA.ResolutionBandwidth_MHz = 1E-6;
            mSA.SweepTime_s = -1;
            double lastPeak;
            double newPeak;
            double peak1Freq;
            double peak2Freq;
            int peakHop;

            for (int i = 0; i < mSpurlist.Count; i++)
            {
                spur mspur = mSpurlist[i];
                mSA.Frequency_MHz = mspur.Freq_Mhz;
                lastPeak = mSAMeas.MakeMeas();
                // The spur is zoomed only if the narrow-span peak is within 2 dB of the level seen
                // in the sweep. Otherwise it is logged and its order stays 0.
                if (Math.Abs(lastPeak - (mspur.Amplitude_dBc + mCarrierPower)) < 2)
                {
                    peak1Freq = mSA.MarkerReadXAxis();
                    // The carrier is nudged by 5 Hz, since frequencies are in MHz. A spur of order
                    // N then moves by N*5 Hz, so the marker shift in Hz divided by 5 gives the
                    // order.
                    mDut.Frequency_MHz = (mFreqMHz * DutFreqScaling) + .000005;

                    newPeak = mSAMeas.MakeMeas();
                    peak2Freq = mSA.MarkerReadXAxis();

                    if (Math.Abs(lastPeak - newPeak) < 2)
                    {
                        // The divide by 5 assumes MarkerReadXAxis returns Hz. For example, a 15 Hz
                        // shift gives order 3.
                        peakHop = Convert.ToInt32((peak2Freq - peak1Freq) / 5.0);
                        mspur.order = peakHop;
                        mSpurlist[i] = mspur;
                    }
                    else
                    {
                        // If the peak left the 10 kHz window after the 5 Hz nudge, a 1 Hz nudge is
                        // tried instead, so the marker shift in Hz is the order.
                        mDut.Frequency_MHz = (mFreqMHz * DutFreqScaling) + 1e-6;
                        newPeak = mSAMeas.MakeMeas();
                        peak2Freq = mSA.MarkerReadXAxis();
                        if (Math.Abs(lastPeak - newPeak) < 2)
                        {
                            peakHop = Convert.ToInt32(peak2Freq - peak1Freq);
                            mspur.order = peakHop;
                            mSpurlist[i] = mspur;
                        }
                        else
                            throw new Exception("Unable to find spur order, spur dissapeared!");
                    }
                    mDut.Frequency_MHz = mFreqMHz * DutFreqScaling;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestStepFunction, string.Format("Unable to zoom in on spur at {0} MHz to find its order", mspur.Freq_Mhz));
                }
            }
        }
        private void GetSpurs(IXYCurveProperties curve, IXYGraphProperties graph, double span_MHz, double resBW_MHz)
        {
            List<PsgSpurSearch.spur> foundSpurs;
            double WriteTimeStamp = 0.0;

            int numSpurs = this.GetTraceSpurs(out foundSpurs);
            if (numSpurs > 0)
            {
                bool first = true;
                for (int i = 0; i < numSpurs; i++)
                {
                    // This skips peaks within one RBW of an exact multiple of the carrier. For
                    // example, with a 1000 MHz carrier and 10 kHz RBW, a peak at 2000.005 MHz or
                    // at 1999.995 MHz is dropped as a harmonic.
                    if (Math.Abs(foundSpurs[i].Freq_Mhz - Math.Round(foundSpurs[i].Freq_Mhz / mFreqMHz) * mFreqMHz) < (mResBW_KHz/1000.0))
                        continue;
                    mSpurlist.Add(foundSpurs[i]);
                    PlotSpur(graph, curve, foundSpurs[i]);
                }
            }
        }

        private int GetTraceSpurs(out List<PsgSpurSearch.spur> spurs)
        {
            spurs = new List<PsgSpurSearch.spur>();

            string inputString;
            List<string> meas;
            int count = 0;
            mSA.TakeSweep();
            try
            {
                // The peak search threshold is 6 dB below the spur limit in absolute dBm, so peaks
                // near the limit are still returned. The loop below then applies the exact limit.
                inputString = mSA.QueryDevice(String.Format(":CALC:DATA:PEAKS? {0},6,FREQ", ImpurityThreshold + mCarrierPower - 6));
                meas = new List<string>(inputString.Split(','));
                // The reply is a count followed by amplitude,frequency pairs. j steps by 2, so
                // meas[j] is the level in dBm and meas[j+1] is the frequency in Hz.
                count = Convert.ToInt32(Convert.ToDouble(meas[0]));
                meas.RemoveAt(0);
                for (int j = 0; j < meas.Count; j += 2)
                {
                    if (Convert.ToDouble(meas[j]) > ImpurityThreshold + mCarrierPower)
                    {
                        PsgSpurSearch.spur tempspur = new spur();
                        tempspur.Amplitude_dBc = Convert.ToDouble(meas[j]) - mCarrierPower;
                        tempspur.Freq_Mhz = Math.Round(Convert.ToDouble(meas[j + 1]) / 1e6, 6);
                        tempspur.Offset_MHz = Math.Round(tempspur.Freq_Mhz - (mFreqMHz), 6);
                        tempspur.order = 0;
                        // Peaks within 3 kHz of the carrier are treated as the carrier itself and
                        // are not stored.
                        if (Math.Abs(tempspur.Offset_MHz) > .003)
                            spurs.Add(tempspur);
                    }
                }
            }
            catch//not found
            {
                count = 0;
            }
            return (spurs.Count);
        }

        private void PlotSpur(IXYGraphProperties graph, IXYCurveProperties curve, PsgSpurSearch.spur plotSpur)
        {
            GraphingService.AddPointToCurve(graph, curve, plotSpur.Freq_Mhz - 1E-6, mImpurityThreshold-10);
            GraphingService.AddPointToCurve(graph, curve, plotSpur.Freq_Mhz, plotSpur.Amplitude_dBc);
            GraphingService.AddPointToCurve(graph, curve, plotSpur.Freq_Mhz + 1E-6, mImpurityThreshold-10);
        }

        double findResBW()
        {
            double TempRes;
            // Each 10 dB the threshold sits above -80 dBc scales the RBW by 10. For example, a -70
            // threshold gives ×10, and the result is then capped at 0.1 kHz.
            double dBselect = 80 + ImpurityThreshold;
            double Power10 = Math.Pow(10, (dBselect / 10.0));

            // This gives the RBW in kHz that reaches an -80 dBc floor, falling as the carrier
            // rises. For example, at 1000 MHz it is 1/(0.012+0.00924) ≈ 47 kHz.
            mResBw80dbmThreshold = 1 / ((.000012 * mFreqMHz) + .00924); //khz

            TempRes = Math.Min(mResBw80dbmThreshold * Power10, 0.1);


            return (TempRes);
        }
        private void CreateGraph(out IXYGraphProperties graph, double impFreqStart_MHz, double impFreqStop_MHz)
        {
            graph = GraphingService.GetGraphProperties(); // get a new (empty) XY graph
            graph.CurveColorAutoMode = true;
            graph.Title = "T-Bird Spurs at " + mFreqMHz + " MHz";
            graph.Name = graph.Title;
            graph.YAxisLabel = "Impurity level (dBc)";
            graph.XAxisLabel = "Frequency MHz";
            graph.XAxisMin = impFreqStart_MHz;
            graph.XAxisMax = impFreqStop_MHz;
            graph.YAxisMin = ImpurityThreshold-10;
            graph.YAxisMax = -60;
        }
    }
}
