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
 
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
   /// <summary>
   /// MaxPowerCheckQA measurement
   /// </summary>
   [CalTestAlgorithm(1999, "Max Power Check QA", OperationTypeEnum.Normal, OperationRecoverTypeEnum.None)]
   [DesignerCategory("Code")]
   public class MaxPowerCheckQA : PsgAdjustmentBase
   {     
      #region Fields
      private List<double> mFreqIndexArray;

      private double mMaxCalFreq_Hz;
      private double mMinCalFreq_Hz;
      private double mMaxSpecPower;

      private bool mPassStatus = true;

        private bool mWbIqOption;

        private string mFreqIndexArrayName = "RF CHAIN INDEX";

        private bool mNewAmpFilter = false;
      #endregion   
      #region Constructors
      /// <summary>
      /// Initializes a new instance of this class with the specified container.
      /// </summary>
      /// <param name="container">The container.</param>
      public MaxPowerCheckQA(IContainer container)
          : base(container)
      {
      }
      /// <summary>
      /// Initializes a new instance of this class.
      /// </summary>
      public MaxPowerCheckQA()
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

          // Check to make sure W1A/B/C Options are present, as well as I/Q enabled option 
          //
          mWbIqOption = (mDut.OptionPresent("016") || mDut.OptionPresent("H16") || mDut.OptionPresent("HBR")) || mDut.OptionPresent("HBQ");
      }


        /// <summary>
      /// Performs initialization tasks needed before the measurement is run
      /// </summary>
      protected override void UserSetup()
      {

          // Three characters starting at offset 2 of the synth board VUF string are parsed as a
          // number. The string must be at least 5 characters long and those characters numeric, or
          // the call throws. Version 150 or later counts as the new amp filter.
          int sve_num = System.Convert.ToInt16(mDut.ModuleVuf(PsgBoardNameEnum.A1180_Syn).Substring(2, 3));
          if (sve_num >= 150)
          {
              mNewAmpFilter = true;
          }
          else
          {
              mNewAmpFilter = false;
          }

          mFreqIndexArray = GetCalArrayForRead(mFreqIndexArrayName);
            InitializeDut();

      }


      /// <summary>
      /// Executes the measurement. Does the testing.
      /// </summary>
      /// <param name="vars">vars array from the schedule entry</param>
      /// <returns>The primary outcome</returns>
      public override PrimaryOutcome  UserRun(object[] vars)
      {

          mMaxCalFreq_Hz = mDut.MaxFrequency_MHz * 1.0e6;
          // The minimum is the larger of the instrument minimum and the first index entry. It is
          // computed but not used in the loop, which starts at index 0.
          mMinCalFreq_Hz = Math.Max(mDut.MinFrequency_MHz * 1.0e6, mFreqIndexArray[0]);

          // The loop stops when an entry exceeds the maximum instrument frequency or the end of
          // the array is reached.
          for (int i = 0; i < mFreqIndexArray.Count && mFreqIndexArray[i] <= mMaxCalFreq_Hz; i++)
          {
              double freq = mFreqIndexArray[i] / 1e6;
              mMaxSpecPower = mDut.GetMaxSpecPower(freq, false);

              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, "\nFreq = " + freq + " MHz ; MaxSpecPower = " + mMaxSpecPower+ " dBm ");
          }

          // update the measurement status and return the result
          UpdateStatus(mPassStatus);

          return Status;

      }

        /// <summary>
        /// Performs any cleanup tasks that need to be carried out after the measurement is run
        /// </summary>
        protected override void UserCleanup()
        {


        }

        private void InitializeDut()
        {
        }

   
      #endregion
    }
}
