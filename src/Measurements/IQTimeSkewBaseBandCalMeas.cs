using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools;
using System.Diagnostics;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// This cal will measure the magnitude tone array and the IQ gain cal array and then calculate I and Q offsets.
    /// </summary>
    [CalTestAlgorithm(570, "IQ Time Skew BaseBand Cal", OperationTypeEnum.CalibrationOrAdjust, OperationRecoverTypeEnum.Stop)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class IQTimeSkewBaseBandCalMeas : PsgAdjustmentBase
    {
        /// <summary>
        /// The test name. This is used for the measurement setup, pause/resume
        /// and abort dialogs to indicate the test being run.
        /// </summary>
        const string mTestName = "IQ Time Skew BaseBand Cal";

        //Test Standards
        const int Num_tones = 21;           // # of tones generated in Tone File: "I_TONES", "Q_TONES", "IQ_TONES"
        const int Num_conditions = 8;       // # of conditions
        const int Num_filters = 4;               // # of filters (BBG1 filters: 40 MHz, 30 MHz, 21 MHz, 0 Hz (blocked))

        //  # of delta's to calculate arrays to load
        const int CalcDeltaLoop = 6;

        // Measurement wait variables
        const int CirclePtDefaultWait_ms = 40;                      // Default for Debug scope code
        const int CirclePtDefaultScale = 1;                               // Default for Debug scope code

        /// <summary>
        /// The number of values to expect in the attenuation calibration arrays.
        /// </summary>
        const int AttnCalSize = 8;

        // Measurement Conditions
        const double Meas_freqHz = 22E6;
        const double Meas_spanHz = 42E6;
        const double Meas_bwHz = 10E3;
        const double Meas_sweepTimeSec = 1.1;
        const double Meas_amplDbm = 5.0;
        const double Meas_scaleDb = 10.0;

        // Calibration Limits & Setup
        const double Nom_iq_levelV = 0.5;               // this is a fixed setting in FW
        const double RefValueMaxV = 0.20;               // this is more general, but used for IQ paths
        const double Tolerance_g_mux = 0.001;       // This value is in g-mux
        const double Tone_spacingHz = 4e6;              // this is the frequency step between the CW carriers in the QM/IQTONE Arb file.
        const double ZeroSpan_sweepTimeSec = 0.15;
        const double ZeroSpan_IQscaleDb = 2.0;

        // Miscellaneous constants
        const string Cal_source = "IQ_MUX_I";

        const string ConditionString = "BBG1 to P{0} to BB Ext F{1}";
        const string IQMagCalString = "IQ EVM MAG BB1 {0} P{1} EXT F{2}";
        const string IqCalConsts = "IQ CAL CONSTS";
        const string IqBbExtOutFiltFreq = "IQ BB EXT OUT FILT FREQ";
        const string IqTimeskewCalFactors = "IQ TIME SKEW CAL FACTORS";
        const string IAttnCal = "IQ BB I EXT OUT ATTEN";
        const string QAttnCal = "IQ BB Q EXT OUT ATTEN";
        const string FToneFreq = "IQ EVM EXT F{0} FREQ INDEX";

        // IQM variables
        const string IQMCalOn = "IQM: CAL_ON";              // IQM_CAL_ON
        const string IQMIqPolSel = "IQM: IQ_POL_SEL";       // IQM_IQ_POL_SEL
        const string IQMExtOutSel = "IQM: EXT_OUT_SEL";     // IQM_EXT_OUT_SEL
        const string IQMPathSel = "IQM: PATH{0}_SEL";       // IQM_PATH#_SEL
        const string IQMSumSw = "IQM: SUM_SW{0}";           // IQM_SUM_SW#
        const string IQMExtOutIQGain = "IQM: EXT_OUT_{0}_GAIN";                             // IQM_EXT_OUT_#_GAIN
        const string IQMExtOutIQAbus = "IQM: EXT_OUT_{0}_ABUS";   // IQM_EXT_OUT_#_ABUS
        const string IQMExtOutIQFineAdjDac = "IQM: EXT_OUT_{0}_FINE_ADJ_DAC";     // IQM_EXT_OUT_#_FINE_ADJ_DAC

        const string RadioArbGenSine = "RADIO:ARB:GEN:SINE \"{0}\",{1},{2},{3}";
        const string RadioArbWave = "RADIO:ARB:WAV \"{0}\"";
        const string RadioArbClockSrate = "RADIO:ARB:CLOCK:SRATE {0}";
        const string RadioArbStateOnOff = "RADIO:ARB:STATE {0}";

        const string SourceRadio1MtoneArbSetupTable = "SOURCE:RADIO1:MTONE:ARB:SETUP:TABLE {0},{1}";
        const string SourceRadio1MtoneArbSetupTableRow = "SOURCE:RADIO1:MTONE:ARB:SETUP:TABLE:ROW {0},{1},{2},{3}";
        const string SourceRadio1MtoneArbSetupStore = "SOURCE:RADIO1:MTONE:ARB:SETUP:STORE \"{0}\"";
        const string SourceRadio1MtoneArbSetup = "SOURCE:RADIO1:MTONE:ARB:SETUP \"{0}\"";
        const string SourceRadio1MtoneArbStateOnOff = "SOURCE:RADIO1:MTONE:ARB:STATE {0}";  //ON|OFF
        const string SourceDmSource1Ext = "SOURCE:DM:SOURCE1 EXT";
        const string SourceDmSkewStateOnOff = "SOURCE:DM:SKEW:STATE {0}";  //ON|OFF
        const string SourceDmSource1Bbg1 = "SOURCE:DM:SOURCE1 BBG1";
        const string SourceDmExtSourceBbg1 = "SOURCE:DM:EXT:SOURCE BBG1";
        const string SourceDmBbfilter = "SOURCE:DM:BBFILTER {0}";
        const string SourceDmIqadStateOn = "SOURCE:DM:IQAD:STATE ON";
        const string SourceDmIqadExtGain = "SOURCE:DM:IQAD:EXT:GAIN {0}";

        const string DiagBbg1DelayNs = "DIAG:BBG1:DELAY {0} NS";
        const string DiagBbg1DelayStateOnOff = "DIAG:BBG1:DELAY:STATE {0}";  //ON|OFF
        const string DiagBlocAbus = "DIAG:BLOC:ABUS \"{0}\"";

        private FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers m_helpers = null;

        /// <summary>
        /// Backup of the current calibration value
        /// </summary>
        private double[] Iq_cal_consts = null;
        private double[] IQFiltFreq = null;

        private int ExtOut;
        private int I_f_adj_dac;
        private int Q_f_adj_dac;
        private int Num_elements;
        private int Num_tones_rf;       // # of RF tones generated in Tone File
        private int Num_tones_bb;       // # of BB tones measured
        private int Path1;
        private int Path2;
        private int Tone_group_prev;    // group of tones that were previously used
        private int Tone_group_crnt;    // group of tones to be used for this filter and condition
        private int Wait_time_ms;

        private double K0; 
        private double[] Tone_beta;
        private double[] Iq_tone_ampl_db;
        private double[] I_tone_ampl_db;
        private double[] Q_tone_ampl_db;
        private double[] Orig_IAttn_cal = null;
        private double[] IAttn_cal = null;
        private double[] Orig_QAttn_cal = null;
        private double[] QAttn_cal = null;
        private double[] Orig_Iq_time_skew_cf = null;
        private double[] Iq_time_skew_cf = null;

        private enum Filter { F1, F2, F3, F4 }
        private enum HwCtrlFunction {AbusNode}


        [Resource(ResourceKind.RFSource, "SpecAn", true)]
        private ISpectrumAnalyzer SAControl = null;

        bool m_test_Successful = false;

        private bool CheckItErr = true;
        private int[] CalIndexPtr = new int[Num_conditions];
        private double Period = double.NaN;
        private double Avgs = double.NaN;
        private double I_RefValue = double.NaN;
        private double Q_RefValue = double.NaN;
        private double TimeSkew_NS = 0.0;
        private double Tolerance = 3.0;
        private double Iq_ext_attn = 0.0;
        private double IMaxTone = 0.0;
        private double QMaxTone = 0.0;
        private double ToneFreq = double.NaN;
        private double Max_tone_ampl = double.NaN;
        private double[] Delta = new double[CalcDeltaLoop];
        private string[] Conditions = new string[Num_conditions];
        private string[] I_mag_cal = new string[Num_conditions];
        private string[] Q_mag_cal = new string[Num_conditions];
        private double[][] Orig_Tone_freq = new double[Num_filters][];
        private double[][] Tone_freq = new double[Num_filters][];
        private double[,][] Orig_I_tone_ampl_ln = new double[Num_filters, Num_conditions][];
        private double[,][] I_tone_ampl_ln = new double[Num_filters, Num_conditions][];
        private double[,][] Orig_Q_tone_ampl_ln = new double[Num_filters, Num_conditions][];
        private double[,][] Q_tone_ampl_ln = new double[Num_filters, Num_conditions][];

        /// <summary>
        /// Main Constructor
        /// </summary>
        public IQTimeSkewBaseBandCalMeas(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        /// <summary>
        /// Standard Constructor
        /// </summary>
        public IQTimeSkewBaseBandCalMeas()
        {
        }

        /// <summary>
        /// Called before the UserSetup method, GPIB is not assigned.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            SAControl = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Called for user test setup. GPIB is assigned.
        /// This is for resource setup, caching GPIB queries is often helpful as well.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            #region Check FW version
            // The firmware revision is compared as a string, not numerically.
            if (((IInstrument)this.mDut).FWRev.CompareTo("C.03.10") < 0)
                throw new Exception("The firmware version must be newer than C.03.10 to perform the timing skew calibration");
            #endregion

            #region Standard Setups
            PauseService.Check(this);

            //Some of the below write strings are not treated as discrete setup phases,
            //Do not use the measurement set up service for these types of phases.
            mDut.PowerOnPreset();
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceDmSkewStateOnOff, "OFF"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));

            ((ISourceAdjustment)mDut).WriteDevice(string.Format(RadioArbGenSine, "SINE_IQ", 20, 1, "IQ"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(RadioArbWave, "SINE_IQ"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(RadioArbClockSrate, 80000000));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(RadioArbStateOnOff, "ON"));

            SAControl.Preset();
            SetupSpectrumAnalyzer(15);
            SAControl.InputCouplingDCState = true;
            SAControl.NumAverages = 0;
            SAControl.TakeSweep();
            SAControl.MarkerType = "Normal";
            SAControl.MarkerToPeak();
            SAControl.SweepContinuousState = false;
            SAControl.ReferenceLevel_dBm = Meas_amplDbm;
            PauseService.Check(this);
            ((IInstrument)mDut).ClearErrorQueue();
            #endregion

        }//end UserSetup

        protected override void UserCleanup()
        {
            #region Failsafe Restoration of Original Cal Constants
            // Each table is restored only if its backup was read, so a failure part-way through
            // rewrites just the tables this run reached.
            if (!this.m_test_Successful)
            {
                try
                {
                    if (null != Orig_IAttn_cal)
                        Helpers.PutCalibrationArray(IAttnCal, Orig_IAttn_cal);
                    if (null != Orig_QAttn_cal)
                        Helpers.PutCalibrationArray(QAttnCal, Orig_QAttn_cal);

                    for (int x1 = (int)Filter.F1; x1 <= (int)Filter.F4; ++x1)
                    {
                        if (null != Orig_Tone_freq[x1])
                            Helpers.PutCalibrationArray(string.Format(FToneFreq, (x1 + 1)), Orig_Tone_freq[x1]);

                        // I_mag_cal and Q_mag_cal are filled in the run method. A non-null backup
                        // implies they are already set.
                        for (int i = 0; i < Num_conditions; i++) // 8 measurement cases
                        {
                            if (null != Orig_I_tone_ampl_ln[x1,i])
                                Helpers.PutCalibrationArray(I_mag_cal[i], Orig_I_tone_ampl_ln[x1, i]);
                            if (null != Orig_Q_tone_ampl_ln[x1,i])
                                Helpers.PutCalibrationArray(Q_mag_cal[i], Orig_Q_tone_ampl_ln[x1, i]);
                        }
                    }

                    if (null != Orig_Iq_time_skew_cf)
                        Helpers.PutCalibrationArray(IqTimeskewCalFactors, Orig_Iq_time_skew_cf);
                }
                catch (Exception ex)
                {
                    // A restore failure replaces any earlier error, with the restore error as the
                    // inner exception.
                    throw new Exception("Could not restore the calibration arrays to the instrument.", ex);
                }
            }
            #endregion

            base.UserCleanup();
        } //end UserCleanup

        #region Test UserRun
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // Validate input
            if (vars != null && vars.Length != 0)
            {
                // This step takes no arguments; any non-empty argument list is rejected.
                throw new Exception("Unexpected arguments passed to run method for IQ Time Skew BaseBand Cal");
            }

            bool continueTesting = PerformIQTimeSkewBaseBandCal();
            UpdateStatus(continueTesting);
            return Status;
        }

        /// <summary>
        /// Runs the attenuation cal first, then the per-filter time skew and tone magnitude cal. It
        /// returns true only by reaching the end; any failure is thrown, which leaves
        /// m_test_Successful false so UserCleanup writes the backed-up tables back.
        /// </summary>
        private bool PerformIQTimeSkewBaseBandCal()
        {

            /* The first portion of this test finds the magnitude and phase reference values.  
             * Next, it finds the I and Q attn calibration values.
             * 
             * To complete the magnitude and phase calibration values of the I and Q attn.
             * the second portion of this calibration runs through 8 test conditions. 
             * Each tone in the IQ test tone array is tested to see where no digital harmonics are present,
             * while minimizing the ACLR for each instance.  The timeskew slider value that is set (in ns)
             * at this point is the corrected timeskew value in that condition. Once all the timeskew
             * values are found, the cal factors are loaded. A Dot product algorithm is used to calculate 
             * the amplitude of each tone under test in each test case.  The amplitudes are used to calculate 
             * the phase and magnitude of the I and Q attn.
             */

            //FIRST PORTION: Magnitude and Phase of I and Q cal values
            IQMAttnCal();

            // Do not know why we need to do an extra instrument preset at this location, but if it is not meant, the Ipath calibrations will not pass
            ((IInstrument)mDut).Reset();

            //SECOND PORTION: I & Q offset measurements

            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceDmSkewStateOnOff, "OFF"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));

            // The working time skew array is read here, but the backup is only taken just before
            // the single write at the end, so the restore copy matches what was on the instrument.
            Iq_time_skew_cf = Helpers.GetCalibrationArray(IqTimeskewCalFactors);
            IQFiltFreq = Helpers.GetCalibrationArray(IqBbExtOutFiltFreq);

            int test_filters = 0;                               // Number of unblocked filters
            int steps;

            // Determine the number of unblocked filters
            foreach (double FiltVal in IQFiltFreq)
            {
                // A value of -1 marks a blocked filter. Only unblocked filters count toward
                // progress.
                if (FiltVal != -1) test_filters++;
            }

            // Each filter serves Num_conditions / Num_filters = 2 conditions (paths P1 and P2),
            // plus one step. For example, two unblocked filters give 2 * 2 + 1 = 5 steps.
            steps = (test_filters * (Num_conditions / Num_filters)) + 1;
            this.SetProgressBarTotalSteps(steps);

            // Builds the 8 conditions in path-major order: k = 0..3 are P1 with F1..F4, and k =
            // 4..7 are P2 with F1..F4. CalIndexPtr[k] = k + 2 places each result at time skew slot
            // k + 1, which leaves slot 0 for the value set at the end.
            int k = 0;
            for (int i = 1; i <= Num_filters / 2; i++)
            {
                for (int j = 1; j <= Num_filters; j++)
                {
                    CalIndexPtr[k] = k + 2;
                    Conditions[k] = string.Format(ConditionString, i, j);
                    I_mag_cal[k] = string.Format(IQMagCalString, "I", i, j);
                    Q_mag_cal[k] = string.Format(IQMagCalString, "Q", i, j);
                    k++;
                }
            }

            Tone_group_prev = 0;
            // Both counts come from Meas_scaleDb = 10: 20 RF tones and 11 baseband tones. Changing
            // the display scale therefore changes the tone counts and array sizes.
            Num_tones_rf = (int)Math.Round(Meas_scaleDb) * 2;       // RF tone span = 11 tones; default setting BW = 10 MHz
            Num_tones_bb = (int)Math.Round(Meas_scaleDb) + 1;       // BB tone span = 11 tones; default setting BW = 20 MHz

            Iq_tone_ampl_db = new double[Num_tones_bb];

            I_tone_ampl_db = new double[Num_tones_bb];

            Q_tone_ampl_db = new double[Num_tones_bb];

            Tone_beta = new double[Num_tones_bb];

            #region Measure offset for each filter path
            PauseService.Check(this);

            // Walk through each filter(F1, F2, F3, F4)
            for (int i1 = 1; i1 <= Num_filters; i1++)
            {
                int j = i1 - 1;
                // Only 0 (through) and 40 MHz are measured. -1 is skipped, and any other value
                // throws in the else branch.
                if ((IQFiltFreq[j] == 0)
                    || (IQFiltFreq[j] == 40E6)) //Filter is enabled
                {
                    Tone_group_crnt = 1;        // Assume group "1" for Path#1 and paths to filters without attenuation

                    // Find original cal freq for each filter
                    Orig_Tone_freq[j] = Helpers.GetCalibrationArray(string.Format(FToneFreq, i1));
                    Tone_freq[j] = new double[Orig_Tone_freq[j].Length];
                    Orig_Tone_freq[j].CopyTo(Tone_freq[j],0);
                    PauseService.Check(this);

                    // Cal for the carrier must be zero
                    Tone_freq[j][0] = 0;
                    for (int k1 = 2; k1 <= Num_tones_bb; k1++)
                    {
                        int m = k1 - 1;
                        // With Num_tones = 21 and Num_tones_rf = 20 the else branch runs, giving
                        // 0, 4, 8, ... 40 MHz for indices 0..10 at 4 MHz spacing.
                        if (Num_tones == Num_tones_rf)
                            Tone_freq[j][m] = ((k1 - 0.5) - 1) * Tone_spacingHz;
                        else
                            Tone_freq[j][m] = (k1 - 1) * Tone_spacingHz;
                    }
                    PauseService.Check(this);

                    //put cal constants related to this filter
                    Helpers.PutCalibrationArray(string.Format(FToneFreq, i1), Tone_freq[j]);
                    PauseService.Check(this);

                    //check if tonefiles need to be loaded
                    if (Tone_group_crnt != Tone_group_prev)
                    {
                        //load tone file - down load the I, Q, and IQ tones
                        MakeToneFiles();

                        Tone_group_prev = Tone_group_crnt;  //Save group number
                    }

                    // Measure every test case that needs this filter
                    // Here Ext F<i> matches the substring "F<i>", with i=1 meaning F1, etc.
                    for (int i2 = 1; i2 <= Num_conditions; i2++)
                    {
                        int k1 = i2 - 1;
                        // Matches conditions for this filter by the substring "Ext F" plus the
                        // filter number. This relies on filter numbers staying single digit, so
                        // that F1 never matches F10.
                        if (Conditions[k1].IndexOf("Ext F" + i1) > -1)
                        {
                            base.IncrementProgress();
                            // The firmware is expected to select path 1 with ext out 0, or path 2
                            // with ext out 1. Any other readback throws rather than measuring a
                            // wrong route.
                            if (Conditions[k1].IndexOf("P1") >= 0) //for the pathway P1
                            {
                                //Path1 = 2 and Ext Out = 0
                                ((ISourceAdjustment)mDut).WriteDevice(SourceDmSource1Bbg1);
                                ExtOut = Helpers.GetDACValue(IQMExtOutSel);
                                Path1 = Helpers.GetDACValue(string.Format(IQMPathSel, 1));
                                if ((ExtOut != 0) || (Path1 != 0))
                                    throw new Exception("Incorrect Path1 hardware setup by firmware");
                            }
                            else
                            {
                                //Path2 = 5 and Ext Out = 1
                                ((ISourceAdjustment)mDut).WriteDevice(SourceDmSource1Bbg1);
                                ((ISourceAdjustment)mDut).WriteDevice(SourceDmExtSourceBbg1);
                                ((ISourceAdjustment)mDut).WriteDevice(SourceDmSource1Ext);

                                ExtOut = Helpers.GetDACValue(IQMExtOutSel);
                                Path2 = Helpers.GetDACValue(string.Format(IQMPathSel, 2));
                                if ((ExtOut != 1) || (Path2 != 0))
                                    throw new Exception("Incorrect Path2 hardware setup by firmware");
                            }

                            // A filter value of 0 selects the through setting; otherwise the value
                            // is sent as a frequency.
                            if (IQFiltFreq[j] == 0)
                                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceDmBbfilter, "THR"));
                            else
                                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceDmBbfilter, IQFiltFreq[j]));

                            // needs 200ms delay between setting the value and making a measurement
                            System.Threading.Thread.Sleep(200);

                            //Min: attenuate the BBG1 output to find max amplitude of tone
                            SAControl.TakeSweep();

                            #region Align the spurs to constant by adjusting ext IQ gain
                            //NOTE: The BBG1 path should have better performance than BBG2 since it uses DACs with higher sampling rate

                            Tolerance = 0.030;  //in dB
                            Iq_ext_attn = 0;

                            #region Find the first tone immediately following carrier
                            // The ext gain search minimises the first tone above the carrier. Its
                            // setup callback also forces the delay to 0 ns, so that gain and skew
                            // are aligned independently.
                            ToneFreq = Tone_freq[j][1];  //Use the first tone to align to based on the datasheet.
                            // Attenuate the IQ output signal to find the max amplitude of tone
                            Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMax.FindMinMaxRoutine(     // this is driven to get to the minimum amplitude of the tone in the frequency spectrum
                                Tolerance, ref Iq_ext_attn, 100,
                                new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMaxMeasureValue(FindMinMax_MeasureIQExtAttn),
                                new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMaxSetupValue(FindMinMax_SetupIQExtAttn));
                            #endregion

                            //Max: set BBG1 output to backed-off value
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, SourceDmIqadExtGain, Iq_ext_attn));
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));
                            #endregion

                            #region Align data in QAM tone flat portion by adjusting timeskew independently of ext gain
                            // The search range is set by the setup callback to -5..5 ns with a
                            // Tolerance_g_mux precision of 0.001. The Tolerance value here is only
                            // passed into the search call.
                            Tolerance = 0.003;  //1ps resolution
                            TimeSkew_NS = 0.0;

                            // In the flat portion, the block diagram shows the tone amplitudes appearing the same based
                            // on their datasheet
                            ToneFreq = 30E6;

                            // Adjust BBG1 time skew to null spurs
                            Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMax.FindMinMaxRoutine(
                                Tolerance, ref TimeSkew_NS, 100,
                                new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMaxMeasureValue(FindMinMax_MeasureIQTimeSkewBBG1),
                                new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.FindMinMaxSetupValue(FindMinMax_SetupIQTimeSkewBBG1));

                            //Get the write value from the time skew slider. Save the rounded value.
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, DiagBbg1DelayNs, TimeSkew_NS));
                            // Stored rounded to 3 decimals, i.e. 1 ps, in slot CalIndexPtr[k1] - 1
                            // = k1 + 1.
                            Iq_time_skew_cf[(CalIndexPtr[k1]) - 1] = Math.Round(TimeSkew_NS, 3);

                            #endregion

                            // Load up IQ Tones
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "IQ_TONES"));
                            // Waits 5 s after each tone file change before measuring.
                            System.Threading.Thread.Sleep(5000);

                            // Setup the SA to measure the first tone after carrier
                            SetupSpectrumAnalyzerZeroSpan(ZeroSpan_IQscaleDb); //set scale for dot product
                            MeasureToneAmplitude(j, ref Iq_tone_ampl_db);

                            // Load up I Tones
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "I_TONES"));
                            System.Threading.Thread.Sleep(5000);

                            // Setup SA to measure the pilot tone
                            SetupSpectrumAnalyzerZeroSpan(1); //set scale for dot product
                            MeasureToneAmplitude(j, ref I_tone_ampl_db);

                            // Load up Q tones
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "Q_TONES"));
                            System.Threading.Thread.Sleep(5000);

                            // Setup SA to measure the pilot tone
                            MeasureToneAmplitude(j, ref Q_tone_ampl_db);

                            // reset the SA
                            SetupSpectrumAnalyzer(Meas_amplDbm);

                            // load IQ Tones
                            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "IQ_TONES"));

                            #region Scale the magnitude calibration arrays
                            // Grab the original cal amps for given catagory
                            Orig_I_tone_ampl_ln[j,k1] = Helpers.GetCalibrationArray(I_mag_cal[k1]);
                            Orig_Q_tone_ampl_ln[j,k1] = Helpers.GetCalibrationArray(Q_mag_cal[k1]);

                            I_tone_ampl_ln[j,k1] = new double[Orig_I_tone_ampl_ln[j,k1].Length];
                            Q_tone_ampl_ln[j,k1] = new double[Orig_Q_tone_ampl_ln[j,k1].Length];

                            Orig_I_tone_ampl_ln[j,k1].CopyTo(I_tone_ampl_ln[j,k1],0);
                            Orig_Q_tone_ampl_ln[j,k1].CopyTo(Q_tone_ampl_ln[j,k1],0);

                            PauseService.Check(this);

                            for (int j1 = 0; j1 <= (Num_tones_bb - 1); j1++)
                            {
                                //Convert tone amplitude from dB to natural units
                                I_tone_ampl_ln[j,k1][j1] = Math.Pow(Meas_scaleDb, (I_tone_ampl_db[j1] / 20));
                                Q_tone_ampl_ln[j,k1][j1] = Math.Pow(Meas_scaleDb, (Q_tone_ampl_db[j1] / 20));
                                // Tone_beta is the Q/I amplitude ratio per tone. Index 0 equals
                                // index 1 because MeasureToneAmplitude copies the first tone into
                                // the carrier slot.
                                Tone_beta[j1] = Q_tone_ampl_ln[j,k1][j1] / I_tone_ampl_ln[j,k1][j1];
                            }
                            IMaxTone = 0.0;
                            QMaxTone = 0.0;
                            // find IMaxTone
                            for (int j2 = 0; j2 <= (I_tone_ampl_ln[j,k1].Length - 1); j2++)
                            {
                                I_tone_ampl_ln[j,k1][j2] = I_tone_ampl_ln[j,k1][j2] * Tone_beta[0];
                                if (IMaxTone < I_tone_ampl_ln[j,k1][j2])
                                    IMaxTone = I_tone_ampl_ln[j,k1][j2];
                            }
                            for (int j3 = 0; j3 <= Tone_beta.Length - 1; j3++)
                                Tone_beta[j3] = Tone_beta[j3] / Tone_beta[0];

                            // find QMaxTone
                            for (int i3 = 0; i3 <= (Q_tone_ampl_ln[j,k1].Length - 1); i3++)
                            {
                                if (QMaxTone < Q_tone_ampl_ln[j,k1][i3])
                                    QMaxTone = Q_tone_ampl_ln[j,k1][i3];
                            }
                            // Both tables are divided by the larger of the two maxima and rounded
                            // to 4 decimals, so the largest entry becomes 1.0 and the rest are at
                            // or below it.
                            Max_tone_ampl = (IMaxTone > QMaxTone) ? IMaxTone : QMaxTone;

                            for (int i3 = 0; i3 <= (I_tone_ampl_ln[j,k1].Length - 1); i3++)
                                I_tone_ampl_ln[j,k1][i3] = Math.Round(I_tone_ampl_ln[j,k1][i3] / Max_tone_ampl, 4);
                            for (int i3 = 0; i3 <= (Q_tone_ampl_ln[j,k1].Length - 1); i3++)
                                Q_tone_ampl_ln[j,k1][i3] = Math.Round(Q_tone_ampl_ln[j,k1][i3] / Max_tone_ampl, 4);
                            #endregion

                            PauseService.Check(this);

                            Helpers.PutCalibrationArray(I_mag_cal[k1], I_tone_ampl_ln[j,k1]);
                            PauseService.Check(this);
                            Helpers.PutCalibrationArray(Q_mag_cal[k1], Q_tone_ampl_ln[j,k1]);
                            PauseService.Check(this);

                        } //end for each condition for one filter element
                    } //end for each condition in filter array

                } //end filter enabled check
                else
                {
                    if (IQFiltFreq[j] != -1)
                        throw new Exception(string.Format("({0}) is an unrecongnized filter frequency", IQFiltFreq[j]));
                }
            } //end for each filter
            #endregion
            PauseService.Check(this);

            //restore original defaults for time skew
            Orig_Iq_time_skew_cf = Helpers.GetCalibrationArray(IqTimeskewCalFactors);

            // Slot 0 is fixed at 1.0; the measured skews occupy slots 1..8.
            Iq_time_skew_cf[0] = 1.0;
            Helpers.PutCalibrationArray(IqTimeskewCalFactors, Iq_time_skew_cf);

            //Send SCPI commands to disable the SA and arb file
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "OFF"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceDmSkewStateOnOff, "ON"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbStateOnOff, "OFF"));
            ((IInstrument)mDut).ClearErrorQueue();
            #endregion

            // Only set after every table has been written, so any earlier exception triggers the
            // restore in UserCleanup.
            m_test_Successful = true;           // passes test
            return m_test_Successful;
        } //end IQTimeSkewBaseBandCalMeas code

        /// <summary>
        /// alters Ext_Gain_I and measures result with PMs
        /// </summary>
        /// <returns>result of measurement</returns>
        private double MinimizeOffset_ExtIFAdj(double criteria, ref double slope)
        {
            PauseService.Check(this);

            // Setup Ext Gain
            Helpers.SetDACValue(string.Format(IQMExtOutIQFineAdjDac, "I"), (int)criteria);

            // The wait is needed so that the system can settle after writing to Ext_Gain
            System.Threading.Thread.Sleep(Wait_time_ms);

            // Read the scope value
            return Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.IDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI, (int)Avgs, Period, Wait_time_ms);
        }

        /// <summary>
        /// alters Ext_Gain_Q and measures result with PMs
        /// </summary>
        /// <returns>result of measurement</returns>
        private double MinimizeOffset_ExtQFAdj(double criteria, ref double slope)
        {
            PauseService.Check(this);

            // Setup Ext Gain
            Helpers.SetDACValue(string.Format(IQMExtOutIQFineAdjDac, "Q"), (int)criteria);

            // The wait is needed so that the system can settle after writing to Ext_Gain
            System.Threading.Thread.Sleep(Wait_time_ms);

            // Read the scope value
            return Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.QDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI, (int)Avgs, Period, Wait_time_ms);
        }

        /// <summary>
        /// Setups the SA for QAM data
        /// </summary>
        private void FindMinMax_SetupIQTimeSkewBBG1(ref double lower, ref double upper, ref double precision, ref bool maximum)
        {
            // The skew search spans -5..5 ns. The analyzer is centred on ToneFreq with the full 42
            // MHz span.
            lower = -5;
            upper = 5;
            precision = Tolerance_g_mux;
            maximum = false;

            // Setup the SA to measure the first tone after carrier
            SAControl.Frequency_MHz = ToneFreq / 1E6;
            SAControl.ResolutionBandwidth_MHz = 0.01;
            SAControl.FrequencySpan_MHz = Meas_spanHz / 1E6;
            SAControl.SweepTime_s = Meas_sweepTimeSec;
        }
        /// <summary>
        /// sets new setting and measures secondary result (SA, time skew, etc.)
        /// </summary>
        private double FindMinMax_MeasureIQTimeSkewBBG1(double setting, bool maximum)
        {
            PauseService.Check(this);

            // Setup skew delay
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, DiagBbg1DelayNs, setting));

            // The wait is needed so that the system can settle after writing to Ext_Gain
            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 0, 200));

            // take peak of 10 samples
            int numTries = 10;
            double question = FindSAPeak(numTries);

            // Negated when maximising so that the search always minimises.
            if (maximum)
                question *= -1;

            return question;
        }
        /// <summary>
        /// Setups the SA for QAM data
        /// </summary>
        private void FindMinMax_SetupIQExtAttn(ref double lower, ref double upper, ref double precision, ref bool maximum)
        {
            lower = -5;
            upper = 5;
            precision = 0.010;  //dB
            maximum = false;

            // Setup the SA to measure the first tone after carrier
            SAControl.Frequency_MHz = ToneFreq / 1E6;
            // The narrow 1 MHz span is used for resolution around the single tone.
            SAControl.FrequencySpan_MHz = 1;                    //for max resolution for our approximately 1 MHz spacing
            SAControl.ResolutionBandwidth_MHz = 0.01;
            SAControl.SweepTime_s = Meas_sweepTimeSec;

            ((ISourceAdjustment)mDut).WriteDevice(SourceDmIqadStateOn);
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));

            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayNs, 0));
        }

        /// <summary>
        /// sets new setting and measures secondary result (SA, time skew, etc.)
        /// </summary>
        private double FindMinMax_MeasureIQExtAttn(double setting, bool maximum)
        {
            PauseService.Check(this);

            ((ISourceAdjustment)mDut).WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, SourceDmIqadExtGain, setting));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));
            // The wait is needed so that the system can settle after writing the attn
            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 0, 200));

            //extra noise on initial setup - measurements for IQ may be off because of this
            int numTries = 1;              //firmware change was made - 2 is not needed
            double question = FindSAPeak(numTries);

            if (maximum)
                question *= -1;

            return question; 
        }

        private FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers Helpers
        {
            get
            {
                // Created on first use, because mDut is only available after setup.
                if (m_helpers == null)
                    m_helpers = new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers(this.mDut);

                return m_helpers;
            }
        }

        private void HardwareControl8200(HwCtrlFunction Func, string Com1, string Com2)
        {
            switch (Func)       // IQ hardware control
            {
                case HwCtrlFunction.AbusNode:
                    ((ISourceAdjustment)this.mDut).WriteDevice(string.Format(DiagBlocAbus, Com1));
                    break;
                default:
                    break;
            }
        }

        // Calculate and fill array with original delta calculation methodolgy
        // Calculation proved to be correct implementation by code inspection
        private void CalculateDeltasAndFillArray(double[] Deltas, double K0, out double[] CalArray)
        {
            CalArray = new double[AttnCalSize];

            // Delta 1
            double D1 = (Deltas[1] - Deltas[0]);

            // Delta 0 - defined as 0
            double D0 = 0.0;

            // Delta 2
            double D2 = ((Deltas[1] - Deltas[2]) / 2);

            // Delta 3
            double D3 = ((Deltas[2] - Deltas[3] + D2) / 2);

            // Delta 4
            double D4 = ((Deltas[3] - Deltas[4] + D3) / 2);

            // Delta 5
            double D5 = ((Deltas[4] - Deltas[5] + D4) / 2);

            // Delta 6
            double D6 = (Deltas[5] + D5);

            //Fill array to save
            CalArray[0] = K0;
            CalArray[1] = D6;
            CalArray[2] = D5;
            CalArray[3] = D4;
            CalArray[4] = D3;
            CalArray[5] = D2;
            CalArray[6] = D0;
            CalArray[7] = D1;
        }/* end CalculateDeltas  */


        /// <summary>
        /// Helper function to encapsulate the 8200 HW shift for position 1 - 4
        /// </summary>
        private void SetCirclePoint(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointPosition Position, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode Mode)
        {
            Helpers.SetCirclePoint(Position, Mode, new TimeSpan(0, 0, 0, 0, CirclePtDefaultWait_ms),
                CirclePtDefaultScale);
        } //end SetCirclePoint

        /// <summary>
        /// This function makes repeated calls to find the SA peak.
        /// The function returns the maximum value found by repeatedly
        /// measuring the maximum of a spectrum.
        /// </summary>
        /// <param name="numTries">The number of times to make a peak measurement.</param>
        private double FindSAPeak(int numTries)
        {
            double maxValue = -999;
            double peakValue;

            // The loop runs numTries + 1 sweeps (n = 0..numTries), so numTries = 1 takes two
            // sweeps and 10 takes eleven. The largest marker reading is returned, starting from
            // -999.
            for (int n = 0; n <= numTries; ++n)
            {
                SAControl.TakeSweep();
                SAControl.MarkerToPeak();
                peakValue = SAControl.MarkerRead();

                if (maxValue < peakValue)
                    maxValue = peakValue;
            }

            peakValue = maxValue;
            return maxValue;
        }

        private void IQMAttnCal()
        {
            // Extract IQM cal parameters
            Iq_cal_consts = Helpers.GetCalibrationArray(IqCalConsts);
            Num_elements = Iq_cal_consts.Length;

            // A zero period in IQ CAL CONSTS is taken to mean the array was never defaulted.
            // Period, Avgs and Wait_time_ms all come from its first three entries, so the array
            // must hold at least three values.
            if (Iq_cal_consts[0] == 0)
                throw new Exception("IQ CAL CONSTS array is not properly defaulted.");

            Period = Iq_cal_consts[0];
            Avgs = Iq_cal_consts[1];
            Wait_time_ms = (int)Iq_cal_consts[2];

            // Configure IQ hardware
            Helpers.InitIQMux(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.InitIQMuxCondition.Default,
                FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.InitIQMuxMux.A);

            Helpers.SetDACValue(String.Format(IQMPathSel, 1), 2);
            Helpers.SetDACValue(String.Format(IQMPathSel, 2), 5);
            Helpers.SetDACValue(IQMExtOutSel, 0);

            Helpers.SetDACValue(String.Format(IQMSumSw, 1), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 2), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 3), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 4), 3);

            Helpers.SetDACValue(IQMIqPolSel, 0);
            Helpers.SetDACValue(IQMCalOn, 1);
            Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "I"), 0);
            Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "Q"), 0);

            // position = "circle point 1" 
            SetCirclePoint(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointPosition._1, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI);
            HardwareControl8200(HwCtrlFunction.AbusNode, String.Format(IQMExtOutIQAbus, "I"), null);

            // Set the fine dac to midscale
            Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "I"), 4096);
            System.Threading.Thread.Sleep(Wait_time_ms);

            // Measure I relative to Q and negate it (because we measure I relative to Q, but actually want the negative)
            I_RefValue = -1 * (Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.IDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI));

            // Check if the measured reference value is in range
            if (Math.Abs(I_RefValue - Nom_iq_levelV) > RefValueMaxV)
            {
                throw new Exception(string.Format("The I reference value measured is out of expected range. Limit is <= {0}, Measured value is {1}.", RefValueMaxV, I_RefValue));
            }

            // The fine DAC starts at 3/4 of its 14-bit range before minimising, after the
            // reference was read at midscale (4096).
            I_f_adj_dac = 12288; // 3/4 * 2^14
            Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "I"), I_f_adj_dac);

            // Minimize the offset
            double slope = 0;

            // Calibration tolerance is in g-mux units, not volts or dB

            double answer = double.NaN;
            CheckItErr = true;
            I_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(I_RefValue, I_f_adj_dac, ref slope, Tolerance_g_mux, CheckItErr, 16383, 0, 35, ref answer, new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffsetMeasureValue(MinimizeOffset_ExtIFAdj));

            // A2 Value and store 
            K0 = (int)Math.Round(((I_f_adj_dac + 8192 - 4096) / 2.0));

            PauseService.Check(this);

            // Now for the calibration levels (test point 1 - 6)
            for (int j = 1; j <= CalcDeltaLoop; j++)
            {
                int k1 = j - 1;

                // Setup Ext Gain to I_f_adj_dac which is the nominal Ext Gain for zero Ext Attenuation
                Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "I"), (int)K0);
                // j = 1 sets Ext_Gain = 2^(7-1-1) = 32; j = 2 sets 16
                Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "I"), (int)Math.Pow(2, 7 - j - 1));

                // The wait is needed so that the system can settle after writing to Ext_Gain
                System.Threading.Thread.Sleep(Wait_time_ms);

                // Measure I
                I_RefValue = Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.IDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI);
                Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "I"), (int)Math.Pow(2, (7 - j - 1)) - 1);

                // The wait is needed so that the system can settle after writing to Ext_Gain
                System.Threading.Thread.Sleep(Wait_time_ms);

                // Minimize the offset
                answer = double.NaN;
                CheckItErr = true;
                I_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(I_RefValue, I_f_adj_dac, ref slope, Tolerance_g_mux, CheckItErr, 16383, 0, 35, ref answer, new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffsetMeasureValue(MinimizeOffset_ExtIFAdj));
                // Delta[k1] is the fine DAC shift needed at this gain step, relative to K0.
                // I_f_adj_dac carries over as the start point for the next step.
                Delta[k1] = I_f_adj_dac - K0; 
            }

            // Calculate values to fill array
            CalculateDeltasAndFillArray(Delta, K0, out IAttn_cal);
            PauseService.Check(this);

            //Get a backup of the original I attn cal, and store this new array
            Orig_IAttn_cal = Helpers.GetCalibrationArray(IAttnCal);
            Helpers.PutCalibrationArray(IAttnCal, IAttn_cal);

            PauseService.Check(this);

            // position = "circle point 3" to measure Q output
            SetCirclePoint(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointPosition._3, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI);
            HardwareControl8200(HwCtrlFunction.AbusNode, String.Format(IQMExtOutIQAbus, "Q"), null);

            Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "Q"), 4096);
            System.Threading.Thread.Sleep(Wait_time_ms);

            //Measure Q
            Q_RefValue = -1 * (Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.QDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI));

            if (Math.Abs(Q_RefValue - Nom_iq_levelV) > RefValueMaxV)
                throw new Exception(string.Format("The Q reference value measured is out of expected range. Limit is <= {0}, Measured value is {1}.", RefValueMaxV, Q_RefValue));

            Q_f_adj_dac = 12288; // 3/4 * 2^14
            Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "Q"), Q_f_adj_dac);

            // Apply values for minimization
            slope = 0;

            // Minimize the offset
            answer = double.NaN;
            CheckItErr = true;
            Q_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(Q_RefValue, Q_f_adj_dac, ref slope, Tolerance_g_mux, CheckItErr, 16383, 0, 35, ref answer, new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffsetMeasureValue(MinimizeOffset_ExtQFAdj));

            // A2 Value and store 
            K0 = (int)Math.Round(((Q_f_adj_dac + 8192 - 4096) / 2.0));

            PauseService.Check(this);

            // Now for the calibration levels
            for (int j = 1; j <= CalcDeltaLoop; j++)
            {
                int k1 = j - 1;
                // Setup Ext Gain to Q_f_adj_dac which is the nominal Ext Gain for zero Ext Attenuation
                Helpers.SetDACValue(String.Format(IQMExtOutIQFineAdjDac, "Q"), (int)K0);
                // j = 1 sets Ext_Gain = 2^(7-1-1) = 32
                Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "Q"), (int)Math.Pow(2, 7 - j - 1));

                // The wait is needed so that the system can settle after writing to Ext_Gain
                System.Threading.Thread.Sleep(Wait_time_ms);

                // measure Q
                Q_RefValue = Helpers.MeasureIQDelta(FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.MeasureDeltaPath.QDelta, FreqModAdjustments.BBMeasurementTools.SGInstrumentHelpers.CirclePointMode.IQMuxI);
                Helpers.SetDACValue(String.Format(IQMExtOutIQGain, "Q"), (int)Math.Pow(2, 7 - j - 1) - 1);

                // The wait is needed so that the system can settle after writing to Ext_Gain
                System.Threading.Thread.Sleep(Wait_time_ms);

                answer = double.NaN;
                CheckItErr = true;
                Q_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(Q_RefValue, Q_f_adj_dac, ref slope, Tolerance_g_mux, CheckItErr, 16383, 0, 35, ref answer, new Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools.MinimizeOffsetMeasureValue(MinimizeOffset_ExtQFAdj));
                Delta[k1] = Q_f_adj_dac - K0; 
            }

            CalculateDeltasAndFillArray(Delta, K0, out QAttn_cal);
            PauseService.Check(this);

            //Get a backup of the original Q attn cal, and store this new array
            Orig_QAttn_cal = Helpers.GetCalibrationArray(QAttnCal);
            Helpers.PutCalibrationArray(QAttnCal, QAttn_cal);

            PauseService.Check(this);

            // Put IQ mux parameters back to some nominal settings -  IQM hw is configured to measure ExtInput
            Helpers.SetDACValue(String.Format(IQMPathSel, 1), 5);
            Helpers.SetDACValue(String.Format(IQMPathSel, 2), 5);
            Helpers.SetDACValue(String.Format(IQMSumSw, 1), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 2), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 3), 3);
            Helpers.SetDACValue(String.Format(IQMSumSw, 4), 3);
            Helpers.SetDACValue(String.Format(IQMIqPolSel), 1);
            Helpers.SetDACValue(String.Format(IQMCalOn), 0);
            Helpers.SetDACValue(String.Format(IQMExtOutSel), 3);
        } //end IQMAttnCal

        private void MakeToneFiles()
        {
            //Create tone files
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTable, 4000000, Num_tones));

            //I path test tones
            int k = ((IInstrument)mDut).FWRev.CompareTo("C.03.70") >= 0 ? 45 + 270 : 45;   //Fix for change in absolute phase 3-2012
            for (int i = 1; i <= 10; i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, k, "ON")); // positive freqs

            // With Num_tones = 21, n = 11, so rows 11..21 are written. Row 11 is then overwritten
            // with OFF, because Num_tones_rf / 2 + 1 = 11.
            int n = (int)Math.Round((double)(Num_tones + 1) / 2);
            for (int i = n; i <= Num_tones; i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, 45, "ON")); // negative freqs

            if (Num_tones != Num_tones_rf)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, Num_tones_rf / 2 + 1, 0, 0, "OFF")); // turn off negative freqs
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "I_TONES"));

            //Q path test tones
            k = ((IInstrument)mDut).FWRev.CompareTo("C.03.70") >= 0 ? 45 : 45 + 90; // 3-2012
            for (int i = 1; i <= 10; i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, k, "ON")); // positive freqs

            k = ((IInstrument)mDut).FWRev.CompareTo("C.03.70") >= 0 ? 45 + 90 : 45 + 270;//3-2012
            n = (int)Math.Round((double)(Num_tones + 1) / 2);
            for (int i = n; i <= Num_tones; i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, k, "ON")); // negative freqs

            if (Num_tones != Num_tones_rf)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, Num_tones_rf / 2 + 1, 0, 0, "OFF"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "Q_TONES"));

            //IQ path test tones
            k = ((IInstrument)mDut).FWRev.CompareTo("C.03.70") >= 0 ? 90 + 90 : 0; // 3-2012
            // Math.Round(10.5) rounds to even, giving 10, so positive rows are 1..10. Negative
            // rows start at (21 + 1) / 2 + 1 = 12, in integer division, and row 11 is written OFF.
            for (int i = 1; i <= Math.Round((double)Num_tones / 2); i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, k, "ON")); // positive freqs

            for (int i = (int)Math.Round(((Num_tones + 1) / 2) + 1.0); i <= Num_tones; i++)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, 90, "ON")); // negative freqs

            if (Num_tones != Num_tones_rf)
                ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, (int)Math.Round(Num_tones_rf / 2.0) + 1, 0, 0, "OFF"));
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "IQ_TONES"));

            //Load Tone Files
            ((ISourceAdjustment)mDut).WriteDevice(string.Format(SourceRadio1MtoneArbStateOnOff, "ON"));

            ((ISourceAdjustment)mDut).WriteDevice(string.Format(DiagBbg1DelayStateOnOff, "ON"));
        }//end tone files

        /// <summary>
        /// Loops through digital tones, measuring molitonal result with spectrum analyzer and storing results.
        /// </summary>
        private void MeasureToneAmplitude(int ArrayLi2, ref double[] Tone_ampl_db)
        {
            // Index 0 is the carrier and is not measured; it is given the first tone's value so
            // that ratio and scaling steps have a finite entry there.
            for (int q = 2; q <= Num_tones_bb; q++)
            {
                int p = q - 1;

                // Take the sample measurement
                SAControl.Frequency_MHz = Tone_freq[ArrayLi2][p] / 1e6;
                SAControl.TakeSweep();
                Tone_ampl_db[p] = SAControl.MarkerRead();
            }

            Tone_ampl_db[0] = Tone_ampl_db[1];
        }

        private void SetupSpectrumAnalyzer(double amplDbm)
        {
            //Set up Spectrum Analyzer
            SAControl.YScale_dB = Meas_scaleDb;
            SAControl.ReferenceLevel_dBm = amplDbm;
            SAControl.Frequency_MHz = Meas_freqHz / 1e6;
            SAControl.FrequencySpan_MHz = Meas_spanHz / 1E6;
            SAControl.ResolutionBandwidth_MHz = 0.01;           // HP8981s makes the change from Hertz to MHz
            SAControl.SweepTime_s = 1e-9;
        }
        /// <summary>
        /// Sets up the SA for time-domain capture, increasing the accuracy of magnitude measurements.
        /// This is often applicable to digitally-modulated signals which include digital spurs, since
        /// digital spurs can have variance in magnitude from the target frequency in the frequency domain.
        /// </summary>
        private void SetupSpectrumAnalyzerZeroSpan(double Scale)
        {
            SetupSpectrumAnalyzer(15);

            // Setup the SA to measure the first tone after carrier
            SAControl.Frequency_MHz = ((ISourceAdjustment)mDut).Frequency_MHz; //kludge to get full spur next to tones in case an upconversion scheme is used.
            SAControl.YScale_dB = Scale;
            SAControl.ReferenceLevel_dBm = -10;
            // A zero span gives a time-domain capture at the source frequency, as the summary
            // above describes.
            SAControl.FrequencySpan_MHz = 0;
            SAControl.SweepTime_s = Meas_sweepTimeSec;
        }
    }
}
