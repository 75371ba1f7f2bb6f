/*
 * Calibrates the offset DAC code for each FM modulation path of the instrument by reading its RF
 * carrier frequency with a spectrum analyzer. UserSetup loads the FM path 1, path 2 and constant
 * cal arrays into fields, zeroes path 2 on the instrument, sets up FM1 and a DC-shaped LF output,
 * turns RF on and presets the analyzer, so it must run before UserRun. UserRun builds a list of
 * path names and hands each to PerformFMPathOffsetCal, stopping at the first failure. For each
 * path, that method routes the signal through board latches and takes a target frequency midway
 * between two inversion states. It fits a line through readings at DAC codes 128 and 255, solves
 * for the code that hits the target, and stores the result in the shared array for that source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.CalTestServices.Module;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils.S935x0A;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
 
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
   /// <summary>
   /// FMPathOffsetCal measurement
   /// </summary>
   [DesignerCategory("Code")]
    [CalTestAlgorithm(475, "FM path Offset Cal", OperationTypeEnum.Normal, OperationRecoverTypeEnum.None)]
   public class FMPathOffsetCal : PsgAdjustmentBase
   {     
      #region Defaults
      /// <summary>The current Test Name.</summary>
      private const string mTestName = "FM path Offset Cal";

      /// <summary>The name of the FM path1 offset cal array.</summary>
      private const string mFMPath1OffsetArrayName = "ANALOG FM MOD PATH 1 OFFSET";
      
      /// <summary>The name of the FM path2 offset cal array.</summary>
      private const string mFMPath2OffsetArrayName = "ANALOG FM MOD PATH 2 OFFSET";

      /// <summary>The name of the FM Constants array.</summary>
      private const string mFMConstArrayName = "ANALOG FM CONST";

      /// <summary>
      /// Delay passed to MiscUtils.sleep after FM1_OFFSET_DAC is set to 0, before the first
      /// frequency reading of each path.
      /// </summary>
      private const int mWaitTime = 500;
      #endregion
 
      #region Fields

      private List<double> mCalValues = new List<double>();

      /// <summary>
      /// Carrier frequency set in UserSetup, 1e9 with UNY or HNY and 525e6 otherwise. Every
      /// analyzer reading is centred on it, and UserRun logs it.
      /// </summary>
      private double mExpectedRfFreq_Hz;

        /// <summary>
        /// Besides the attribute, UserAssemble also fetches this analyzer through the submodule
        /// service with the same name and type.
        /// </summary>
        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        /// <summary>
        /// Read-write list indexed by ofst_sel - 1 (0 for INT1 through 6 for OFF/GND). FM1 results
        /// are written here, and the FM2 branch reads it for its correction and for its initial FM1
        /// offset DAC.
        /// </summary>
        private List<double> mFMPath1OffsetArray;
        /// <summary>
        /// Every entry is zeroed in UserSetup and written to the instrument; FM2 results then
        /// overwrite entries in memory.
        /// </summary>
        private List<double> mFMPath2OffsetArray;
        /// <summary>
        /// Read-only; only element 3 is used, as the code written to FM2_OFFSET_DAC before each
        /// path is measured.
        /// </summary>
        private List<double> mFMConstArray;

        private bool mHasOptionUNX = false;
        /// <summary>
        /// Chooses the carrier frequency and whether the PRESTO_34/PRESTO_36 latches or the
        /// H_FM_INV/FM_IN_BAND_DAC/L_FM_OFF latches are used.
        /// </summary>
        private bool mHasOptionUNYOrHNY = false;

        /// <summary>
        /// Prefix for the FM control and inversion latches; mRefBoardName below prefixes the mux,
        /// coupling and offset/scale DAC latches.
        /// </summary>
        private string mBoardName = "SYNTH";
        private string mRefBoardName = "AMG";

      #endregion

      #region Constructors
      /// <summary>
      /// Initializes a new instance of this class with the specified container.
      /// </summary>
      /// <param name="container">The container.</param>
      public FMPathOffsetCal(IContainer container)
          : base(container)
      {
      }
      /// <summary>
      /// Initializes a new instance of this class.
      /// </summary>
      public FMPathOffsetCal()
          : base()
      {
      }
      #endregion  //Constructors
      #region Methods

      /// <summary>
      /// Gets module services.
      /// </summary>
      protected override void UserAssemble()
      {
          base.UserAssemble();
          // Requested as required and cast to ISpectrumAnalyzer; every frequency reading goes
          // through this instance.
          mSpectrumAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);

      }

        /// <summary>
      /// Performs initialization tasks needed before the measurement is run
      /// </summary>
      protected override void UserSetup()
      {
          base.UserSetup();
          
          mCalValues.Clear();

          // The option flags are read first because they decide the carrier frequency and the
          // latch writes that follow.
          mHasOptionUNX = mDut.OptionPresent("UNX");
          mHasOptionUNYOrHNY = (mDut.OptionPresent("UNY") || mDut.OptionPresent("HNY"));
          // The preset comes before the amplitude, frequency and modulation writes, so those
          // writes are the settings in effect during the measurement.
          mDut.PowerOnPreset();
          mDut.Amplitude_dBm = 0.0;


          // With UNY or HNY the carrier is 1 GHz, otherwise 525 MHz.
          if (mHasOptionUNYOrHNY)
          {
              mExpectedRfFreq_Hz = 1e9;
          }
          else
          {
              mExpectedRfFreq_Hz = 525.0e6;
          }

          // The instrument takes MHz, so 525.0e6 Hz becomes 525 MHz here.
          mDut.Frequency_MHz = mExpectedRfFreq_Hz / 1e6;

          // Selects the function source for the LF output, turns it on long enough to set a DC
          // shape, then turns the output off.
          mDut.WriteDevice("LFOUTPUT:SOUR FUNC");
          mDut.WriteDevice("LFOUTPUT:STAT ON");
          mDut.WriteDevice("LFOUTPUT:FUNC:SHAP DC");
          mDut.WriteDevice("LFOUTPUT:STAT OFF");

          // Both path arrays are fetched for read-write because PerformFMPathOffsetCal updates
          // their entries in place.
          mFMPath1OffsetArray = GetCalArrayForReadWrite(mFMPath1OffsetArrayName);
          mFMPath2OffsetArray = GetCalArrayForReadWrite(mFMPath2OffsetArrayName);
          mFMConstArray = GetCalArrayForRead(mFMConstArrayName);

          // Zeroing and writing the path 2 array means FM2 measurements start with no stored path
          // 2 corrections on the instrument.
          for (int i = 0; i < mFMPath2OffsetArray.Count; i ++)
          {            
              mFMPath2OffsetArray[i] = 0.0;
          }
          mDut.WriteCalArray(mFMPath2OffsetArrayName, mFMPath2OffsetArray);

          // FM1 is sourced from EXT1, DC coupled, enabled, with 100 kHz deviation, before any
          // path-specific latches are written.
          mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
          mDut.WriteDevice(":SOUR:FM1:EXT1:COUP DC");
          mDut.WriteDevice(":SOUR:FM1:STAT ON");
          mDut.WriteDevice(":SOUR:FM1:DEV 100 KHZ");
          // The same PRESTO_36 value is written again for every path in PerformFMPathOffsetCal.
          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch("SYNTH: PRESTO_36", 70.0);
          }

          mDut.RFState = true;

          // Continuous sweep is turned off so that each TakeSweep call in MeasureFrequencySA_Hz
          // produces the trace that the marker reads.
          mSpectrumAnalyzer.Preset();
          mSpectrumAnalyzer.SweepContinuousState = false;
          mDut.ClearErrorQueue();

      }

      /// <summary>
      /// Performs any cleanup tasks that need to be carried out after the measurement is run
      /// </summary>
      protected override void UserCleanup()
      {
          base.UserCleanup();
      }

      /// <summary>
      /// Executes the measurement. Does the testing.
      /// </summary>
      /// <param name="vars">vars array from the schedule entry</param>
      /// <returns>The primary outcome</returns>
      public override PrimaryOutcome  UserRun(object[] vars)
      {
        // Each name is parsed by substring in PerformFMPathOffsetCal, so only the tokens FM1/FM2,
        // AC/DC, EXT1/EXT2/INT1/INT2 and OFF matter.
        List<string> fmPathList = new List<string>();

        // Without driving data, the default runs 13 paths: seven FM1 paths including OFF, then six
        // FM2 paths. FM2 has no OFF entry because its GND case throws. FM1 comes first, so FM2
        // corrections use the FM1 values just computed.
        if (vars == null)
        {
            fmPathList.Add("FM1_EXT1_AC_OFST");
            fmPathList.Add("FM1_EXT1_DC_OFST");
            fmPathList.Add("FM1_EXT2_AC_OFST");
            fmPathList.Add("FM1_EXT2_DC_OFST");
            fmPathList.Add("FM1_INT1_MOD_OFST");
            fmPathList.Add("FM1_INT2_MOD_OFST");
            fmPathList.Add("FM1_OFF_OFST");

            fmPathList.Add("FM2_EXT1_AC_OFST");
            fmPathList.Add("FM2_EXT1_DC_OFST");
            fmPathList.Add("FM2_EXT2_AC_OFST");
            fmPathList.Add("FM2_EXT2_DC_OFST");
            fmPathList.Add("FM2_INT1_MOD_OFST");
            fmPathList.Add("FM2_INT2_MOD_OFST");
        }
        else
        {
            // Driving data replaces the default list entirely; an empty result throws instead of
            // running nothing.
            List<String> driveDataArgs = MiscUtils.DataPtString(vars);
            if (driveDataArgs.Count < 1)
            {
                throw new Exception("Invalid driving data for FM path Offset Cal");
            }
            fmPathList.AddRange(driveDataArgs);
        }
            
        // ini the pass flag to TRUE
        bool mPassStatus = true;

          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Performing FM path Offset Cal");
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Ref freq= " + mExpectedRfFreq_Hz);

          // Paths run in list order. The &= and break stop at the first path that returns false,
          // so later paths are skipped while values already stored for earlier paths stay in the
          // arrays.
          foreach (String fMPathName in fmPathList)
          {
              mPassStatus &= PerformFMPathOffsetCal(fMPathName);              
              if (!mPassStatus) break;
          }

        // update the measurement status and return the result
        UpdateStatus(mPassStatus);

        // Status reflects the mPassStatus passed to UpdateStatus just above.
        return Status;

      }

        /// <summary>
        /// Returns false only when the solved DAC code falls outside 0 to 255. A name with no
        /// recognized source or path leaves ofst_sel at 0, so the first index with ofst_sel - 1
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private bool PerformFMPathOffsetCal(string fmPathName)
        {
          PauseService.Check(this);

          List<double> cal_array = new List<double>();
          double cal_dta = 0.0;
          int ofst_sel = 0;

          string mSource = null;
          string coupling = null;
          string path = null;
          
          // Each check is independent, so a later match overrides an earlier one. For example,
          // "FM1_EXT2_DC_OFST" yields source FM1, coupling DC and path EXT2, while "FM1_OFF_OFST"
          // yields path GND and leaves coupling null.
          if (fmPathName.IndexOf("FM1") >= 0) 
          { 
              mSource = "FM1";
          }
          if (fmPathName.IndexOf("FM2") >= 0)
          {
              mSource = "FM2";
          }

          if (fmPathName.IndexOf("AC") >= 0)
          {
              coupling = "AC";
          }
          if (fmPathName.IndexOf("DC") >= 0)
          {
              coupling = "DC";
          }

          if (fmPathName.IndexOf("EXT1") >= 0)
          {
              path = "EXT1";
          }
          if (fmPathName.IndexOf("EXT2") >= 0)
          {
              path = "EXT2";
          }
          if (fmPathName.IndexOf("INT1") >= 0)
          {
              path = "INT1";
          }
          if (fmPathName.IndexOf("INT2") >= 0)
          {
              path = "INT2";
          }
          if (fmPathName.IndexOf("OFF") >= 0)
          {
              path = "GND";
          }

          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "source= " + mSource);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "path= " + path);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "coupling= " + coupling);

          // The FM1 branch routes on FM_MUX1 with FM_MUX2 at 7 and scale DAC 0. FM2 mirrors this
          // with FM_MUX1 at 7 and scale DAC 4095. ofst_sel is 1 for INT1, 2 for INT2, 3 and 4 for
          // EXT1 AC/DC, 5 and 6 for EXT2 AC/DC, and 7 for GND.
          switch (mSource)
          {
              case "FM1":
                  mDut.WriteLatch(mRefBoardName + ": FM2_SCALE_DAC", 0);
                  cal_array = mFMPath1OffsetArray;
                  switch (path)
                  {
                      case "EXT1":
                          switch (coupling)
                          {
                              case "AC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 0);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);
                                  mDut.WriteLatch(mRefBoardName + ": EXT1_COUPLING_SEL", 1);
                                  ofst_sel = 3;
                                  break;                            
                              case "DC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 0);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);
                                  mDut.WriteLatch(mRefBoardName + ": EXT1_COUPLING_SEL", 0);
                                  ofst_sel = 4;
                                  break;
                          }
                          break;
                      case "EXT2":
                          switch (coupling)
                          {
                              case "AC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 1);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);
                                  mDut.WriteLatch(mRefBoardName + ": EXT2_COUPLING_SEL", 1);
                                  ofst_sel = 5;
                                  break;                                                            
                              case "DC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 1);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);
                                  mDut.WriteLatch(mRefBoardName + ": EXT2_COUPLING_SEL", 0);
                                  ofst_sel = 6;
                                  break;
                          }
                          break;
                      case "INT1":
                          // Internal paths get a DIAG command grounding that modulation source's
                          // DC input before the mux is set; internal paths ignore coupling.
                          mDut.WriteDevice("DIAG:MODS1:DC GND");
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 4);
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);                       
                          ofst_sel = 1;
                          break;
                      case "INT2":
                          mDut.WriteDevice("DIAG:MODS2:DC GND");
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 5);
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);                      
                          ofst_sel = 2;
                          break;
                      case "GND":
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 7);                        
                          ofst_sel = 7;
                          break;
                  }
                  // FM1 results are stored as the raw DAC code, since no correction is subtracted.
                  cal_dta = 0.0;
                  break;
              case "FM2":
                  mDut.WriteLatch(mRefBoardName + ": FM2_SCALE_DAC", 4095);                 
                  cal_array = mFMPath2OffsetArray;
                  switch (path)
                  {
                      case "EXT1":
                          switch (coupling)
                          {
                              case "AC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 0);
                                  mDut.WriteLatch(mRefBoardName + ": EXT1_COUPLING_SEL", 1);
                                  ofst_sel = 3;
                                  break;                                
                              case "DC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 0);
                                  mDut.WriteLatch(mRefBoardName + ": EXT1_COUPLING_SEL", 0);
                                  ofst_sel = 4;
                                  break;
                          }
                          break;
                      case "EXT2":
                          switch (coupling)
                          {
                              case "AC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 1);
                                  mDut.WriteLatch(mRefBoardName + ": EXT2_COUPLING_SEL", 1);
                                  ofst_sel = 5;
                                  break;                            
                              case "DC":
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                                  mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 1);
                                  mDut.WriteLatch(mRefBoardName + ": EXT2_COUPLING_SEL", 0);
                                  ofst_sel = 6;
                                  break;
                          }
                          break;
                      case "INT1":
                          mDut.WriteDevice("DIAG:MODS1:DC GND");
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 4);                     
                          ofst_sel = 1;
                          break;
                      case "INT2":
                          mDut.WriteDevice("DIAG:MODS2:DC GND");
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX1", 7);
                          mDut.WriteLatch(mRefBoardName + ": FM_MUX2", 5);
                          ofst_sel = 2;
                          break;
                      case "GND":
                          // An FM2 name containing OFF ends the run with an exception instead of a
                          // false result.
                          throw new Exception("Error: GND is not a valid point for source= " + mSource);                          
                  }

                  // eliminate existing offset
                  double old_value = mFMPath1OffsetArray[ofst_sel - 1];
                  // Element 6 is the FM1 OFF/GND entry, so the FM2 paths start from the FM1 offset
                  // DAC code found for the grounded input.
                  double initial_offset_dac = mFMPath1OffsetArray[6];
                  mDut.WriteLatch(mRefBoardName + ": FM1_OFFSET_DAC", initial_offset_dac);
                  // The FM1 entry at the same ofst_sel becomes the correction. For example, if
                  // that entry is 120 and the solved code is 130, the FM2 entry stored at the end
                  // is 10.
                  cal_dta = old_value;
                  break;
          }

          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Cal Value before Adjustment = " + cal_array[ofst_sel - 1]);

          // Before any reading, FM_CTL is set with UNY or HNY, or L_FM_OFF otherwise, each to 1.
          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch(mBoardName + ": FM_CTL", 1);
          }
          else
          {
            mDut.WriteLatch(mBoardName + ": L_FM_OFF", 1);
          }

          // Element 3 of the constant array is written to FM2_OFFSET_DAC as the reference level
          // for every path.
          double ref_target_value = mFMConstArray[3];


          mDut.WriteLatch(mRefBoardName + ": FM2_OFFSET_DAC", ref_target_value);

          // PRESTO_34 at 1025 or H_FM_INV at 0 is the first of two states; 1029 or 1 is the
          // second.
          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch("SYNTH: PRESTO_34", 1025d);
          }
          else
          {
            mDut.WriteLatch(mBoardName + ": H_FM_INV", 0);
          }
          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch("SYNTH: PRESTO_36", 70d);
          }
          else
          {
              mDut.WriteLatch(mBoardName + ": FM_IN_BAND_DAC", 4095);
          }

          // Zeroing FM1_OFFSET_DAC before reading A means both target readings are taken at offset
          // code 0.
          mDut.WriteLatch(mRefBoardName + ": FM1_OFFSET_DAC", 0);
          MiscUtils.sleep(mWaitTime);

          double FreqA = FreqDevRead_Hz();
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Find_target_a= " + FreqA);

          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch("SYNTH: PRESTO_34", 1029d);
          }
          else
          {
              mDut.WriteLatch(mBoardName + ": H_FM_INV", 1);
          }
          double FreqB = FreqDevRead_Hz();
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Find_target_b= " + FreqB);

          // The target is the midpoint of the two state readings. For example, A = 525,000,200 and
          // B = 524,999,800 give 525,000,000.
          double target = ((FreqA + FreqB) / 2.0);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Target= " + target);

          // The first state is restored before the slope is measured, so the fit and the target
          // share the same reference.
          if (mHasOptionUNYOrHNY)
          {
              mDut.WriteLatch("SYNTH: PRESTO_34", 1025d);
          }
          else
          {
              mDut.WriteLatch(mBoardName + ": H_FM_INV", 0);
          }
          // Two readings at codes 128 and 255, 127 codes apart, define a straight-line model of
          // frequency against offset code.
          mDut.WriteLatch(mRefBoardName + ": FM1_OFFSET_DAC", 128);

          double Freq1 = FreqDevRead_Hz();
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Y1= " + Freq1);
          mDut.WriteLatch(mRefBoardName + ": FM1_OFFSET_DAC", 255);

          double Freq2 = FreqDevRead_Hz();
          // m is (Freq2 - Freq1) / 127 and b is the frequency extrapolated to code 0. For example,
          // Freq1 = 525,000,640 and Freq2 = 525,001,275 give m = 5 and b = 525,000,000.
          double m = (Freq1 - Freq2) / -127.0;
          double b = Freq1 - (m * 128.0);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "M= " + m.pround(-3) + "  B: " + b.pround(-3));
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Y2= " + Freq2);

          // Solving the line for the target gives the code, and the int cast truncates toward
          // zero. With the numbers above and a target of 525,000,322, this is 64.4, which becomes
          // 64.
          int offset_dac_new = (int)((target - b) / m);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Offset dac= " + offset_dac_new);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Cal correction= " + cal_dta);

          // bound check, if fail bound check return false
          if (0 > offset_dac_new || offset_dac_new > 255)
          {
              // An out-of-range code is logged and false is returned before any latch write or
              // array update, so this path's stored value is unchanged.
              LoggingUtils.logErrorMessage("PerformFMPathOffsetCal()", "The value calculated for the FM Offset DAC 1 is beyond the 0-255 bit limit.");
              LoggingUtils.logErrorMessage("PerformFMPathOffsetCal()", "FM Offset DAC value= " + offset_dac_new);

              return false;
          }

          // The reading taken after writing the solved code is only logged, as a check against the
          // target; it does not affect the result.
          mDut.WriteLatch(mRefBoardName + ": FM1_OFFSET_DAC", offset_dac_new);
          double NewFreq = FreqDevRead_Hz();
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Calibration complete:");
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Target= " + target);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "Result= " + NewFreq);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "diff= " + (NewFreq - target));

          // For FM1, cal_dta is 0 and the code itself is stored; for FM2, the matching FM1 entry
          // read earlier is subtracted.
          cal_array[ofst_sel - 1] = offset_dac_new - cal_dta;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Cal Value after Adjustment = " + cal_array[ofst_sel - 1]);

          return true;
        }

        /// <summary>
        /// Every reading is taken at mExpectedRfFreq_Hz, so the returned value is the carrier
        /// frequency at the current latch settings.
        /// </summary>
        private double FreqDevRead_Hz()
        {
            return MeasureFrequencySA_Hz(mExpectedRfFreq_Hz);

        }

        // Meausre the frequency using the spectrum analyzer
        private double MeasureFrequencySA_Hz(double expectedFrequency_Hz)
        {
            // A 2 MHz sweep finds the peak, and the marker-to-centre step recentres the analyzer
            // on it before the narrow sweep.
            mSpectrumAnalyzer.FrequencySpan_MHz = 2;
            mSpectrumAnalyzer.Frequency_MHz = expectedFrequency_Hz / 1.0e+6;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            mSpectrumAnalyzer.MarkerToCenter();

            // The 5 kHz span refines the peak, and the marker's x-axis reading is returned as the
            // measured frequency.
            mSpectrumAnalyzer.FrequencySpan_MHz = .005;
            mSpectrumAnalyzer.TakeSweep();
            mSpectrumAnalyzer.MarkerToPeak();
            
            return mSpectrumAnalyzer.MarkerReadXAxis();
        }

      #endregion
    }
}
