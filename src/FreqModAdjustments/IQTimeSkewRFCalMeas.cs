using System;
using System.Collections.Generic;

using System.Threading;
using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.Tools;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools;
using Agilent.CalTest.Modules.PsgCalibration.Measurements;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments
{
    /// <summary>
    /// Marked as framework adjustment 565. Most intermediate results are kept in instance fields
    /// that the private methods read and overwrite in sequence, rather than being passed as
    /// arguments.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(565, "IQ Time Skew RF Cal", OperationTypeEnum.Adjustment)]
    public class IQTimeSkewRFCalMeas : PsgAdjustmentBase
    {
        //private data here:
        private const string mTestName = "IQ Time Skew RF Cal";
        /// <summary>
        /// Sample count and period handed to GetABUSAvg for every ABUS reading. abusPrd (20) is
        /// also reused as the tone count for the through-filter case and as the lower DAC limit in
        /// the gain-adjust search.
        /// </summary>
        private const int abusAvg = 128;
        private const int abusPrd = 20;
        private const int AttnCalSize = 8; //Dimension of the IAttn_cal and QAttn_cal arrays
        private const int Alc_ref_st = 2048;
        private const int Alc_mod_off_dac = 2048;
        private const int Bst_mod_off_dac = 0;
        /// <summary>
        /// ABUS reading that splits the two gain-adjust branches in PerformIQTimeSkewRFCal. Below
        /// it the DAC goes to full scale; above it the DAC is searched until the rounded reading
        /// returns to this value within 0.1.
        /// </summary>
        private const int Compression_v = 2;
        private const int CalcDeltaLoop = 6;
        /// <summary>
        /// Settle time in milliseconds after each DAC write in MinimizeOffset_Abus and after each
        /// circle-point change made through SetCirclePoint.
        /// </summary>
        private const int CirclePtDefaultWait_ms = 40;
        private const int CirclePtDefaultScale = 1;
        private const int Gain_adjust_st = 500;
        private const int Quad_st = 2048;
        private const int Prelevel_dac = 2900;

        private int I_f_adj_dac;
        private int Q_f_adj_dac;
        private int Gain_adjust_dac;
        private int Alc_ref_dac;
        private int Quad_dac;
        private int I_c_off_dac;
        private int Q_c_off_dac;
        private int I_p1_f_adj_dac;
        private int Q_p1_f_adj_dac;
        private int I_p1_gain;
        private int Q_p1_gain;
        private int Quad_offset_dac;
        /// <summary>
        /// Loop bounds: 16 conditions are split over 4 filters. Num_tones is the row count of the
        /// multitone table, and PerformIQTimeSkewRFCal derives the even tone count Num_tones_rf
        /// from it.
        /// </summary>
        private int Num_conditions = 16;
        private int Num_filters = 4;
        private int Num_tones = 21;
        /// <summary>
        /// Tone-spacing group of the previous and current filter. When they differ, the multitone
        /// setups are rebuilt, and the RF level is searched again even if the carrier is unchanged.
        /// </summary>
        private int Tone_group_prev;
        private int Tone_group_crnt;
        private int ULevel;
        private int LLevel;
        private int Wait_time_ms;

        /// <summary>
        /// Per-tone ratios Q/I and IQ/I in linear units for the condition being processed;
        /// overwritten for every condition.
        /// </summary>
        private double[] Tone_beta;
        private double[] Tone_gamma;
        private List<double> Iq_cal_consts = new List<double>();
        private List<double> Iq_out_filt_f = new List<double>();
        /// <summary>
        /// Subset of tone frequencies and phases given to the order-1 fit that yields the time
        /// skew; reallocated to Num_tones_ts entries for each filter.
        /// </summary>
        private double[] Fit_freq;
        private double[] Fit_theta;
        private List<double> IAttn_cal = new List<double>();
        private List<double> QAttn_cal = new List<double>();
        private List<double> Iq_time_skew_cf = new List<double>();
        private double[] Iq_tone_ampl_db;
        private double[] I_tone_ampl_db;
        private double[] Q_tone_ampl_db;
        private string dacName;
        private string Prefix;
        private string Band;
        private string Cal_Source;
        private string Which;

        private const double Hb_Meas_freqHz = 1.5e+08; //150(MHz)*1e+06(convert to Hz)
        private const double Lb_Meas_freqHz = 7.5e+08;//750(MHz)*1e+06(convert to Hz)
        private const double Ab_Meas_freqHz = 5e+09; //5000(MHz)*1e+06(convert to Hz)
        private const double Nom_iq_levelV = 0.5;
        private const double Tol_g_mux = 0.001;
        private const double RefValueMaxV = 0.2;
        /// <summary>
        /// 3.2 GHz. Measurement frequencies above it use the 'MID: IQ20_' prefix and the DET_LVL
        /// ABUS node; those at or below it use the low-band output names.
        /// </summary>
        private const double BandSwitch = 3200000000;

        private bool CheckItErr = false;
        /// <summary>
        /// Num_tones_rf is recomputed from Num_tones in PerformIQTimeSkewRFCal. Num_tones_ts is set
        /// per filter to the number of tones entering the time-skew fit (20 or 16).
        /// </summary>
        private int Num_tones_rf = 20;
        private int Num_tones_ts = 20;
        /// <summary>
        /// Maps each condition to a one-based slot in the time-skew factor array. Condition i
        /// writes element i + 9 (elements 9 to 24), and element 0 is set separately after the loop.
        /// </summary>
        private int[] CalIndexPtr = new int[16];

        /// <summary>
        /// Averages, period and wait time loaded from the IQ CAL CONSTS array. They stay NaN until
        /// IQMAttnCal runs, so the fine-adjust callbacks depend on it having run first.
        /// </summary>
        private double Avgs = double.NaN;
        private double Period = double.NaN;
        /// <summary>
        /// Path-1 gain magnitude computed in IQSpotCalOQG and passed to SetIQGain by the gain
        /// callback.
        /// </summary>
        private double Iq_gmag_p1 = 1.0;
        private double I_RefValue = double.NaN;
        private double Q_RefValue = double.NaN;
        private double K0 = double.NaN;
        /// <summary>
        /// Last carrier for which the RF level was searched. The initial -1 guarantees that the
        /// first processed condition levels.
        /// </summary>
        private double Freq_prevHz = -1.0;
        /// <summary>
        /// Defaults only. Each active filter overwrites spacing, span, bandwidth and sweep times
        /// before any measurement is taken.
        /// </summary>
        private double Tone_spacingHz = 4.0e+6;
        private double Meas_freqHz = 750.0e+6;

        //Spectrum Analyzer measurement parameters
        //for RF adjustment
        private double Meas_bwHz = 30.0e3;
        private double Meas_sweepTimeSec = 1.1;
        private double Meas_spanHz = 8.4e+7;
        private double Meas_amplDbm = double.NaN;
        private double Meas_scaleDb = 10.0;
        //end for RF adjustment

        //return cal values
        private double Pow_ref_err = double.NaN;
        /// <summary>
        /// Time skew in nanoseconds from the latest fit, rounded to three decimals and sign-flipped
        /// for Normal-polarity conditions.
        /// </summary>
        private double Ts_value_ns = 0;
        
        //Spectrum Analyzer measurement parameters
        //for Time skew cal
        private double ZeroSpan_scaleDb = 2.0;
        private double ZeroSpan_sweepTimeSec = 0.150;
        //end for Time skew cal

        private List<double> Delta = new List<double>();
        /// <summary>
        /// Measurement settings indexed by SGInstrumentHelpers.CalConstsOrder (period, averages,
        /// wait, gain tolerance). IQSpotCalOQG fills it and the MinimizeOffset_* callbacks read it.
        /// </summary>
        private double[] Opt6 = new double[4];
        /// <summary>
        /// Highest marker level found by FindSAPeak; the zero-span reference level is set 2 dB
        /// above it.
        /// </summary>
        private double Peak_LevelDb = -999.0;

        /// <summary>
        /// Per-condition descriptions and calibration-array names, built once at the start of
        /// PerformIQTimeSkewRFCal from the format strings below.
        /// </summary>
        private string[] Conditions = new string[16];
        private string[] I_mag_cal = new string[16];
        private string[] Q_mag_cal = new string[16];
        private string[] Iq_phs_cal = new string[16];

        /// <summary>
        /// Per-filter tone offsets in Hz, indexed by zero-based filter id. The two-dimensional
        /// arrays below add the condition index, so each [filter, condition] cell holds
        /// Num_tones_rf values.
        /// </summary>
        private double[][] Orig_Tone_freq = new double[4][];
        private double[][] Tone_freq = new double[4][];
        private List<double> Tone_freqList = new List<double>();
        private List<double> I_p1_atn = new List<double>();
        private List<double> Q_p1_atn = new List<double>();
        private List<double> Iq_atn_gain = new List<double>();
        private double[,][] Orig_I_tone_ampl_ln = new double[4, 16][];
        private double[,][] I_tone_ampl_ln = new double[4, 16][];
        private List<double> I_tone_ampl_lnList = new List<double>();
        private double[,][] Orig_Q_tone_ampl_ln = new double[4, 16][];
        private double[,][] Q_tone_ampl_ln = new double[4, 16][];
        private List<double> Q_tone_ampl_lnList = new List<double>();
        private double[,][] Orig_Iq_tone_ampl_ln = new double[4, 16][];
        private double[,][] Iq_tone_ampl_ln = new double[4, 16][];
        private List<double> Iq_tone_ampl_lnList = new List<double>();
        private double[,][] Tone_theta = new double[4, 16][];

        /// <summary>
        /// Arguments are the polarity word, RF band id 1-4 and a lower-case range. The resulting
        /// text is later searched with IndexOf for 'RF F&lt;n&gt;', 'Normal', 'alt' and 'low' to
        /// pick the filter, polarity and carrier of each condition.
        /// </summary>
        private string ConditionString = "BBG1 to P1 {0} to RF F{1} {2}-band";
        private string IQMagCalString = "IQ EVM MAG BB1 {0} P1 {1} F{2} {3}";
        private string IqPhsCalString = "IQ EVM PHS BB1 P1 {0} F{1} {2}";
        private string IqCalConsts = "IQ CAL CONSTS";
        private string IqOutFiltFreq = "IQ OUT FILT FREQ";
        private string IAttnCal = "IQ BB I PATH 1 ATTEN";
        private string QAttnCal = "IQ BB Q PATH 1 ATTEN";
        private string IqTimeskewCalFactors = "IQ TIME SKEW CAL FACTORS";
        /// <summary>
        /// Both templates are replaced in PerformIQTimeSkewRFCal when the BBS module version
        /// exceeds 150; {0} receives the band prefix.
        /// </summary>
        private string GainAdjustDac = "{0}GAIN_ADJUST_DAC";    //The title leaf branch indicate the which FM compensation dac should be configured
        private string PowRef12Abus = "{0}POW_REF{1}_ABUS";    //The title leaf branch indicate where the power reference level coming from...
        private string FToneFreq = "IQ EVM F{0} FREQ INDEX";
        private string IqBbIQPath12Atten = "IQ BB {0} PATH {1} ATTEN";
        private string IqBbIQOutputModGain = "IQ BB {0} OUTPUT MOD GAIN";
        /// <summary>
        /// Instrument command templates. The DIAG ones route and average the analog bus; the SOURCE
        /// ones control skew, polarity, filter and the multitone table. Placeholders are filled
        /// with string.Format at each call.
        /// </summary>
        private string DiagBlocAbus = "DIAG:BLOC:ABUS \"{0}\"";
        private string DiagBlocAbusAver = "DIAG:BLOC:ABUS:AVER? {0},{1}";
        private string DiagBbg1FcalOnOff = "DIAG:BBG1:FCAL {0}";
        private string BurstModOffsetDac = "{0}BURST_MOD_OFFSET_DAC";
        private string AlcModOffsetDac = "{0}ALC_MOD_OFFSET_DAC";
        private string AlcRefDac = "{0}ALC_REF_DAC";
        private string PreLevelRefDac = "{0}PRE_LEVEL_REF_DAC";
        private string QuadDac = "{0}QUAD_DAC";
        /// <summary>
        /// Latch names used with WriteLatch and ReadLatch; PATH{0} is formatted with 1 everywhere
        /// in this class.
        /// </summary>
        private string IQMCoarseOffsetIQDac = "IQM: COARSE_OFFSET_{0}_DAC";
        private string IQMPath12IQFineAdjDac = "IQM: PATH{0}_{1}_FINE_ADJ_DAC";
        private string IQMPath12IQGain = "IQM: PATH{0}_{1}_GAIN";
        private string IQMPath12Sel = "IQM: PATH{0}_SEL";
        private string IQMSumSw = "IQM: SUM_SW{0}";
        private string IQMIqPolSel = "IQM: IQ_POL_SEL";
        private string IQMCalOn = "IQM: CAL_ON";
        private string IQMDriftCancelIntgSel = "IQM: DRIFT_CANCEL_INTG_SEL";
        private string IQMDriftCancelSel = "IQM: DRIFT_CANCEL_SEL";
        private string IQMIqAttSel = "IQM: IQ_ATT_SEL";
        private string IQM4GModOutIQAbus = "IQM: 4G_MOD_OUT_{0}_ABUS";
        private string IQMExtOutSel = "IQM: EXT_OUT_SEL";
        private string IQMFineOffsetIQDac = "IQM: FINE_OFFSET_{0}_DAC";
        private string SourceDmSkewStateOnOff = "SOURCE:DM:SKEW:STATE {0}";
        private string SourceDmPolarityNormalInvert = "SOURCE:DM:POLARITY {0}";
        private string SourceRadio1MtoneArbStateOnOff = "SOURCE:RADIO1:MTONE:ARB:STATE {0}";
        private string SourceRadio1MtoneArbSetupTable = "SOURCE:RADIO1:MTONE:ARB:SETUP:TABLE {0},{1}";
        private string SourceRadio1MtoneArbSetupTableRow = "SOURCE:RADIO1:MTONE:ARB:SETUP:TABLE:ROW {0},{1},{2},{3}";
        private string SourceRadio1MtoneArbSetupStore = "SOURCE:RADIO1:MTONE:ARB:SETUP:STORE \"{0}\"";
        private string SourceRadio1MtoneArbSetup = "SOURCE:RADIO1:MTONE:ARB:SETUP \"{0}\"";
        private string SourceDmBbfilter = "SOURCE:DM:BBFILTER {0}";
        private string SourceDm12Query = "DM:SOURCE{0}?";
        private string AlcBwSelect = "ALC: ALC_BW_SEL";
        private string AlcDetLvlAbus = "ALC: DET_LVL_ABUS";
        private string AlcDetLvlX25Abus = "ALC: DETLVLX25_ABUS";
        private string AlcLvlDac = "ALC: LVL_DAC";
        private string LDetLvlX25 = "ALC: L_DETLVLX25";
        private string LOpenLoop = "ALC: L_OPENLOOP";
        private string PowAlcSearchRefModFix = "POW:ALC:SEARCH:REF {0}";

        /// <summary>
        /// Created on first use by the Helpers property and reused afterwards.
        /// </summary>
        private RFMeasurementTools.SGInstrumentHelpers m_helpers = null;

        /// <summary>
        /// Overall result, passed to every CommitModifiedArrayToDut call and returned from
        /// PerformIQTimeSkewRFCal.
        /// </summary>
        private bool mPassStatus = true;

        /// <summary>
        /// Spectrum analyzer bound in UserAssemble; every tone amplitude reading goes through it.
        /// </summary>
        [ResourceAttribute(ResourceKind.CalTestSubmodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer = null;

        /// <summary>
        /// Value written to the low-band step attenuator latch on newer modules before the
        /// gain-adjust readings.
        /// </summary>
        private double mLbStepAttenValue = 10.0;

        #region Constructors (2)

        public IQTimeSkewRFCalMeas(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public IQTimeSkewRFCalMeas()
        {
        }

        #endregion Constructors

        #region Override Methods (3)

        //assemble user part of Module, called by CalFramework
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", 
                typeof(ISpectrumAnalyzer), true);
        }
        //called by CalFramework
        protected override void UserSetup()
        {
            base.UserSetup();
            // The firmware revision is compared as text, so the check relies on revision strings
            // sharing one format. An older revision stops the run before the instrument is
            // changed.
            if (mDut.FWRev.CompareTo("C.03.10") < 0)
                throw new Exception("The firmware version must be newer than C.03.10 to perform the timing skew calibration");
            PauseService.Check(this);
            // Preset, then RF on, ALC open and skew correction off for the measurement;
            // PerformIQTimeSkewRFCal switches skew correction back on at the end.
            mDut.PowerOnPreset();
            mDut.RFState = true; 
            mDut.AlcOpen = true;
            mDut.WriteDevice(string.Format(SourceDmSkewStateOnOff, "OFF"));
            mDut.Frequency_MHz = Meas_freqHz / 1e+6;    
            // The output level comes from the modulation vernier, and a power search then settles
            // the ALC at that level.
            Meas_amplDbm = mDut.GetVernier(VernierLevelEnum.Modulation);
            mDut.Amplitude_dBm = Meas_amplDbm; 
            mDut.DoPowerSearch();
            mSpectrumAnalyzer.Preset();
            // Span = 21 tones x 4 MHz = 84 MHz. The reference starts 10 dB above the output level
            // for the first sweep and is lowered to the output level once the peak is marked.
            Meas_spanHz = (double)Num_tones * Tone_spacingHz;
            mSpectrumAnalyzer.ReferenceLevel_dBm = Meas_amplDbm + 10;
            mSpectrumAnalyzer.Frequency_MHz = Meas_freqHz / 1e+6;
            mSpectrumAnalyzer.FrequencySpan_MHz = Meas_spanHz / 1e+6;
            mSpectrumAnalyzer.NumAverages = 0;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerType = "Normal";
            mSpectrumAnalyzer.Frequency_MHz = Meas_freqHz / 1e+6;    
            mSpectrumAnalyzer.MarkerToPeak();
            // Single-sweep mode: each later reading triggers its own sweep with TakeSweep before
            // reading the marker.
            mSpectrumAnalyzer.SweepContinuousState = false;
            mSpectrumAnalyzer.ReferenceLevel_dBm = Meas_amplDbm;
            PauseService.Check(this);
            // Clears the instrument error queue left by the setup commands.
            mDut.ClearErrorQueue();
        }

        //called by CalFramework
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion Override Methods


        #region Private Methods (51)

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // The run takes no arguments; any non-empty array is rejected before the instrument is
            // touched.
            if ((vars != null) && (vars.Length != 0))
            {
                throw new Exception("Unexpected arguments passed to run method for IQ Time Skew RF Cal");
            }
            // The boolean result becomes the outcome through UpdateStatus. An exception inside the
            // calibration propagates out of this call.
            bool p = PerformIQTimeSkewRFCal();

            this.UpdateStatus(p);
            return Status;

        }
        //Setup dut to the initial condition
        private void initDut()
        {
            // IQMAttnCal must run first: it loads Iq_cal_consts, Period, Avgs and Wait_time_ms,
            // which IQSpotCalOQG and the fine-adjust callbacks use later.
            IQMAttnCal();
            mDut.RFState = true;
            mDut.AlcOpen = true;
            // Sets the ALC search reference to MOD for the run; the final restore switches it back
            // to FIX.
            mDut.WriteDevice(string.Format(PowAlcSearchRefModFix, "MOD"));
            mDut.Frequency_MHz = Meas_freqHz / 1e+6;     
            Meas_amplDbm = mDut.GetVernier(VernierLevelEnum.Modulation);
            mDut.Amplitude_dBm = Meas_amplDbm;  
            mDut.DoPowerSearch();
        }

        private bool PerformIQTimeSkewRFCal()
        {
            initDut();
            // Skew correction is forced off again before the stored skew factors are read for
            // rewriting.
            mDut.WriteDevice(string.Format(SourceDmSkewStateOnOff, "OFF"));
            // The skew factor array is read-write: it is filled per condition and committed once
            // after all filters. The filter list is read-only and gives one entry per filter, with
            // -1 marking an inactive filter.
            Iq_time_skew_cf = GetCalArrayForReadWrite(IqTimeskewCalFactors);
            Iq_out_filt_f = GetCalArrayForRead(IqOutFiltFreq);
            //All required calcalation is done
            //Calculate the number of active IQ filters
            int Num_filt_active = 0;
            // Counts active filters for the progress bar. Entries of 0 (through), 2.1 MHz and 40
            // MHz count; -1 does not.
            foreach (double val in Iq_out_filt_f)
            {
                if (val != -1) Num_filt_active++;
            }

            //Setup a progress bar
            //Num_Condition or Num_tones should be equal, so we use one from them
            //4 is conditions for each IQ filters
            int Num_iter_tot = 4;
            // Each active filter covers 16 / 4 = 4 conditions, so three active filters give 3 x 4
            // + 1 = 13 steps. IncrementProgress is called once per processed condition.
            int PbarSteps = Num_filt_active * (Num_conditions / Num_iter_tot) + 1;
            SetProgressBarTotalSteps(PbarSteps);

            int hwVers = -999;
            try
            {
                // Parses three characters from position 2 of the module's VUF string as the
                // hardware version. Any failure, such as a short or non-numeric string, leaves 0,
                // which keeps the older DAC and ABUS names.
                hwVers = Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.Bbs).Substring(2, 3));

            }
            catch { hwVers = 0; }; //VUF command not supported by earlier instruments
            
            // Newer modules use different names for the gain DAC and the power-reference ABUS
            // node, so both templates are swapped before any condition runs.
            if (hwVers > 150)
            {
                GainAdjustDac = "{0}GAIN_ADJ_MOD_BIAS_DAC";    //The title leaf branch indicate the which FM compensation dac should be configured 
                PowRef12Abus = "{0}DET_LVL_ABUS";    //The title leaf branch indicate where the power reference level coming from...
            }
            
            //Create and Initialize the array
            for (int i = 0; i < Num_conditions; i++)
            {
                // Condition i maps to band (i % 4) + 1, Normal for 0-7 and Invert for 8-15, and
                // LOW when i % 8 is 0-3, else ALT. For example, i = 9 gives 'BBG1 to P1 Invert to
                // RF F2 low-band' and the array name 'IQ EVM MAG BB1 I P1 INV F2 LOW'.
                int Rf_band_id = (i % 4) + 1;
                string Polarity = ((i < 8) ? "Normal" : "Invert");
                string Polarity_ABUS = ((i < 8) ? "NRM" : "INV");
                string Freq_range = (((i % 8) < 4) ? "LOW" : "ALT");
                CalIndexPtr[i] = i + 10;
                Conditions[i] = string.Format(ConditionString, Polarity, Rf_band_id, Freq_range.ToLower());
                I_mag_cal[i] = string.Format(IQMagCalString, "I", Polarity_ABUS, Rf_band_id, Freq_range);
                Q_mag_cal[i] = string.Format(IQMagCalString, "Q", Polarity_ABUS, Rf_band_id, Freq_range);
                Iq_phs_cal[i] = string.Format(IqPhsCalString, Polarity_ABUS, Rf_band_id, Freq_range);
            }
            Tone_group_prev = 0;
            
            //Num_tones_rf is set to 20
            //Num_tone is set to 21. 
            Num_tones_rf = (int)Math.Round(((double)Num_tones - 1.0) / 2.0) * 2;
            // Work arrays in dB and ratio form, shared by all conditions and overwritten each
            // time.
            Iq_tone_ampl_db = new double[Num_tones_rf];
            I_tone_ampl_db = new double[Num_tones_rf];
            Q_tone_ampl_db = new double[Num_tones_rf];
            Tone_beta = new double[Num_tones_rf];
            Tone_gamma = new double[Num_tones_rf];

            //New user controll:
            PauseService.Check(this);
            //BusSUb id
            for (int BusSub = 1; BusSub <= Num_filters; BusSub++)
            {
                // Filters are visited in the order 1, 3, 2, 4. arCondIdx is the zero-based filter
                // id and indexes the filter list and every per-filter array.
                int Filter_id = 0;
                if (BusSub == 1) Filter_id = 1;
                else if (BusSub == 2) Filter_id = 3;
                else if (BusSub == 3) Filter_id = 2;
                else Filter_id = 4;

                int arCondIdx = Filter_id - 1;
                Tone_freq[arCondIdx] = new double[Num_tones_rf];

                // The filter value selects the tone plan. Through (0) and 40 MHz use 4 MHz spacing
                // and 30 kHz RBW; 2.1 MHz uses 280 kHz spacing, 3 kHz RBW and longer sweeps,
                // giving a span of 21 x 280 kHz = 5.88 MHz. Values are compared exactly. An entry
                // of -1 skips the filter, and any other value aborts the run.
                if (Iq_out_filt_f[arCondIdx] == 0)
                {
                    Num_tones_ts = abusPrd;     //abusPrd = 20;  abusAvg = 128;
                    Tone_spacingHz = 4.0e6;
                    Meas_bwHz = 30.0e3;
                    Meas_spanHz = (double)Num_tones * Tone_spacingHz;
                    Meas_sweepTimeSec = 1.1;
                    ZeroSpan_sweepTimeSec = 0.150;
                    Tone_group_crnt = 1;
                }
                else if (Iq_out_filt_f[arCondIdx] == 2.1e+06)
                {
                    // 16 tones enter the time-skew fit here; the partial copy below drops two
                    // tones from each end.
                    Num_tones_ts = Num_conditions;  //Num_conditions is 16
                    Tone_spacingHz = 2.8e5;
                    Meas_bwHz = 3.0e3;
                    Meas_spanHz = (double)Num_tones * Tone_spacingHz;
                    Meas_sweepTimeSec = 1.7;
                    ZeroSpan_sweepTimeSec = 0.5;
                    Tone_group_crnt = 2;
                }
                else if (Iq_out_filt_f[arCondIdx] == 4.0e+07)
                {
                    Num_tones_ts = Num_conditions;  //Num_conditions is 16
                    Tone_spacingHz = 4.0e+06;   
                    Meas_bwHz = 30.0e+03;
                    Meas_spanHz = (double)Num_tones * Tone_spacingHz;
                    Meas_sweepTimeSec = 1.1;
                    ZeroSpan_sweepTimeSec = 0.150;
                    Tone_group_crnt = 1;
                }
                else if (Iq_out_filt_f[arCondIdx] == -1)
                {
                    continue ;
                }
                else
                {
                    throw new Exception(string.Format("Unrecognized filter frequency, {0}, has been selected", Iq_out_filt_f[arCondIdx]));
                }

                // time skew
                Fit_freq = new double[Num_tones_ts];
                Fit_theta = new double[Num_tones_ts];



                // This filter's stored frequency index array is overwritten in place. It must
                // already hold at least Num_tones_rf entries, or the indexed writes throw.
                Tone_freqList = GetCalArrayForReadWrite((string.Format(FToneFreq, Filter_id)));
                // Builds the negative half and mirrors it. With 21 rows and 20 tones, tone_id
                // 1..10 gives (tone_id - 11) x spacing, i.e. -40 MHz to -4 MHz at 4 MHz spacing,
                // mirrored to +4..+40 MHz at indices 10..19, with no tone at 0 Hz. With an even
                // Num_tones the half-step branch gives offsets such as ±2 MHz instead.
                for (int tone_id = 1; tone_id <= (Num_tones_rf / 2); tone_id++)
                {
                    int arTonIdx = tone_id - 1;   // JUst for array index stratigy change
                    if (Num_tones == Num_tones_rf)
                    {
                        Tone_freq[arCondIdx][arTonIdx] = ((double)tone_id - ((double)Num_tones_rf / 2.0) - 0.5) * Tone_spacingHz; // spacing = 4.0e+06
                        Tone_freqList[arTonIdx] = ((double)tone_id - ((double)Num_tones_rf / 2.0) - 0.5) * Tone_spacingHz;
                    }
                    else
                    {
                        Tone_freq[arCondIdx][arTonIdx] = ((double)tone_id - ((double)Num_tones_rf / 2.0) - 1) * Tone_spacingHz;
                        Tone_freqList[arTonIdx] = ((double)tone_id - ((double)Num_tones_rf / 2.0) - 1) * Tone_spacingHz;
                    }
                    Tone_freq[arCondIdx][Num_tones_rf - arTonIdx - 1] = -1.0 * Tone_freq[arCondIdx][arTonIdx];
                    Tone_freqList[Num_tones_rf - arTonIdx - 1] = -1.0 * Tone_freqList[arTonIdx];
                }

                // The rewritten index array is committed to the instrument before the tone setups
                // are built.
                CommitModifiedArrayToDut(mPassStatus, string.Format(FToneFreq, Filter_id));
                // The I, Q and IQ setups are rebuilt only when the spacing group changes: group 1
                // (4 MHz) covers through and 40 MHz, group 2 covers 2.1 MHz. Tone_group_prev
                // starts at 0, so the first active filter always builds them.
                if (Tone_group_crnt != Tone_group_prev)
                {
                    MakeToneFiles();
                }
                for (int arCondIndex = 1 ; arCondIndex <= Num_conditions; arCondIndex++)
                {
                    int arCond = arCondIndex - 1;
                    // Only the four conditions whose text contains this filter's 'RF F<n>' are
                    // processed; for example, filter 1 handles conditions 0, 4, 8 and 12.
                    if (Conditions[arCond].IndexOf("RF F" + Filter_id) > -1)
                    {
                        IncrementProgress();
                        PauseService.Check(this);
                        if (Conditions[arCond].IndexOf("Normal") > -1)
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "NORMAL"));
                        else
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "INVERT"));
                        // 'alt' conditions measure at 5 GHz, above BandSwitch, and 'low'
                        // conditions at 750 MHz. This carrier drives the leveling and every
                        // analyzer tune for the condition.
                        if (Conditions[arCond].IndexOf("alt") > -1)
                            Meas_freqHz = Ab_Meas_freqHz;
                        else if (Conditions[arCond].IndexOf("low") > -1)
                            Meas_freqHz = Lb_Meas_freqHz;
                        else if (Conditions[arCond].IndexOf("het") > -1)
                            Meas_freqHz = Hb_Meas_freqHz;
                        // A through filter is selected by the keyword THR; other filters are sent
                        // as their frequency in Hz, e.g. 2100000.
                        if (Iq_out_filt_f[arCondIdx] == 0)
                            mDut.WriteDevice(string.Format(SourceDmBbfilter, "THR"));
                        else
                            mDut.WriteDevice(string.Format(SourceDmBbfilter, Iq_out_filt_f[arCondIdx]));
                        Thread.Sleep(200);
                        // Leveling is skipped only when both carrier and tone group match the last
                        // leveled condition. With the fixed condition and filter order,
                        // consecutive conditions alternate between 750 MHz and 5 GHz, so this
                        // branch levels for each condition.
                        if ((Meas_freqHz == Freq_prevHz) && (Tone_group_prev == Tone_group_crnt)) //the calibration factors for the frequency will be the same
                        {
                            Update_rf_dacs(Prefix); 
                        }
                        else
                        {
                            Meas_amplDbm = mDut.GetVernier(VernierLevelEnum.Modulation);
                            mDut.Amplitude_dBm = Meas_amplDbm; 
                            mDut.Frequency_MHz = Meas_freqHz / 1e+6; 
                            mDut.OperationComplete();
                            // Band prefix for latch names is 'MID: IQ20_' above 3.2 GHz, else
                            // 'LBOUT: '. The ALC, gain and quad DAC seeds are reset to their
                            // starting values.
                            Prefix = ((Meas_freqHz > BandSwitch) ? "MID: IQ20_" : "LBOUT: ");
                            Alc_ref_dac = Alc_ref_st;
                            Gain_adjust_dac = Gain_adjust_st;
                            Quad_dac = Quad_st;
                            // Mid band routes the ABUS to the detector-level node. Low band uses
                            // the power-reference node: 'LBOUT: POW_REF1_ABUS' on older modules
                            // and 'ALC: DET_LVL_ABUS' on newer ones, where the template has no
                            // {1}, so the 1 has no effect.
                            if (Meas_freqHz > BandSwitch)
                                HardwareControl8200(HwCtrlFunction.AbusNode, AlcDetLvlAbus, null);
                            else
                            {
                                if (hwVers > 150)//new alc path
                                    Prefix = "ALC: ";
                                HardwareControl8200(HwCtrlFunction.AbusNode, string.Format(PowRef12Abus, Prefix, 1), null);
                            }
                            // On newer modules the low-band step attenuator is set to
                            // mLbStepAttenValue (10) before the level reading, whichever band is
                            // active.
                            if (hwVers > 150)//new path
                            {
                                //alc gets messed up, need to configure and get correct levels
                                mDut.WriteLatch("LBF: STEP_ATTEN", mLbStepAttenValue); 
                            }
                            // Two separate ABUS readings decide the branch. Below 2, the gain DAC
                            // value becomes full scale 4095 and is written only at low band; above
                            // 2, the DAC is searched. A reading of exactly 2 takes neither branch
                            // and leaves the latch as it was.
                            if (Helpers.GetABUSAvg(abusAvg, abusPrd) < Compression_v)
                            {
                                Gain_adjust_dac = 4095;
                                // ARCore issue 2199405 QA comment
                                if (Meas_freqHz <= BandSwitch) // Low band only
                                {
                                    // On newer modules Prefix is 'ALC: ' at this point, so it is
                                    // set back to 'LBOUT: ' to form the gain DAC latch name.
                                    if (hwVers > 150) // Below band switch, new PM Mill module
                                        Prefix = "LBOUT: "; 
                                    mDut.WriteLatch(string.Format(GainAdjustDac, Prefix), (double)Gain_adjust_dac);
                                }
                            }
                            if (Helpers.GetABUSAvg(abusAvg, abusPrd) > Compression_v)
                            {
                                // dacName must be set first, because MinimizeOffset_Abus writes
                                // each trial value to whatever latch it names.
                                dacName = string.Format(GainAdjustDac, Prefix);     //The title leaf branch indicate the which FM compensation dac should be configured
                                Pow_ref_err = double.NaN;
                                double criteria = 0;
                                double tolerance = 0.1;
                                int ULevel = 4095; //just use the full range for DAC
                                int LLevel = abusPrd;
                                // Searches the gain DAC between 20 (abusPrd) and 4095, starting
                                // from 500, until the ABUS reading equals 2 within 0.1, for at
                                // most 35 iterations. The last reading is returned through
                                // Pow_ref_err.
                                Gain_adjust_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                                    Compression_v, Gain_adjust_dac, ref criteria, tolerance, CheckItErr,
                                    ULevel, LLevel, 35, ref Pow_ref_err, this.MinimizeOffset_Abus);
                                PauseService.Check(this);
                            }
                            Freq_prevHz = Meas_freqHz;
                        } //frequency 
                        // Tone_group_prev is updated for every condition, while Freq_prevHz
                        // changes only when leveling ran. The IQSpotCalOQG call that follows nulls
                        // quad, offsets and gain, and also rewrites Prefix, Meas_freqHz, Period,
                        // Avgs and Wait_time_ms.
                        Tone_group_prev = Tone_group_crnt;

                        // from IQSpotCalOQG()
                        IQSpotCalOQG();
                        // Snapshot of the settled baseband DACs and the quad DAC. Update_bb_dacs
                        // writes the six baseband values back after each waveform is selected
                        // below.
                        I_c_off_dac = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMCoarseOffsetIQDac, "I")));
                        Q_c_off_dac = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMCoarseOffsetIQDac, "Q")));
                        I_p1_f_adj_dac = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMPath12IQFineAdjDac, 1, "I")));
                        Q_p1_f_adj_dac = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMPath12IQFineAdjDac, 1, "Q")));
                        I_p1_gain = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMPath12IQGain, 1, "I")));
                        Q_p1_gain = Convert.ToInt16(mDut.ReadLatch(string.Format(IQMPath12IQGain, 1, "Q")));
                        Quad_dac = Convert.ToInt16(mDut.ReadLatch(string.Format(QuadDac, Prefix)));
                        //Build the IQ_TONES waveforms
                        mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "IQ_TONES"));
                        if (Conditions[arCond].IndexOf("Normal") > -1)
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "NORMAL"));
                        else
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "INVERT"));
                        Update_rf_dacs(Prefix);
                        Update_bb_dacs();
                        Thread.Sleep(5000);
                        SetupSpectrumAnalyzerZeroSpan(ZeroSpan_scaleDb);
                        // Each of the three measurements fills Num_tones_rf levels in dBm at this
                        // filter's tone offsets around Meas_freqHz.
                        MeasureToneAmplitude(arCondIdx, ref Iq_tone_ampl_db);
                        PauseService.Check(this);
                        //Build the I_TONES waveforms
                        mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "I_TONES"));
                        if (Conditions[arCond].IndexOf("Normal") > -1)
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "NORMAL"));
                        else
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "INVERT"));
                        Update_rf_dacs(Prefix);
                        Update_bb_dacs();
                        Thread.Sleep(5000);
                        MeasureToneAmplitude(arCondIdx, ref I_tone_ampl_db);
                        PauseService.Check(this);
                        //Build the Q_TONES waveforms
                        mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetup, "Q_TONES"));
                        if (Conditions[arCond].IndexOf("Normal") > -1)
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "NORMAL"));
                        else
                            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "INVERT"));
                        Update_rf_dacs(Prefix);
                        Update_bb_dacs();
                        Thread.Sleep(5000);
                        MeasureToneAmplitude(arCondIdx, ref Q_tone_ampl_db);
                        PauseService.Check(this);
                        // Fresh arrays for each [filter, condition] cell, so results of earlier
                        // conditions are not overwritten.
                        I_tone_ampl_ln[arCondIdx, arCond] = new double[Num_tones_rf];
                        Q_tone_ampl_ln[arCondIdx, arCond] = new double[Num_tones_rf];
                        Iq_tone_ampl_ln[arCondIdx, arCond] = new double[Num_tones_rf];
                        Tone_theta[arCondIdx, arCond] = new double[Num_tones_rf];
                        for (int i = 0; i <= (Num_tones_rf - 1); i++)
                        {
                            // Converts dB to a linear voltage ratio: 10^(dB/20), so -6 dB gives
                            // about 0.501.
                            I_tone_ampl_ln[arCondIdx, arCond][i] = Math.Pow(10, (I_tone_ampl_db[i] / 2.0e+01));
                            Q_tone_ampl_ln[arCondIdx, arCond][i] = Math.Pow(10, (Q_tone_ampl_db[i] / 2.0e+01));
                            Iq_tone_ampl_ln[arCondIdx, arCond][i] = Math.Pow(10, (Iq_tone_ampl_db[i] / 2.0e+01));

                            // With magnitudes normalised to I, beta = Q/I and gamma = IQ/I, and
                            // theta = asin((1 + beta^2 - gamma^2) / (2 beta)). Beta = 1 and gamma
                            // = sqrt(2) give asin(0) = 0 rad. An argument outside -1..1 makes
                            // Math.Asin return NaN for that tone. Beta and gamma use the raw
                            // per-tone values, before the pairing below.
                            Tone_beta[i] = Q_tone_ampl_ln[arCondIdx, arCond][i] / I_tone_ampl_ln[arCondIdx, arCond][i];
                            Tone_gamma[i] = Iq_tone_ampl_ln[arCondIdx, arCond][i] / I_tone_ampl_ln[arCondIdx, arCond][i];
                            Tone_theta[arCondIdx, arCond][i] = Math.Asin((1.0 + (Tone_beta[i] * Tone_beta[i]) - (Tone_gamma[i] * Tone_gamma[i])) / (2.0 * Tone_beta[i]));
                        }
                        for (int i = 1; i <= (Num_tones_rf / 2); i++)
                        {
                            int arTonIdx = i - 1;
                            double Avg_rtn_ampl = (I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] + I_tone_ampl_ln[arCondIdx, arCond][Num_tones_rf - i]) / 2.0;
                            I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Avg_rtn_ampl;
                            I_tone_ampl_ln[arCondIdx, arCond][Num_tones_rf - i] = Avg_rtn_ampl;
                            Avg_rtn_ampl = (Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx] + Q_tone_ampl_ln[arCondIdx, arCond][Num_tones_rf - i]) / 2.0;
                            Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Avg_rtn_ampl;
                            Q_tone_ampl_ln[arCondIdx, arCond][Num_tones_rf - i] = Avg_rtn_ampl;
                        }

                        // The fit uses the central Num_tones_ts tones. With 21 rows and 20 tones
                        // the bounds are 0 and 20, copying indices 0..19. With 16 tones they are 2
                        // and 18, copying indices 2..17, i.e. ±8 spacings (±32 MHz at 4 MHz, ±2.24
                        // MHz at 280 kHz).
                        if (Num_tones == Num_tones_ts) //simply copy the whole arrays
                        {
                            Tone_freq[arCondIdx].CopyTo(Fit_freq, 0);
                            Tone_theta[arCondIdx, arCond].CopyTo(Fit_theta, 0);
                        }
                        else //Partial copy...
                        {
                            int LOWER_BOUND = (Num_tones - Num_tones_ts) / 2;
                            int UPPER_BOUND = Num_tones - ((Num_tones - Num_tones_ts) / 2) - 1;
                            for (int i = LOWER_BOUND; i < UPPER_BOUND; i++)
                            {
                                Fit_freq[i - LOWER_BOUND] = Tone_freq[arCondIdx][i];
                                Fit_theta[i - LOWER_BOUND] = Tone_theta[arCondIdx, arCond][i];
                            }
                        }
                        // A straight-line fit of phase against frequency: res_array[0] is the
                        // intercept in rad and res_array[1] the slope in rad/Hz. Skew = slope / 2π
                        // seconds, scaled to ns, so a slope of 2π x 1e-10 rad/Hz gives 0.1 ns.
                        // Normal polarity negates it.
                        double[] res_array = Curvefit(Fit_freq, Fit_theta, 1, Num_tones_ts);
                        double Phase_offset_rad = res_array[0];
                        Ts_value_ns = Math.Round((res_array[1] / (2.0 * Math.PI)) * 1e+09, 3);
                        if (Conditions[arCond].IndexOf("Normal") > -1) Ts_value_ns = -1.0 * Ts_value_ns;
                        // The intercept is removed from all Num_tones_rf phases, not only from the
                        // fitted subset.
                        for (int i = 0; i < Tone_theta[arCondIdx, arCond].Length; i++) //This gives the phase difference between I and Q once ...
                        {
                            Tone_theta[arCondIdx, arCond][i] = Tone_theta[arCondIdx, arCond][i] - Phase_offset_rad;
                        }
                        res_array = Curvefit(Tone_freq[arCondIdx], Tone_beta, 2, Num_tones_rf);
                        double Phase_offset_ln = res_array[0];
                        double Y_value_max = -999.0;
                        for (int arTonIdx = 0; arTonIdx < I_tone_ampl_ln[arCondIdx, arCond].Length; arTonIdx++)
                        {
                            //normalize...
                            I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] * Phase_offset_ln;
                            if (Y_value_max < I_tone_ampl_ln[arCondIdx, arCond][arTonIdx]) Y_value_max = I_tone_ampl_ln[arCondIdx, arCond][arTonIdx];
                            if (Y_value_max < Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx]) Y_value_max = Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx];
                        }
                        for (int arTonIdx = 0; arTonIdx < I_tone_ampl_ln[arCondIdx, arCond].Length; arTonIdx++)
                        {
                            I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] / Y_value_max;
                            Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx] / Y_value_max;
                            Iq_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Iq_tone_ampl_ln[arCondIdx, arCond][arTonIdx] / Y_value_max;
                        }
                        // Rounds I, Q and phase to four decimals before storage; the IQ magnitudes
                        // are not stored.
                        for (int arTonIdx = 0; arTonIdx < Num_tones_rf; arTonIdx++)
                        {
                            I_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Math.Round(I_tone_ampl_ln[arCondIdx, arCond][arTonIdx], 4);
                            Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx] = Math.Round(Q_tone_ampl_ln[arCondIdx, arCond][arTonIdx], 4);
                            Tone_theta[arCondIdx, arCond][arTonIdx] = Math.Round(Tone_theta[arCondIdx, arCond][arTonIdx], 4);
                        }
                        // Skew is stored only when the fitted band exceeds 10 MHz: 20 x 4 MHz = 80
                        // MHz and 16 x 4 MHz = 64 MHz qualify, while 16 x 280 kHz = 4.48 MHz
                        // stores 0. Condition i lands in element i + 9.
                        if (Num_tones_ts * Tone_spacingHz > 1.0e+07)
                            Iq_time_skew_cf[CalIndexPtr[arCond] - 1] = Ts_value_ns;
                        else
                            Iq_time_skew_cf[CalIndexPtr[arCond] - 1] = 0.0;

                        // Each stored array is overwritten element by element over its full
                        // length, so it can hold at most Num_tones_rf entries. The phase array
                        // receives the Tone_theta values.
                        I_tone_ampl_lnList = GetCalArrayForReadWrite(I_mag_cal[arCond]);
                        for (int i = 0; i < I_tone_ampl_lnList.Count; i++)
                        {
                            I_tone_ampl_lnList[i] = I_tone_ampl_ln[arCondIdx, arCond][i];
                        }
                        CommitModifiedArrayToDut(mPassStatus, I_mag_cal[arCond]);
                        PauseService.Check(this);
                        Q_tone_ampl_lnList = GetCalArrayForReadWrite(Q_mag_cal[arCond]);
                        for (int i = 0; i < Q_tone_ampl_lnList.Count; i++)
                        {
                            Q_tone_ampl_lnList[i] = Q_tone_ampl_ln[arCondIdx, arCond][i];
                        }
                        CommitModifiedArrayToDut(mPassStatus, Q_mag_cal[arCond]);
                        PauseService.Check(this);
                        Iq_tone_ampl_lnList = GetCalArrayForReadWrite(Iq_phs_cal[arCond]);
                        for (int i = 0; i < Iq_tone_ampl_lnList.Count; i++)
                        {
                            Iq_tone_ampl_lnList[i] = Tone_theta[arCondIdx, arCond][i];
                        }
                        CommitModifiedArrayToDut(mPassStatus, Iq_phs_cal[arCond]);
                        PauseService.Check(this);
                    }   //condition block
                }   //Conditional loop
            }  //Bus_sub loop

            // Element 0 is set to 1 once all filters are processed, then the whole factor array is
            // committed in one call.
            Iq_time_skew_cf[0] = 1;
            CommitModifiedArrayToDut(mPassStatus, IqTimeskewCalFactors);
            PauseService.Check(this);


            //clear the state


            mDut.WriteDevice(string.Format(SourceDmSkewStateOnOff, "ON"));
            // Restores the instrument: skew correction on, multitone off, ALC reference FIX,
            // normal polarity, ALC closed, -20 dBm and RF off. These steps run only if every step
            // above finished without an exception.
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbStateOnOff, "OFF"));
            mDut.WriteDevice(string.Format(PowAlcSearchRefModFix, "FIX"));
            mDut.WriteDevice(string.Format(SourceDmPolarityNormalInvert, "NORMAL"));
            mDut.AlcOpen = false;
            mDut.ClearErrorQueue();
            mDut.Amplitude_dBm = -20;
            mDut.RFState = false;

            return mPassStatus;

        }//PerformIQTimeSkewRFCal

        /// <summary>
        /// Callback for the integer search. It writes the trial value to the latch named in
        /// dacName, waits 40 ms and returns the ABUS average rounded to 0.1. The caller must route
        /// the ABUS and set dacName first, as the gain-adjust block and Check_level do.
        /// </summary>
        private double MinimizeOffset_Abus(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(dacName, (int)criteria);
            Thread.Sleep(CirclePtDefaultWait_ms);
            return Math.Round(Helpers.GetABUSAvg(abusAvg, abusPrd), 1);
        }

        private double MinimizeOffset_P1IFAdj(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "I"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta,
                SGInstrumentHelpers.CirclePointMode.IQMuxI, (int)Avgs, Period, Wait_time_ms);
        }

        private double MinimizeOffset_P1QFAdj(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "Q"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta,
                SGInstrumentHelpers.CirclePointMode.IQMuxI, (int)Avgs, Period, Wait_time_ms);
        }

        /// <summary>
        /// Quad callback for IQSpotCalOQG. It writes the quad DAC named with the current Prefix and
        /// measures the quadrature delta, in BBG1F mode when Which contains 'BBG1F', else IQMux.
        /// Timing and tolerance come from Opt6.
        /// </summary>
        private double MinimizeOffset_QuadDac(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(QuadDac, Prefix), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            bool limit_warn;
            if (Which.IndexOf("BBG1F") > -1)
                return Helpers.MeasureQuadDelta(SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                                    Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
            else
                return Helpers.MeasureQuadDelta(SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                                    Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out  limit_warn);
        }

        private double MinimizeOffset_IDac(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMCoarseOffsetIQDac, "I"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            if (Which.IndexOf("INV") > -1)//inverted quadrature polarity
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
            else
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
        }

        private double MinimizeOffset_QDac(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMCoarseOffsetIQDac, "Q"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            if (Which.IndexOf("INV") > -1)//inverted quadrature polarity
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
            else
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
        }

        /// <summary>
        /// Gain callback. It applies criteria as the path-1 I/Q gain scale through SetIQGain, using
        /// Iq_gmag_p1 and the path-1 attenuation tables loaded in IQSpotCalOQG, then returns the
        /// measured gain delta.
        /// </summary>
        private double MinimizeOffset_IQGain(double criteria, ref double slope)
        {
            bool limit_warn = false;
            int ii_cal = 0;
            int qq_cal = 0;
            PauseService.Check(this);
            Helpers.SetIQGain(SGInstrumentHelpers.IQPath.Path1, criteria, Iq_gmag_p1, ref ii_cal, ref qq_cal, I_p1_atn, Q_p1_atn);
            Thread.Sleep(Wait_time_ms);
            if (Which.IndexOf("BBG1F") > -1)
                return Helpers.MeasureGainDelta(SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs],
                    TimeSpan.FromMilliseconds(Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms]), Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
            else
                return Helpers.MeasureGainDelta(SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs],
                    TimeSpan.FromMilliseconds(Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms]), Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
        }

        /// <summary>
        /// Fine offset callbacks for the second stage of IQSpotCalOQG. They follow the same 'INV'
        /// swap as the coarse ones and pass the Opt6 averages as an integer.
        /// </summary>
        private double MinimizeOffset_IOffFine(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMFineOffsetIQDac, "I"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            if (Which.IndexOf("INV") > -1)//inverted quadrature polarity
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
            else
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
        }

        private double MinimizeOffset_QOffFine(double criteria, ref double slope)
        {
            PauseService.Check(this);
            mDut.WriteLatch(string.Format(IQMFineOffsetIQDac, "Q"), (int)criteria);
            Thread.Sleep(Wait_time_ms);
            if (Which.IndexOf("INV") > -1)//inverted quadrature polarity
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
            else
            {
                if (Which.IndexOf("BBG1F") > -1)
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.BBG1F, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                else
                    return Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMux, (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period],
                        (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs], (int)Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms], Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            }
        }

        /// <summary>
        /// Built on first access around the current mDut; every later call shares that instance.
        /// </summary>
        private SGInstrumentHelpers Helpers
        {
            get
            {
                if (m_helpers == null)
                    m_helpers = new SGInstrumentHelpers(mDut);
                return m_helpers;
            }
        }

        /// <summary>
        /// AbusNode routes the analog bus to the node in Com1; AbusAvg sends the averaging command
        /// with Com1 and Com2. Any other value throws.
        /// </summary>
        private void HardwareControl8200(HwCtrlFunction Func, string Com1, string Com2)
        {
            switch (Func)
            {
                case HwCtrlFunction.AbusNode:
                    mDut.WriteDevice(string.Format(DiagBlocAbus, Com1));
                    break;
                case HwCtrlFunction.AbusAvg:
                    mDut.WriteDevice(string.Format(DiagBlocAbusAver, Com1, Com2));
                    break;
                default:
                    throw new Exception("Invalid HardwareContorl8200 function called.");
            }
        }
        /// <summary>
        /// Turns the six fine-adjust shifts from IQMAttnCal into attenuator constants. For example,
        /// deltas 10, 30, 14, 6, 2, 0 give K1 = 20, K2 = 8, K3 = (14 - 6 + 8) / 2 = 8, K4 = 6, K5 =
        /// 4, K6 = 0 + 4 = 4 and Kf = 0. Dlt needs six entries, and CalList needs slots for all
        /// eight IqAttnCalOrder positions.
        /// </summary>
        private void CalculateDeltasAndFillArray(List<double> Dlt, double K0,  List<double> CalList)
        {
            //Calculate the deltas..
            double K1 = Dlt[1] - Dlt[0];
            double K_f = 0.0;
            double K2 = (Dlt[1] - Dlt[2]) / 2.0;
            double K3 = (Dlt[2] - Dlt[3] + K2) / 2.0;
            double K4 = (Dlt[3] - Dlt[4] + K3) / 2.0;
            double K5 = (Dlt[4] - Dlt[5] + K4) / 2.0;
            double K6 = Dlt[5] + K5;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K0] = K0;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K6] = K6;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K5] = K5;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K4] = K4;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K3] = K3;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K2] = K2;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.Kf] = K_f;
            CalList[(int)SGInstrumentHelpers.IqAttnCalOrder.K1] = K1;
        }

        private void Update_rf_dacs(string pref) //param Pref=BAND Prefix for ABUS string
        {
        }

                   
        /// <summary>
        /// Writes back the stored coarse offset, path-1 fine-adjust and path-1 gain DAC values,
        /// then waits 50 ms.
        /// </summary>
        private void Update_bb_dacs()
        {
            mDut.WriteLatch((string.Format(IQMCoarseOffsetIQDac, "I")), (Convert.ToInt16(this.I_c_off_dac)));
            mDut.WriteLatch((string.Format(IQMCoarseOffsetIQDac, "Q")), (Convert.ToInt16(this.Q_c_off_dac)));
            mDut.WriteLatch((string.Format(IQMPath12IQFineAdjDac, 1, "I")), (Convert.ToInt16(this.I_p1_f_adj_dac)));
            mDut.WriteLatch((string.Format(IQMPath12IQFineAdjDac, 1, "Q")), (Convert.ToInt16(this.Q_p1_f_adj_dac)));
            mDut.WriteLatch((string.Format(IQMPath12IQGain, 1, "I")), (Convert.ToInt16(this.I_p1_gain)));
            mDut.WriteLatch((string.Format(IQMPath12IQGain, 1, "Q")), (Convert.ToInt16(this.Q_p1_gain)));
            Thread.Sleep(50);
        }

        /// <summary>
        /// Sets a circle point with the default 40 ms settle time and scale 1.
        /// </summary>
        private void SetCirclePoint(Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition Position, SGInstrumentHelpers.CirclePointMode Mode)
        {
            Helpers.SetCirclePoint(Position, Mode, new TimeSpan(0, 0, 0, 0, CirclePtDefaultWait_ms), CirclePtDefaultScale);
        }

        /// <summary>
        /// Steps the eight circle points and keeps the extremes, max_val the largest reading (its
        /// point is kept in P_pos) and min_val the smallest. The target is half
        /// their difference: for example, readings of 3 and 1 give 1. If the largest reading is
        /// more than 0.25 from the target, the ALC level DAC is searched over 0..65535.
        /// </summary>
        private void Check_level(string source, double scaleFactor)
        {
            // Selects the x25 detector level and routes the ABUS to the detector before the eight
            // readings. At the end the ABUS is routed to the x25 node and the x25 latch is
            // cleared.
            mDut.WriteLatch(LDetLvlX25, 1.0);
            HardwareControl8200(HwCtrlFunction.AbusNode, AlcDetLvlAbus, null);
            // Initial step for the ALC search. min_val and max_val start at 999 and -999, so the
            // first reading replaces both.
            double criteria = 81;
            double min_val = 999;
            double max_val = -999;
            double settle_ms = 50;
            SGInstrumentHelpers.CirclePointPosition Cur_pos;
            SGInstrumentHelpers.CirclePointPosition P_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._1;
            SGInstrumentHelpers.CirclePointPosition N_pos;
            SGInstrumentHelpers.CirclePointMode mode;
            // source must be exactly 'BBG1F' or 'IQ_MUX'; anything else throws before any point is
            // set.
            if (source.CompareTo("BBG1F") == 0) mode = SGInstrumentHelpers.CirclePointMode.BBG1F;
            else if (source.CompareTo("IQ_MUX") == 0) mode = SGInstrumentHelpers.CirclePointMode.IQMux;
            else throw new Exception("Invalid circle point mode for Check_level");
            for (int i = 0; i <= 7; i++)
            {
                switch (i)
                {
                    case 0:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._1;
                        break;
                    case 1:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._2;
                        break;
                    case 2:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._3;
                        break;
                    case 3:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._4;
                        break;
                    case 4:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._5;
                        break;
                    case 5:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._6;
                        break;
                    case 6:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._7;
                        break;
                    case 7:
                        Cur_pos = RFMeasurementTools.SGInstrumentHelpers.CirclePointPosition._8;
                        break;
                    default:
                        throw new Exception("Invalid circle point position for Check_level");

                }
                Helpers.SetCirclePoint(Cur_pos, mode, TimeSpan.FromMilliseconds(settle_ms), scaleFactor);
                double val = Helpers.GetABUSAvg(abusAvg, abusPrd);
                if (val > max_val)
                {
                    P_pos = Cur_pos;
                    max_val = val;
                }
                if (val < min_val)
                {
                    N_pos = Cur_pos;
                    min_val = val;
                }
            }
            double target = max_val - (max_val + min_val) / 2.0;
            // Returns the generator to the point with the largest reading, so the ALC search works
            // against that point.
            Helpers.SetCirclePoint(P_pos, mode, TimeSpan.FromMilliseconds(settle_ms), scaleFactor);
            if (Math.Abs(max_val - target) > 0.25)
            {
                // The search drives the reading toward target within 0.1, starting from
                // Alc_ref_dac. PerformIQTimeSkewRFCal resets that value to 2048 when it levels,
                // and the search result is kept for the next call.
                dacName = AlcLvlDac;
                Pow_ref_err = Double.NaN;
                double tolerance = 0.1;
                ULevel = 65535;
                LLevel = 0;
                Alc_ref_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                    target, Alc_ref_dac, ref criteria, tolerance, CheckItErr,
                    ULevel, LLevel, 35, ref Pow_ref_err, this.MinimizeOffset_Abus);
            }
            HardwareControl8200(HwCtrlFunction.AbusNode, AlcDetLvlX25Abus, null);
            mDut.WriteLatch(LDetLvlX25, 0.0);
        }

        /// <summary>
        /// Runs numTries + 1 sweeps (6 for numTries 5), moving the marker to the peak each time,
        /// and returns the highest reading.
        /// </summary>
        private double FindSAPeak(int numTries)
        {
            double Amp_db = -999;
            double Peak_valDbm = -999;
            for (int i = 0; i <= numTries; i++)
            {
                mSpectrumAnalyzer.TakeSweep();
                mSpectrumAnalyzer.MarkerToPeak();
                ReadMarkerAmplitude(ref Amp_db);
                if (Peak_valDbm < Amp_db) Peak_valDbm = Amp_db;
            }

            return Peak_valDbm;
        }
        
        //From smu_iq_xxx.esh 
        private void IQMAttnCal()
        {
            // Fails at once if the first constant, the period, is 0. Indices 0, 1 and 2 supply
            // period, averages and wait time.
            Iq_cal_consts = GetCalArrayForRead(IqCalConsts);
            if (Iq_cal_consts[0] == 0)
                throw new Exception("IQ CAL CONSTS array is not properly defaulted.");

            Period = Iq_cal_consts[0];
            Avgs = Iq_cal_consts[1];
            Wait_time_ms = (int)Iq_cal_consts[2];
            Helpers.InitIQMux(SGInstrumentHelpers.InitIQMuxCondition.Default, SGInstrumentHelpers.InitIQMuxMux.A);

            //Note, the following assumes that Path 1 is involved with this calibration and all others from 2-4 are not used
            //user will need to alter these methods and some later code if this is not the case
            mDut.WriteLatch(string.Format(IQMPath12Sel, 1), 2);
            // Before the reference readings, sum switches 1-4 are cleared, polarity select is 0,
            // cal is on, drift cancel is set, attenuator select is 0 and both path-1 gains are 0.
            mDut.WriteLatch(string.Format(IQMSumSw, 1), 0);
            mDut.WriteLatch(string.Format(IQMSumSw, 2), 0);
            mDut.WriteLatch(string.Format(IQMSumSw, 3), 0);
            mDut.WriteLatch(string.Format(IQMSumSw, 4), 0);
            mDut.WriteLatch(string.Format(IQMIqPolSel), 0);
            mDut.WriteLatch(string.Format(IQMCalOn), 1);
            mDut.WriteLatch(string.Format(IQMDriftCancelIntgSel), 0);
            mDut.WriteLatch(string.Format(IQMDriftCancelSel), 3);
            mDut.WriteLatch(string.Format(IQMIqAttSel), 0);
            mDut.WriteLatch(string.Format((IQMPath12IQGain), 1, "I"), 0);
            mDut.WriteLatch(string.Format((IQMPath12IQGain), 1, "Q"), 0);
            SetCirclePoint(SGInstrumentHelpers.CirclePointPosition._1, SGInstrumentHelpers.CirclePointMode.IQMuxI);
            HardwareControl8200(HwCtrlFunction.AbusNode, string.Format(IQM4GModOutIQAbus, "I"), null);
            mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "I"), 4096);
            Thread.Sleep(Wait_time_ms);
            I_RefValue = -1.0 * Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMuxI);
            if (Math.Abs(I_RefValue - 0.5) > RefValueMaxV)
                throw new MeasurementOutOfRangeException(String.Format("The I reference value measured is out of expected range. Limit is <= {0}, Measured value is {1}.", RefValueMaxV, Math.Abs(I_RefValue - 0.5)));
            I_f_adj_dac = 0x3000;
            mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "I"), I_f_adj_dac);
            double criteria = 0.0;
            double measured = Double.NaN;
            I_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                I_RefValue, I_f_adj_dac, ref criteria, Tol_g_mux, CheckItErr,
                upperLimit: 0x3FFF, lowerLimit: 0, maxIterations: 35, measuredValue: ref measured,
                measure: this.MinimizeOffset_P1IFAdj);
            // K0 = round((dac + 8192 - 4096) / 2), so a DAC of 10000 gives 7048. K0 is the
            // fine-adjust setting for every step below and is stored as constant K0.
            K0 = (double)Convert.ToInt32(Math.Round((double)(I_f_adj_dac + 8192 - 4096) / 2.0));
            Delta.Clear();
            // Six steps use gain codes 32, 16, 8, 4, 2, 1 (2^(6 - i)). The delta is read at K0
            // with that code, the code is lowered by one (31, 15, 7, 3, 1, 0), and the fine DAC is
            // searched, from the previous step's result, to restore the reading. The shift from K0
            // is appended to Delta.
            for (int i = 1; i <= 6; i++)
            {
                int j = i - 1;
                mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "I"), Convert.ToInt32(K0));
                mDut.WriteLatch(string.Format(IQMPath12IQGain, 1, "I"), Convert.ToInt32(Math.Pow(2.0, (7 - i - 1))));
                Thread.Sleep(Wait_time_ms);
                I_RefValue = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, SGInstrumentHelpers.CirclePointMode.IQMuxI);
                mDut.WriteLatch(string.Format(IQMPath12IQGain, 1, "I"), (int)Math.Pow(2.0, (7 - i - 1)) - 1);
                Thread.Sleep(Wait_time_ms);
                measured = Double.NaN;
                I_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                    I_RefValue, I_f_adj_dac, ref criteria, Tol_g_mux, CheckItErr,
                    upperLimit: 0x3FFF, lowerLimit: 0, maxIterations: 35, measuredValue: ref measured,
                    measure: this.MinimizeOffset_P1IFAdj);
                if (CheckItErr == true) mPassStatus = false;
                Delta.Add(I_f_adj_dac - K0);
            }
            IAttn_cal = GetCalArrayForReadWrite(IAttnCal);
            CalculateDeltasAndFillArray(Delta, K0, IAttn_cal);
            PauseService.Check(this);
            CommitModifiedArrayToDut(mPassStatus, IAttnCal);
            PauseService.Check(this);
            // The Q side repeats the procedure on circle point 3, with the ABUS on the Q modulator
            // output and the same 0.3 to 0.7 reference window.
            SetCirclePoint(SGInstrumentHelpers.CirclePointPosition._3, SGInstrumentHelpers.CirclePointMode.IQMuxI);
            HardwareControl8200(HwCtrlFunction.AbusNode, string.Format(IQM4GModOutIQAbus, "Q"), null);
            mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "Q"), 4096);
            Thread.Sleep(Wait_time_ms);
            Q_RefValue = -1.0 * Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMuxI);
            if (Math.Abs(Q_RefValue - 0.5) > RefValueMaxV)
                throw new Exception(String.Format("The Q reference value measured is out of expected range. Limit is <= {0}, Measured value is {1}.", RefValueMaxV, Q_RefValue));
            Q_f_adj_dac = 0x3000;
            mDut.WriteLatch((string.Format(IQMPath12IQFineAdjDac, 1, "Q")), Q_f_adj_dac);
            criteria = 0.0;
            measured = Double.NaN;
            Q_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                Q_RefValue, Q_f_adj_dac, ref criteria, Tol_g_mux, CheckItErr,
                upperLimit: 0x3FFF, lowerLimit: 0, maxIterations: 35, measuredValue: ref measured,
                measure: this.MinimizeOffset_P1QFAdj);
            // Same midpoint rule as for I: round((Q dac + 4096) / 2).
            K0 = (double)Convert.ToInt32(Math.Round((double)(Q_f_adj_dac + 8192 - 4096) / 2.0));
            PauseService.Check(this);
            Delta.Clear();
            for (int i = 1; i <= 6; i++)
            {
                int j = i - 1;
                mDut.WriteLatch(string.Format(IQMPath12IQFineAdjDac, 1, "Q"), (int)K0);
                mDut.WriteLatch(string.Format(IQMPath12IQGain, 1, "Q"), (int)Math.Pow(2.0, (7 - i - 1)));
                Thread.Sleep(Wait_time_ms);
                Q_RefValue = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, SGInstrumentHelpers.CirclePointMode.IQMuxI);
                mDut.WriteLatch(string.Format(IQMPath12IQGain, 1, "Q"), (int)Math.Pow(2.0, (7 - i - 1)) - 1);
                Thread.Sleep(Wait_time_ms);
                measured = Double.NaN;
                Q_f_adj_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                    Q_RefValue, Q_f_adj_dac, ref criteria, Tol_g_mux, CheckItErr,
                    upperLimit: 0x3FFF, lowerLimit: 0, maxIterations: 35, measuredValue: ref measured,
                    measure: this.MinimizeOffset_P1QFAdj);
                Delta.Add(Q_f_adj_dac - K0);
            }
            QAttn_cal = GetCalArrayForReadWrite(QAttnCal);
            CalculateDeltasAndFillArray(Delta, K0, QAttn_cal);
            PauseService.Check(this);
            CommitModifiedArrayToDut(mPassStatus, QAttnCal);
            PauseService.Check(this);
            // Sets the modulator routing for the run: path selects 5, sum switches 3, polarity
            // select 1, cal off and external output select 3. The extra 0 passed to templates
            // without placeholders leaves the names unchanged.
            mDut.WriteLatch(string.Format(IQMPath12Sel, 1), 5);
            mDut.WriteLatch(string.Format(IQMPath12Sel, 2), 5);
            mDut.WriteLatch(string.Format(IQMSumSw, 1), 3);
            mDut.WriteLatch(string.Format(IQMSumSw, 2), 3);
            mDut.WriteLatch(string.Format(IQMSumSw, 3), 3);
            mDut.WriteLatch(string.Format(IQMSumSw, 4), 3);
            mDut.WriteLatch(string.Format(IQMIqPolSel, 0), 1);
            mDut.WriteLatch(string.Format(IQMCalOn, 0), 0);
            mDut.WriteLatch(String.Format(IQMExtOutSel), 3);
        }// IQMAttnCal; from smu_iq_xxx.esh file

        private void IQSpotCalOQG()
        {
            double quad_tol = 0.010;
            double iq_gain_tol = 0.008;
            double offset_tol = 0.024;
            double scaleFactor = 1.0;

            string adj_type = "ABUS";
            //config the parameters
            Period = Iq_cal_consts[(int)SGInstrumentHelpers.CalConstsOrder.Period];
            // Loads timing and the low-band and mid-band tolerances from IQ CAL CONSTS into fields
            // and into Opt6 for the callbacks.
            Avgs = Iq_cal_consts[(int)SGInstrumentHelpers.CalConstsOrder.Avgs];
            Wait_time_ms = (int)Iq_cal_consts[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms];
            double tolerance_iq_lb = Iq_cal_consts[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_lb];
            double tolerance_iq_mid = Iq_cal_consts[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_mid];
            Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Period] = Period;
            Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs] = Avgs;
            Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms] = Wait_time_ms;

            //Get parameters from SA
            I_p1_atn = mDut.GetCalArray(string.Format(IqBbIQPath12Atten, "I", 1));
            // Path-1 attenuation tables and the output gain table. Iq_gmag_p1 is later divided by
            // the table entry at the current attenuator select code, so that code must be a valid
            // index.
            Q_p1_atn = mDut.GetCalArray(string.Format(IqBbIQPath12Atten, "Q", 1));
            Iq_atn_gain = mDut.GetCalArray(string.Format(IqBbIQOutputModGain, "I"));

            //Sanity Checking for environment needed for all of them
            mDut.QueryDevice("DM:STATE?", out int idmState);
            // Preconditions: I/Q modulation on, I/Q adjustments off and I/Q attenuation at most
            // 20. Any other state throws before a DAC changes.
            if (idmState != 1)
                throw new Exception("I/Q must be active when performing an I/Q Adjustment");
            mDut.QueryDevice("DM:IQAD:STATE?", out int idmState2);
            if (idmState2 == 1)
                throw new Exception("I/Q adjustments cannot be active when performing and I/Q Adjustment");
            mDut.QueryDevice("DM:IQAT?", out double dmIQAT);
            if (dmIQAT > 20)
                throw new Exception("I/Q attenuation too large to perform I/Q Adjustment");

            int p1_gain_I = Helpers.GetDACValue(string.Format(IQMPath12IQGain, 1, "I"));
            int p1_f_adj_dac_I = Helpers.GetDACValue(string.Format(IQMPath12IQFineAdjDac, 1, "I"));
            int p1_gain_Q = Helpers.GetDACValue(string.Format(IQMPath12IQGain, 1, "Q"));
            int p1_f_adj_dac_Q = Helpers.GetDACValue(string.Format(IQMPath12IQFineAdjDac, 1, "Q"));
            // Derives the starting gain scale and the path-1 gain magnitude from the current gain
            // and fine-adjust DACs.
            Helpers.CalculateIQMGain(out scaleFactor, out Iq_gmag_p1, p1_gain_I, p1_f_adj_dac_I, p1_gain_Q, p1_f_adj_dac_Q,
                                        I_p1_atn, Q_p1_atn, Iq_atn_gain);
            double temp_adj_val = scaleFactor;

            Iq_gmag_p1 /= Iq_atn_gain[Helpers.GetDACValue(IQMIqAttSel)];
            // The carrier is re-read from the generator, so the band choice follows the frequency
            // actually set: 750 MHz gives LB with 'LBOUT: ', and 5 GHz gives MID with 'MID:
            // IQ20_'.
            Meas_freqHz = mDut.Frequency_MHz * 1e+6;
            int i_pol_sel = Helpers.GetDACValue(IQMIqPolSel);

            //Prefix init.
            Prefix = "LBOUT: ";
            Band = "LB";
            if (Meas_freqHz > BandSwitch)
            {
                Prefix = "MID: IQ20_";
                Band = "MID";
            }

            //Tolerance calculation for the different cal. types
            double sc_inv_iqg;
            // Low band uses the LB tolerance, scaled by 0.63096 between 3.7 and 4.0 GHz; mid band
            // uses the MID tolerance. sc_inv_iqg is the inverse of the unscaled band tolerance and
            // scales every threshold below.
            if (Band.CompareTo("LB") == 0)
            {
                if (Meas_freqHz >= 3.7e+09 && Meas_freqHz <= 4.0e+09)
                    Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain] = tolerance_iq_lb * 0.63096;
                else
                    Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain] = tolerance_iq_lb;
                sc_inv_iqg = 1.0 / tolerance_iq_lb;
            }
            else
            {
                Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain] = tolerance_iq_mid;
                sc_inv_iqg = 1.0 / tolerance_iq_mid;
            }
            //Determine which b/b are in use
            mDut.WriteDevice(string.Format(SourceDm12Query, 1));
            // Asks which source feeds each modulator path. 'INT' on either path selects BBG1F mode
            // with the baseband FCAL diagnostic; otherwise IQ_MUX mode with the modulator CAL_ON
            // latch.
            string dm1 = mDut.ReadDevice();
            mDut.OperationComplete();
            mDut.WriteDevice(string.Format(SourceDm12Query, 2));
            string dm2 = mDut.ReadDevice();
            mDut.OperationComplete();

            //Initialize DACs
            int IABUS_ADAC_val;
            int IABUS_OADAC_val;
            int QABUS_ADAC_val;
            // The coarse offsets seed their searches from the present DACs, and the fine offsets
            // start at 2047, mid-scale of their 0..4095 search range.
            I_c_off_dac = IABUS_ADAC_val = Helpers.GetDACValue(string.Format(IQMCoarseOffsetIQDac, "I"));
            Q_c_off_dac = QABUS_ADAC_val = Helpers.GetDACValue(string.Format(IQMCoarseOffsetIQDac, "Q"));
            //Offline equivalent for 15 bit DACs, Online Equivalent is 11 bit
            int I_fine_off_15bDac = 2047;//0x7FF;
            int Q_fine_off_15bDac = 2047;//0x7FF;
            mDut.WriteLatch(string.Format(IQMFineOffsetIQDac, "I"), I_fine_off_15bDac);
            mDut.WriteLatch(string.Format(IQMFineOffsetIQDac, "Q"), Q_fine_off_15bDac);
            Quad_offset_dac = IABUS_OADAC_val = Helpers.GetDACValue(string.Format(QuadDac, Prefix));
            //Levels
            int det_lvl_abus = Helpers.GetDACValue(AlcLvlDac);
            // ALC level, open-loop and bandwidth settings are saved here and written back after
            // the fine stage; open loop is cleared if it was set.
            int openloop_abus = Helpers.GetDACValue(LOpenLoop);
            int bw_abus = Helpers.GetDACValue(AlcBwSelect);
            int det_lvl_abus_x25 = det_lvl_abus;
            //Internal or External calibration
            if (dm1 == "INT" || dm2 == "INT") Cal_Source = "BBG1F";
            else Cal_Source = "IQ_MUX";
            //Calibration
            if (dm1 == "INT" || dm2 == "INT")
                mDut.WriteDevice(string.Format(DiagBbg1FcalOnOff, "ON"));
            else
                mDut.WriteLatch(IQMCalOn, 1);
            if (openloop_abus != 0) mDut.WriteLatch(LOpenLoop, 0);
            // Levels the circle points once before the loop, using the gain tolerance as scale
            // factor.
            Check_level(Cal_Source, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
            Thread.Sleep(Wait_time_ms);
            double q_err = Double.NaN;
            double i_err = Double.NaN;
            double gain_err = Double.NaN;
            double ofst_err = Double.NaN;
            double crit_q = 28;
            double crit_i = 55;
            double crit_g = 55;
            double min_max_span = -0.028;
            double TOL_G = 1.5 * sc_inv_iqg;
            int I_iter = 1;
            string Prev_adj = "";
            bool limit_warn = false;
            SGInstrumentHelpers.CirclePointMode mode;
            if (Cal_Source.CompareTo("BBG1F") == 0) mode = SGInstrumentHelpers.CirclePointMode.BBG1F;
            else if (Cal_Source.CompareTo("IQ_MUX") == 0) mode = SGInstrumentHelpers.CirclePointMode.IQMux;
            else throw new Exception("Invalid circle point mode for Check_level");
            while (true)
            {
                q_err = Helpers.MeasureQuadDelta(mode, (int)Avgs, (int)Period, Wait_time_ms, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                if (limit_warn == true) Check_level(Cal_Source, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                gain_err = Helpers.MeasureGainDelta(mode, (int)Avgs, (int)Period,
                    new TimeSpan(0, 0, 0, 0, Wait_time_ms), Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                if (limit_warn == true) Check_level(Cal_Source, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                if (i_pol_sel == 2) i_err = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, mode, (int)Avgs,
                    Period, Wait_time_ms, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                else i_err = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, mode,
                    (int)Avgs, Period, Wait_time_ms, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                if (limit_warn == true) Check_level(Cal_Source, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);
                if (i_pol_sel == 2) ofst_err = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.IDelta, mode,
                    (int)Avgs, Period, Wait_time_ms, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                else ofst_err = Helpers.MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath.QDelta, mode, (int)Avgs, Period, Wait_time_ms,
                    Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain], out limit_warn);
                if (limit_warn == true) Check_level(Cal_Source, Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Tol_iq_gain]);

                // The loop ends only when all four errors are inside their bounds in the same
                // pass.
                if (Math.Abs(i_err) < TOL_G * iq_gain_tol && Math.Abs(ofst_err) < TOL_G * iq_gain_tol &&
                    Math.Abs(q_err) < TOL_G * offset_tol && Math.Abs(gain_err) < TOL_G * quad_tol)
                {
                    break;
                }
                // Prev_adj holds the last search that ran, and that search is skipped until a
                // different one has run; several searches can still run within one pass.
                if (Math.Abs(q_err) >= offset_tol * sc_inv_iqg && Prev_adj.CompareTo("QUAD_OFF") != 0)
                {
                    // Which tells the callbacks which mode and polarity to measure with; for
                    // example, 'LB_QUAD_OFF_BBG1F_ABUS' with an internal source at low band.
                    if (dm1 == "INT" || dm2 == "INT")
                        Which = Band + "_QUAD_OFF_" + Cal_Source + "_" + adj_type;
                    else
                        Which = Band + "_QUAD_OFF_" + adj_type;
                    q_err = Double.NaN;
                    ULevel = 0xFFF; //12 bit max.
                    LLevel = 0;
                    // The quad DAC is searched over 0..0xFFF toward zero quadrature error.
                    Quad_offset_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(0, 
                        Quad_offset_dac, ref crit_q, offset_tol * sc_inv_iqg, CheckItErr,
                        ULevel, LLevel, 35, ref q_err, this.MinimizeOffset_QuadDac);
                    Prev_adj = "QUAD_OFF";
                }
                if (Math.Abs(i_err) >= iq_gain_tol * sc_inv_iqg && Prev_adj.CompareTo("I_OFF") != 0)
                {
                    if (dm1 == "INT" || dm2 == "INT")
                        if (i_pol_sel == 2) Which = "I_OFF_INV_" + Cal_Source + "_" + adj_type;
                        else Which = "I_OFF_" + Cal_Source + "_" + adj_type;
                    else //no baseband generator adjustments (external baseband source)
                        if (i_pol_sel == 2) Which = "I_OFF_INV_" + adj_type;
                        else Which = "I_OFF_" + adj_type;
                    i_err = Double.NaN;
                    // The coarse I DAC is searched over 0..0x3FFF toward zero error. For i_pol_sel
                    // 2, Which contains '_INV', so the callback reads the Q delta.
                    ULevel = 0x3FFF; //14 bit max.
                    LLevel = 0;
                    I_c_off_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                        0, I_c_off_dac, ref crit_i, iq_gain_tol * sc_inv_iqg, CheckItErr, 
                        ULevel, LLevel, 35, ref i_err, this.MinimizeOffset_IDac);
                    Prev_adj = "I_OFF";
                }
                if (Math.Abs(ofst_err) >= iq_gain_tol * sc_inv_iqg && Prev_adj.CompareTo("Q_OFF") != 0)
                {
                    if (dm1 == "INT" || dm2 == "INT")
                        if (i_pol_sel == 2) Which = "Q_OFF_INV_" + Cal_Source + "_" + adj_type;
                        else Which = "Q_OFF_" + Cal_Source + "_" + adj_type;
                    else //no baseband generator adjustments (external baseband source)
                        if (i_pol_sel == 2) Which = "Q_OFF_INV_" + adj_type;
                        else Which = "Q_OFF_" + adj_type;
                    ofst_err = Double.NaN;
                    ULevel = 0x3FFF; //14 bit max.
                    LLevel = 0;
                    Q_c_off_dac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                        0, Q_c_off_dac, ref crit_g, iq_gain_tol * sc_inv_iqg, CheckItErr,
                        ULevel, LLevel, 35, ref ofst_err, this.MinimizeOffset_QDac);
                    Prev_adj = "Q_OFF";
                }
                // Gain is a continuous scale searched in steps of 2e-6, with slope limits
                // 602930.05 x 2e-6 ≈ 1.2059 and 445643.95 x 2e-6 ≈ 0.8913, starting from the scale
                // CalculateIQMGain gave.
                double pminc = 2.0E-06;
                double maxSlope = 602930.05 * pminc;
                double minSlope = 445643.95 * pminc;
                if (Math.Abs(gain_err) >= quad_tol * sc_inv_iqg && Prev_adj.CompareTo("IQ_GAIN_OFF") != 0)
                {
                    if (dm1 == "INT" || dm2 == "INT")
                        Which = "IQ_GAIN_" + Cal_Source + "_" + adj_type;
                    else Which = "IQ_GAIN_PATH1_" + adj_type;
                    gain_err = Double.NaN;
                    scaleFactor = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetWithSlope(0, 
                        scaleFactor, ref min_max_span, quad_tol * sc_inv_iqg, CheckItErr,
                        maxSlope, minSlope, 35, ref gain_err, pminc, this.MinimizeOffset_IQGain);
                    Prev_adj = "IQ_GAIN_OFF";
                }
                // The counter starts at 1 and grows once per pass, so the run throws after the
                // tenth pass that misses the exit bounds.
                I_iter++;
                if (I_iter > 10)
                    throw new Exception("Iteration error: Datapoint cannot be processed for the adjustment");
            }
            
            // Fine stage: eight times the averages in Opt6, thresholds cut to 7.5% (sc_inv_iqg x
            // 0.075) and a starting step of 3000 for both fine searches over 0..0xFFF. It runs
            // once, with no exit check.
            Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Avgs] = 8.0 * Avgs;
            Opt6[(int)SGInstrumentHelpers.CalConstsOrder.Wait_time_ms] = Wait_time_ms;
            sc_inv_iqg = 0.075 * sc_inv_iqg; //Reduce fig of merit levels
            i_err = ofst_err = Double.NaN;
            crit_g = crit_i = 3000;
            if (dm1 == "INT" || dm2 == "INT")
                if (i_pol_sel == 2) Which = "I_OFF_FINE_INV_" + Cal_Source + "_" + adj_type;
                else Which = "I_OFF_FINE_" + Cal_Source + "_" + adj_type;
            else //no baseband bb adjustments (external baseband source)
                if (i_pol_sel == 2) Which = "I_OFF_FINE_INV_" + adj_type;
                else Which = "I_OFF_FINE_" + adj_type;
            ULevel = 0xFFF;
            LLevel = 0;
            I_fine_off_15bDac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                0, I_fine_off_15bDac, ref crit_i, iq_gain_tol * sc_inv_iqg, CheckItErr,
                ULevel, LLevel, 35, ref i_err, this.MinimizeOffset_IOffFine);

            if (dm1 == "INT" || dm2 == "INT")
                if (i_pol_sel == 2) Which = "Q_OFF_FINE_INV_" + Cal_Source + "_" + adj_type;
                else Which = "Q_OFF_FINE_" + Cal_Source + "_" + adj_type;
            else //no baseband bb adjustments (external baseband source)
                if (i_pol_sel == 2) Which = "Q_OFF_FINE_INV_" + adj_type;
                else Which = "Q_OFF_FINE_" + adj_type;
            ULevel = 0xFFF;
            LLevel = 0;
            Q_fine_off_15bDac = Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools.MinimizeOffset.MinimizeOffsetIntWithSlope(
                0, Q_fine_off_15bDac, ref crit_g, iq_gain_tol * sc_inv_iqg, CheckItErr,
                ULevel, LLevel, 35, ref ofst_err, this.MinimizeOffset_QOffFine);
            //Turn off i/q if we enabled it
            mDut.WriteLatch(string.Format(AlcBwSelect), bw_abus);
            // Restores ALC bandwidth, open-loop state and level, then turns the calibration source
            // off by the same INT/external rule that turned it on.
            mDut.WriteLatch(string.Format(LOpenLoop), openloop_abus);
            mDut.WriteLatch(string.Format(AlcLvlDac), det_lvl_abus);
            if (dm1 == "INT" || dm2 == "INT")
                mDut.WriteDevice(string.Format(DiagBbg1FcalOnOff, "OFF"));
            else
                mDut.WriteLatch(IQMCalOn, 0);
        }//IQSpotCalOQG


        /// <summary>
        /// Writes three multitone setups, I_TONES, Q_TONES and IQ_TONES, into one table of
        /// Num_tones rows. The spacing is truncated to whole Hz (e.g. 4000000 or 280000). Each
        /// setup is stored under its name so the condition loop can recall it, and multitone
        /// playback is switched on at the end. Row phases depend on a firmware revision comparison.
        /// </summary>
        private void MakeToneFiles()
        {
            //Tone table
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTable, (int)Tone_spacingHz, Num_tones));
            int Phs_nrm = 0;
            int Phs_2 = 0;
            Phs_nrm = (mDut.FWRev.CompareTo("C.03.70") >= 0 ? 315 : 45);
            // I_TONES: rows 1-10 at 315° on newer firmware, 45° otherwise; rows 11-21 at 45°.
            for (int i = 1; i <= 10; i++)
            {
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, Phs_nrm, "ON"));
            }
            for (int i = 11; i <= Num_tones; i++)
            {
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, 45, "ON"));
            }
            // With 21 rows and 20 used tones, row 11 (20 / 2 + 1), the centre row, is switched off
            // before storing; the same row is switched off for the other two setups.
            if (Num_tones != Num_tones_rf)
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, (Num_tones_rf / 2) + 1, 0, 0, "OFF"));
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "I_TONES"));

            // Q_TONES: rows 1-10 at 45° or 135° and rows 11-21 at 135° or 315°, depending on
            // firmware.
            Phs_nrm = (mDut.FWRev.CompareTo("C.03.70") >= 0 ? 45 : 135);

            for (int i = 1; i <= 10; i++)
            {
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, Phs_nrm, "ON"));
            }
            Phs_2 = (mDut.FWRev.CompareTo("C.03.70") >= 0 ? 135 : 315);
            for (int i = 11; i <= Num_tones; i++)
            {
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, Phs_2, "ON")); 
            }
            if (Num_tones != Num_tones_rf)
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, (Num_tones_rf / 2) + 1, 0, 0, "OFF"));
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "Q_TONES"));

            Phs_nrm = (mDut.FWRev.CompareTo("C.03.70") >= 0 ? 0 : 0);

            // IQ_TONES: Math.Round(9.5) rounds to even, giving 10, so rows 1-10 get 0°, and rows
            // 12-21 get 90°. Row 11 keeps its state from the Q_TONES pass (off when the counts
            // differ) and is switched off again.
            for (int i = 1; i <= (int)Math.Round(10.5 - 1.0); i++)
            {

                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, Phs_nrm, "ON"));
            }
            for (int i = (int)Math.Round(11.0) + 1; i <= Num_tones; i++)
            {
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, i, 0, 90, "ON"));
            }
            if (Num_tones != Num_tones_rf)
                mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupTableRow, 11, 0, 0, "OFF"));
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbSetupStore, "IQ_TONES"));
            mDut.WriteDevice(string.Format(SourceRadio1MtoneArbStateOnOff, "ON"));
        }//MakeToneFiles

        /// <summary>
        /// Tunes the analyzer centre to each tone offset from Meas_freqHz, sweeps, peaks the marker
        /// and reads it. Only tone_id 2..Num_tones_rf (indices 1..19) are read; index 0, the most
        /// negative tone, is copied from index 1. The array must hold at least Num_tones_rf values.
        /// </summary>
        private void MeasureToneAmplitude(int ArrayLi2, ref double[] Tone_ampl_db)
        {
            Tone_ampl_db[0] = -999.0;
            for (int tone_id = 2; tone_id <= Num_tones_rf; tone_id++)
            {
                int ArrayLi1 = tone_id - 1;
                mSpectrumAnalyzer.Frequency_MHz = (Meas_freqHz + Tone_freq[ArrayLi2][ArrayLi1]) / 1e+6;
                mSpectrumAnalyzer.TakeSweep();
                mSpectrumAnalyzer.MarkerToPeak();
                ReadMarkerAmplitude(ref Tone_ampl_db[ArrayLi1]);
            }
            Tone_ampl_db[0] = Tone_ampl_db[1];
        }

        /// <summary>
        /// Applies the scale, span, RBW and sweep time that PerformIQTimeSkewRFCal set for the
        /// current filter, centred on Meas_freqHz.
        /// </summary>
        private void SetupSpectrumAnalyzer(double amplDb)
        {
            mSpectrumAnalyzer.YScale_dB = Meas_scaleDb;
            mSpectrumAnalyzer.ReferenceLevel_dBm = amplDb;
            mSpectrumAnalyzer.Frequency_MHz = Meas_freqHz / 1e+6;
            mSpectrumAnalyzer.FrequencySpan_MHz = Meas_spanHz / 1e+6;
            mSpectrumAnalyzer.ResolutionBandwidth_MHz = Meas_bwHz / 1e+06;
            mSpectrumAnalyzer.SweepTime_s = Meas_sweepTimeSec;
        }/* SetupSpectrumAnalyzer */

        /// <summary>
        /// Finds the peak at the generator's frequency over 6 sweeps (NumTries / 2 = 5, loop 0..5).
        /// It sets the reference 2 dB above that peak with the given scale, then switches to zero
        /// span with the filter's zero-span sweep time.
        /// </summary>
        private void SetupSpectrumAnalyzerZeroSpan(double Scale) //User is already set windows 1, not operators..
        {
            int NumTries = 10;
            SetupSpectrumAnalyzer(Meas_amplDbm + 10.0);
            mSpectrumAnalyzer.Frequency_MHz = mDut.Frequency_MHz;
            Peak_LevelDb = FindSAPeak(NumTries / 2);
            mSpectrumAnalyzer.ReferenceLevel_dBm = Peak_LevelDb + 2;
            mSpectrumAnalyzer.YScale_dB = Scale;
            mSpectrumAnalyzer.ReferenceLevel_dBm = Peak_LevelDb + 2;
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.0;
            mSpectrumAnalyzer.SweepTime_s = ZeroSpan_sweepTimeSec; 
        }

        /// <summary>
        /// Copies the analyzer's current marker reading into the caller's variable.
        /// </summary>
        private void ReadMarkerAmplitude(ref double amplitude_dB)
        {
            amplitude_dB = mSpectrumAnalyzer.MarkerRead();
        }

        /// <summary>
        /// Works from three (DAC, power) points about a 2048 centre. For example, D = 2048, 2148,
        /// 2248 and P = 0, 1, 1 give NUM = 0 x 100 - 1 x 100 = -100 and DEN = 1 x (200² - 100²) - 0
        /// = 30000, so the result is 100 / 30000 ≈ 0.00333. A zero denominator returns 0.
        /// </summary>
        public double CalculateALCQuad(double D1, double D2, double D3, double P1, double P2, double P3)
        {
            double alc_ref_dac = 2048.0;
            double SLOPE_NUM = 0.0;
            double SLOPE_DEN = 0.0;
            double alc_quad;
            SLOPE_NUM = (P3 - P2) * (D2 - D1) - (P2 - P1) * (D3 - D2);
            SLOPE_DEN = (P2 - P1) * (System.Math.Pow(D3 - alc_ref_dac, 2) - System.Math.Pow(D2 - alc_ref_dac, 2)) -
                (P3 - P2) * (System.Math.Pow(D2 - alc_ref_dac, 2) - (System.Math.Pow(D1 - alc_ref_dac, 2)));
            if (SLOPE_DEN != 0)
            {
                alc_quad = -SLOPE_NUM / SLOPE_DEN;
            }
            else
            {
                alc_quad = 0.0;
            }
            return alc_quad;
        }
        

        /// <summary>
        /// Least-squares polynomial fit of the given order to the first N points, returning
        /// coefficients lowest power first. It throws when N &lt; order + 1, order &gt; 6, all X
        /// values are equal, the normal matrix is singular, or its inverse fails the identity
        /// check. If all Y values are equal, it returns [Y, 0, ...].
        /// </summary>
        public double[] Curvefit(double[] X, double[] Y, int order, int N)
        {
            MatrixMath Ops = new MatrixMath();
            double MaxVal, MinVal, Deter, MaxMatVal, MinMatVal, MaxError = 0.0;
            double MaxPos = 0.0, MinPos = 0.0, MaxRespVal = 0.0, MinRespVal = 0.0;
            int i, j;
            double[] VectorSum = new double[order + 1];
            double[] TermSum = new double[order + 1];
            double[] Coeff = new double[order + 1];
            double[] Coef_sums = new double[2 * (order + 1)];
            double[] Max_coef_sums = new double[2 * (order + 1)];
            double[] ScaledYvalue = new double[N];
            double[,] Product_matrix = new double[order + 1, order + 1];
            double[,] Inv_prod_matrix = new double[order + 1, order + 1];
            double[,] Terms = new double[N, order + 1];
            double[,] TermsScaled = new double[N, order + 1];
            double[,] TrnMat = new double[order + 1, order + 1];
            double[,] IdMinus = new double[order + 1, order + 1];
            double[,] PowerTerms = new double[N, 2 * (order + 1)];
            Ops.InitializeVector(VectorSum, 0.0);
            if (N < order + 1)
            {
                throw new ArgumentOutOfRangeException("N", N,
                    "N must be < order+1.  Not enough data points for Curvefit order");
            }
            if (order > 6)
            {
                throw new ArgumentOutOfRangeException("order", order,
                        "order must be <= 6.  Curvefit order out of program range");
            }
            // The range checks scan the whole X and Y arrays; both calls in this class pass arrays
            // of exactly N values.
            MaxPos = Ops.GetMaxVectorValue(X);
            MinPos = Ops.GetMinVectorValue(X);
            MaxRespVal = Ops.GetMaxVectorValue(Y);
            MinRespVal = Ops.GetMinVectorValue(Y);
            if (MaxRespVal == MinRespVal)
            {
                VectorSum[0] = MinRespVal;
                return (VectorSum);
            }
            if (MaxPos == MinPos)
            {
                throw new ArgumentOutOfRangeException("X", MaxPos,
                    "Maximum X value cannot equal Minimum X value.  No solution in Curvefit.");
            }
            // X is scaled by the largest |X| and Y to 0..1, keeping the power sums near unit size
            // for MHz frequencies. Max_coef_sums[i] holds MaxPos^i to undo the scaling.
            MaxPos = Math.Max(Math.Abs(MaxPos), Math.Abs(MinPos));
            Ops.InitializeMatrix(PowerTerms, 1);
            Max_coef_sums[0] = 1;
            // PowerTerms[j, i] = X[j]^i for i up to 2·order + 1, built by repeated multiplication
            // from the all-ones first column.
            for (i = 1; i <= (2 * (order + 1)) - 1; i++)
            {
                Max_coef_sums[i] = Max_coef_sums[i - 1] * MaxPos;
                for (j = 0; j <= N - 1; j++)
                {
                    PowerTerms[j, i] = PowerTerms[j, i - 1] * X[j];
                }
            }
            Coef_sums = Ops.ComputeCsum(PowerTerms);
            // Builds the scaled normal equations: Product_matrix[j, i] = Coef_sums[i + j] /
            // MaxPos^(i + j) and VectorSum[i] = sum(scaledY · x^i / MaxPos^i). With Coef_sums
            // holding the column sums of PowerTerms, X = -1, 1 and Y = 0, 2 at order 1 give matrix
            // [[2,0],[0,2]] and vector [1,1], then TermSum [0.5, 0.5] and coefficients 1 and 1,
            // i.e. y = 1 + x.
            for (i = 0; i <= order; i++)
            {
                for (j = 0; j <= N - 1; j++)
                {
                    Terms[j, i] = PowerTerms[j, i];
                    TermsScaled[j, i] = Terms[j, i] / Max_coef_sums[i];
                    ScaledYvalue[j] = (Y[j] - MinRespVal) / (MaxRespVal - MinRespVal);
                    VectorSum[i] = VectorSum[i] + (ScaledYvalue[j] * TermsScaled[j, i]);
                }
                for (j = 0; j <= order; j++)
                {
                    Product_matrix[j, i] = Coef_sums[j + i] / Max_coef_sums[j + i];
                    Product_matrix[i, j] = Product_matrix[j, i];
                }
            }
            Inv_prod_matrix = Ops.ComputeInverseMatrix(Product_matrix);
            Deter = Ops.ComputeDeterminant(Product_matrix);
            if (Deter == 0.0)
            {
                throw new ArgumentOutOfRangeException("Singular matrix in Curvefit routine");
            }
            // Conditioning check: the largest entry of inverse times matrix minus identity, and of
            // its negation, is taken, so a deviation beyond 0.1 in either direction throws.
            TrnMat = Ops.MultiplyMatrices(Inv_prod_matrix, Product_matrix);
            IdMinus = Ops.GetIdentityMatrix(TrnMat);
            Product_matrix = Ops.SubtractMatrices(TrnMat, IdMinus);
            TrnMat = Ops.MultiplyMatrixScalar(Product_matrix, -1);
            MaxMatVal = Ops.GetMaxMatrixValue(Product_matrix);
            MinMatVal = Ops.GetMaxMatrixValue(TrnMat);
            MaxError = Math.Max(MaxMatVal, MinMatVal);
            if (MaxError > 0.1)
            {
                throw new ArgumentOutOfRangeException("Ill-conditioned matrix in Curvefit routine");
            }
            // Solves for the scaled coefficients, then undoes both scalings: multiply by the Y
            // range, divide by MaxPos^i, and add the Y minimum to the constant term.
            TermSum = Ops.MultiplyMatrixVector(Inv_prod_matrix, VectorSum);
            for (i = 0; i <= order; i++)
            {
                Coeff[i] = TermSum[i] * (MaxRespVal - MinRespVal) / Max_coef_sums[i];
            }
            Coeff[0] = Coeff[0] + MinRespVal;
            return Coeff;
        }
        // Definitions for HardwareControl8200 function
        private enum HwCtrlFunction
        {
            /// <summary>
            /// Selects what HardwareControl8200 sends: a bus routing command or an averaging
            /// command.
            /// </summary>
            AbusNode,
            AbusAvg
        }
        #endregion Private Methods
    }//IQTimeSkewRFCalMeas Class

}
